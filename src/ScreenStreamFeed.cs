/*
 * Reads an HTTP multipart/x-mixed-replace image stream and keeps the latest frame for drawing. A
 * background loop started by the constructor calls ReadStream, which splits parts with ReadFrame
 * and ReadLine and hands each decoded image to ReceiveFrame. SetFrame swaps the shared bitmap and
 * status under frameLock, which Draw and FrameSize also take. After a failure or stream end the
 * loop clears the frame and retries every 2.5 seconds until Dispose cancels it.
 */
using System;
using System.IO;
using System.Globalization;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace PhoneStage
{
    sealed class ScreenStreamFeed : IDisposable
    {
        /// <summary>
        /// Upper bound on one part's Content-Length; larger or non-positive lengths make ReadFrame
        /// reject the stream.
        /// </summary>
        const int MaxFrameBytes = 16 * 1024 * 1024;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly Task reader;
        readonly object frameLock = new object();
        Bitmap frame;
        bool disposed;
        string status = "正在连接手机…";

        public ScreenStreamFeed(Uri address) {
            CancellationToken token = stop.Token;
            // The reader loop starts at once and runs until Dispose cancels stop.
            reader = Task.Run(() => Receive(StreamEndpoint(address), token));
        }

        public Size FrameSize { get { lock (frameLock) return frame == null ? Size.Empty : frame.Size; } }

        public static Task<Size> ReadFrameSizeAsync(Uri address) {
            return Task.Run(() => {
                Size size = Size.Empty;
                try {
                    // The 4.5-second cancel aborts a probe that never gets a frame; returning
                    // false stops after the first image, and any failure leaves Size.Empty.
                    using (var timeout = new CancellationTokenSource(4500))
                        ReadStream(StreamEndpoint(address), timeout.Token, 3000, image => {
                            size = image.Size;
                            return false;
                        });
                } catch (WebException error) {
                    if (error.Response != null) error.Response.Close();
                } catch (InvalidDataException) {
                } catch (IOException) {
                } catch (FormatException) { }
                return size;
            });
        }

        static Uri StreamEndpoint(Uri address) {
            // A root path maps to /mjpeg on the same host; any other path is used as given.
            return address.AbsolutePath == "/" ? new Uri(address, "/mjpeg") : address;
        }

        // Draw while holding the lock so a stream update cannot dispose the frame being drawn.
        public bool Draw(Graphics canvas, Rectangle bounds, out string message) {
            lock (frameLock) {
                message = status;
                // False means there is nothing to draw, so the caller shows message instead; once
                // a frame arrives the status is null.
                if (frame == null) return false;
                canvas.DrawImage(frame, StageForm.FitFrame(bounds, frame.Size));
                return true;
            }
        }

        async Task Receive(Uri endpoint, CancellationToken token) {
            while (!token.IsCancellationRequested) {
                string status = "等待手机共享画面…";
                try { ReadStream(endpoint, token, 12000, ReceiveFrame); }
                catch (WebException error) {
                    using (var response = error.Response as HttpWebResponse) {
                        if (response != null && (response.StatusCode == HttpStatusCode.Forbidden ||
                            response.StatusCode == HttpStatusCode.Unauthorized))
                            status = "手机要求验证，请恢复观看窗口";
                        else if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                            status = "无法读取直播流，请恢复观看窗口";
                    }
                }
                catch (InvalidDataException) { status = "无法读取直播流，请恢复观看窗口"; }
                catch (IOException) { }
                catch (FormatException) { status = "无法读取直播流，请恢复观看窗口"; }
                SetFrame(null, status);
                try { await Task.Delay(2500, token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }

        static void ReadStream(Uri endpoint, CancellationToken token, int readTimeout, Func<Image, bool> receiveFrame) {
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 4000; request.ReadWriteTimeout = readTimeout;
            // Registering Abort lets cancellation break a blocked GetResponse or read, which then
            // surfaces as an exception.
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse()) {
                if (string.IsNullOrWhiteSpace(response.ContentType)) throw new InvalidDataException();
                var contentType = new System.Net.Mime.ContentType(response.ContentType);
                // Only a 200 response of type multipart/x-mixed-replace with a boundary is
                // accepted; anything else raises InvalidDataException.
                if (response.StatusCode != HttpStatusCode.OK || contentType.MediaType != "multipart/x-mixed-replace" ||
                    string.IsNullOrEmpty(contentType.Boundary)) throw new InvalidDataException();
                string delimiter = "--" + contentType.Boundary;
                var buffer = new byte[0];
                using (var stream = new BufferedStream(response.GetResponseStream(), 32 * 1024))
                while (!token.IsCancellationRequested) {
                    int length = ReadFrame(stream, delimiter, ref buffer);
                    if (length == 0) return;
                    // A part that fails to decode as an image is skipped, and reading continues
                    // with the next part.
                    try {
                        using (var source = new MemoryStream(buffer, 0, length, false))
                        using (var image = Image.FromStream(source))
                            if (!receiveFrame(image)) return;
                    } catch (ArgumentException) {
                    }
                }
            }
        }

        static int ReadFrame(Stream stream, string delimiter, ref byte[] buffer) {
            string line = ReadLine(stream);
            // One blank line is allowed before the delimiter, since a part's body is followed by a
            // line break.
            if (line == "") line = ReadLine(stream);
            if (line == null || line == delimiter + "--") return 0;
            if (line != delimiter) throw new InvalidDataException();
            int length = 0;
            for (int header = 0; header < 16; header++) {
                line = ReadLine(stream);
                if (line == null) return 0;
                if (line.Length == 0) {
                    if (length <= 0 || length > MaxFrameBytes) throw new InvalidDataException();
                    // Growth at least doubles: an empty buffer takes exactly 50000 bytes, then a
                    // 60000-byte frame grows it to 100000.
                    if (buffer.Length < length) buffer = new byte[Math.Max(length, buffer.Length * 2)];
                    for (int read = 0; read < length;) {
                        int count = stream.Read(buffer, read, length - read);
                        if (count == 0) return 0;
                        read += count;
                    }
                    return length;
                }
                // NumberStyles.None accepts digits only, after Trim removes surrounding spaces; a
                // failed parse resets length to 0, and a later header overrides an earlier one.
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(line.Substring("Content-Length:".Length).Trim(),
                        NumberStyles.None, CultureInfo.InvariantCulture, out length)) { }
            }
            throw new InvalidDataException();
        }

        /// <summary>
        /// Reads byte by byte, widening each byte to a char, and strips a trailing carriage return;
        /// end of data returns null even mid-line, and over 1024 bytes is malformed.
        /// </summary>
        static string ReadLine(Stream stream) {
            var line = new StringBuilder();
            for (int i = 0; i < 1024; i++) {
                int value = stream.ReadByte();
                if (value < 0) return null;
                if (value == '\n') return line.ToString().TrimEnd('\r');
                line.Append((char)value);
            }
            throw new InvalidDataException();
        }

        void SetFrame(Bitmap next, string message) {
            lock (frameLock) {
                // After Dispose a late frame is freed instead of stored, so no bitmap outlives the
                // feed.
                if (disposed) { if (next != null) next.Dispose(); return; }
                if (frame != null) frame.Dispose();
                frame = next; status = message;
            }
        }

        public void Dispose() {
            lock (frameLock) {
                if (disposed) return;
                disposed = true;
                if (frame != null) frame.Dispose();
                frame = null;
            }
            stop.Cancel();
            // stop is disposed only once the reader task finishes, because Receive still uses its
            // token for Task.Delay and the Abort registration.
            reader.ContinueWith(task => stop.Dispose(), TaskScheduler.Default);
        }

        bool ReceiveFrame(Image image) {
            // ReadStream disposes the decoded image after this returns, so a copy is kept instead.
            SetFrame(new Bitmap(image), null);
            return true;
        }
    }
}
