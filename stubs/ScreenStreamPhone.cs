/*
 * Stand-in for a phone running the ScreenStream app, for PhoneStage on Linux: a phone is a device
 * this machine lacks. An HTTP server on 127.0.0.1 at the port given as its argument (8080 when
 * none) that serves /mjpeg as multipart/x-mixed-replace JPEG frames of a portrait 540x1200 screen
 * it draws itself (a clock and a frame counter, a few a second, until the client goes), / as a
 * page that shows /mjpeg, and 404 for anything else.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PhoneStage.StandIns
{
    static class ScreenStreamPhone
    {
        const string Boundary = "screenstream-frame";
        static readonly object drawing = new object();
        static int frames;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 8080);
            listener.Start();
            Console.WriteLine("ScreenStream stand-in on http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            try {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string path = request.Length > 1 ? request[1] : "";
                if (path == "/mjpeg") {
                    Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=" + Boundary + "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n");
                    while (true) {
                        byte[] frame = DrawFrame();
                        Write(stream, "--" + Boundary + "\r\nContent-Type: image/jpeg\r\nContent-Length: " + frame.Length + "\r\n\r\n");
                        stream.Write(frame, 0, frame.Length);
                        Write(stream, "\r\n");
                        Thread.Sleep(200);
                    }
                }
                string body = path == "/" ? "<!DOCTYPE html><html><head><title>ScreenStream</title></head><body style=\"margin:0;overflow:hidden;background:#000\"><img src=\"/mjpeg\" style=\"display:block;width:100vw;height:100vh;object-fit:contain\"></body></html>" : "Not Found";
                Write(stream, (path == "/" ? "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8" : "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain") +
                    "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
            }
            catch (IOException) { }
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // One frame at a time: Mono's drawing library crashes when clients' threads draw at once.
        static byte[] DrawFrame()
        {
            lock (drawing)
            using (var screen = new Bitmap(540, 1200))
            using (Graphics canvas = Graphics.FromImage(screen))
            using (var font = new Font(FontFamily.GenericSansSerif, 48))
            using (var output = new MemoryStream()) {
                int frame = ++frames;
                canvas.Clear(Color.FromArgb(30, 60 + frame % 120, 110));
                canvas.DrawString(DateTime.Now.ToString("HH:mm:ss"), font, Brushes.White, 90, 420);
                canvas.DrawString("#" + frame, font, Brushes.White, 90, 560);
                screen.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }
    }
}
