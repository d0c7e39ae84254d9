/*
 * Drives the adb command-line tool to pair and connect Android phones over Wi-Fi, list
 * USB-attached phones, read a phone's Wi-Fi address, install a hash-checked APK and launch a
 * mirroring window. Every adb call goes through Run, which starts a process, optionally feeds a
 * PIN on standard input and returns the exit code with stdout and stderr combined. The public
 * methods then regex-parse that text. Discovery combines adb's mDNS service list (ReadServices)
 * with its device list (ReadOnline), and addresses are parsed by TryAddress. The static locators
 * supply the executable paths the constructor needs, and failures surface as exceptions carrying a
 * user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneStage {
    internal sealed class AndroidPairing {
        /// <summary>
        /// mDNS service types as ReadServices stores them: the trailing dot is trimmed there, so
        /// exact string comparison against these works.
        /// </summary>
        const string PairingType = "_adb-tls-pairing._tcp";
        const string ConnectType = "_adb-tls-connect._tcp";
        readonly string scrcpy;
        readonly string adb;

        /// <summary>
        /// Resolves adb automatically; the internal overload throws when no adb path is available,
        /// so a constructed instance always holds one.
        /// </summary>
        public AndroidPairing(string scrcpyPath) : this(scrcpyPath, FindAdb(scrcpyPath)) { }

        internal AndroidPairing(string scrcpyPath, string adbPath) {
            scrcpy = scrcpyPath;
            adb = adbPath;
            if (adb == null)
                throw new InvalidOperationException("找不到 ADB，请重新安装手机同屏或选择已有的 scrcpy。");
        }

        /// <summary>
        /// Search order is the remembered path, then scrcpy.exe beside the application, then the
        /// first scrcpy* subfolder containing it, then each PATH entry; null when none exists.
        /// </summary>
        public static string FindScrcpy(string rememberedPath) {
            if (File.Exists(rememberedPath))
                return rememberedPath;
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string bundled = Path.Combine(folder, "scrcpy.exe");
            if (File.Exists(bundled))
                return bundled;
            try {
                foreach (string directory in Directory.GetDirectories(folder, "scrcpy*")) {
                    string candidate = Path.Combine(directory, "scrcpy.exe");
                    if (File.Exists(candidate))
                        return candidate;
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            var pathValues = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string value in pathValues.Split(Path.PathSeparator)) {
                string candidate;
                try {
                    // PATH entries may be quoted, and entries with invalid path characters throw
                    // ArgumentException and are skipped.
                    candidate = Path.Combine(value.Trim('"'), "scrcpy.exe");
                } catch (ArgumentException) {
                    continue;
                }
                // Relative PATH entries such as "." are rejected, so the current directory is
                // never searched.
                if (Path.IsPathRooted(candidate) && File.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        internal static string FindAdb(string scrcpyPath = null) {
            // Prefers the binary of an adb process that is already running; reading MainModule can
            // throw when access is denied or the process has exited, and such processes are
            // skipped.
            foreach (var process in Process.GetProcessesByName("adb")) {
                using (process) {
                    try {
                        string processPath = process.MainModule.FileName;
                        if (File.Exists(processPath))
                            return processPath;
                    } catch (System.ComponentModel.Win32Exception) { }
                    catch (InvalidOperationException) { }
                }
            }
            // Fallbacks in priority order; File.Exists returns false for the null entries, so
            // FirstOrDefault skips them and returns null if nothing matches.
            string[] candidates = {
                Environment.GetEnvironmentVariable("ADB"),
                string.IsNullOrEmpty(scrcpyPath) ? null : Path.Combine(Path.GetDirectoryName(scrcpyPath), "adb.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb", "adb.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Android", "Sdk", "platform-tools", "adb.exe")
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        public string Pair(string pin, string manualAddress) {
            // The PIN must be exactly six ASCII digits; an empty manualAddress switches to mDNS
            // discovery of the pairing endpoint.
            if (!Regex.IsMatch(pin, "^[0-9]{6}$"))
                throw new InvalidOperationException("请输入手机弹窗里的 6 位配对码。");
            IPEndPoint endpoint = manualAddress.Length == 0 ? FindPairingEndpoint() : ParseAddress(manualAddress, "配对弹窗");
            // The PIN goes to adb on standard input. Success requires both exit code 0 and the
            // success text in the output.
            Reply pair = Run("pair " + endpoint, pin);
            if (pair.ExitCode != 0 || pair.Output.IndexOf("Successfully paired", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("配对失败。请重新打开手机的配对码弹窗，核对当前配对码再试。");

            // Takes the value after "guid=" up to a ']' or whitespace, e.g. "[guid=adb-X1]" gives
            // "adb-X1". A missing match yields an empty string, which disables the name checks
            // below.
            string guid = Regex.Match(pair.Output, @"guid=([^\]\s]+)").Groups[1].Value;
            string already = FindOnline(endpoint.Address, guid);
            if (already != null)
                return already;
            // Connect services must share the pairing IP and, when a guid is known, carry it as
            // instance name; adb connect is attempted only for a single unambiguous match, but
            // polling runs either way.
            IPEndPoint[] services = ReadServices().Where(service => service.Type == ConnectType && service.Address.Address.Equals(endpoint.Address) &&
                    (guid.Length == 0 || service.Name.Equals(guid, StringComparison.OrdinalIgnoreCase))).Select(service => service.Address).Distinct().ToArray();
            if (services.Length == 1)
                Run("connect " + services[0], null);
            // Six polls 350 ms apart give the device about 2.1 seconds to appear online.
            for (int attempt = 0; attempt < 6; attempt++) {
                Thread.Sleep(350);
                string device = FindOnline(endpoint.Address, guid);
                if (device != null)
                    return device;
            }
            throw new InvalidOperationException("配对成功，连接尚未出现。请填手机「无线调试」主页的 IP 和端口，再点「已配对，直接连」。");
        }

        public string ConnectPaired(string manualAddress) {
            IPEndPoint endpoint;
            // With a typed address, connects and then matches online devices by IP alone, because
            // the guid passed is empty.
            if (manualAddress.Length > 0) {
                endpoint = ParseAddress(manualAddress, "无线调试主页");
                Run("connect " + endpoint, null);
                string connected = FindOnline(endpoint.Address, "");
                if (connected != null)
                    return connected;
                throw new InvalidOperationException("连接未成功。请确认无线调试开启，并使用主页显示的连接端口。");
            }
            // Without an address, one online device is returned directly. With none online and
            // exactly one advertised connect service, the method recurses with that address, which
            // takes the manual branch, so recursion is one level deep.
            string[] online = ReadOnline();
            if (online.Length == 1)
                return online[0];
            if (online.Length == 0) {
                IPEndPoint[] connectServices = ReadServices().Where(service => service.Type == ConnectType).Select(service => service.Address).Distinct().ToArray();
                if (connectServices.Length == 1)
                    return ConnectPaired(connectServices[0].ToString());
            }
            throw new InvalidOperationException("请填目标手机「无线调试」主页显示的 IP 和端口，再点「已配对，直接连」。");
        }

        public UsbAndroidDevice[] FindUsbDevices() {
            var devices = new List<UsbAndroidDevice>();
            Reply reply = Run("devices -l", null);
            if (reply.ExitCode != 0)
                throw new InvalidOperationException("安卓连接工具暂时无法读取设备，请重试。");
            foreach (Match match in Regex.Matches(reply.Output,
                @"(?m)^(?<serial>\S+)[ \t]+(?<state>device|unauthorized|offline)\b(?<details>[^\r\n]*)")) {
                string serial = match.Groups["serial"].Value;
                string details = match.Groups["details"].Value;
                // An explicit usb: token wins; otherwise serials that look like ip:port, emulators
                // or mDNS names are treated as non-USB and skipped. Example: "R58M12 device
                // usb:1-1 model:Pixel_7" yields model "Pixel 7".
                bool usbExplicit = Regex.IsMatch(details, @"\busb:\S+");
                bool wifi = serial.Contains(":") || serial.StartsWith("emulator-", StringComparison.OrdinalIgnoreCase) ||
                    serial.IndexOf("._adb-", StringComparison.OrdinalIgnoreCase) >= 0;
                if (usbExplicit || !wifi) {
                    string model = Regex.Match(details, @"\bmodel:(\S+)").Groups[1].Value.Replace('_', ' ');
                    devices.Add(new UsbAndroidDevice { Serial = serial, State = match.Groups["state"].Value, Model = model });
                }
            }
            return devices.ToArray();
        }

        public IPAddress ReadWifiAddress(string serial) {
            // The serial must match a fixed character set before being spliced into the adb
            // command line, and the device must be listed in the "device" state.
            if (!Regex.IsMatch(serial, @"^[A-Za-z0-9_.:\[\]%-]+$") ||
                !FindUsbDevices().Any(device => device.Serial == serial && device.State == "device"))
                throw new InvalidOperationException("请接好 USB 手机，并在手机上允许 USB 调试。");
            Reply reply = Run("-s " + serial + " shell ip -o -4 addr show scope global", null);
            Match match = Regex.Match(reply.Output,
                @"(?mi)^\d+:\s+(?:wlan|wifi)\d+\s+inet\s+(\d+(?:\.\d+){3})/");
            IPAddress address;
            if (match.Success && IPAddress.TryParse(match.Groups[1].Value, out address))
                return address;
            throw new InvalidOperationException("没有读到手机的 Wi-Fi 地址。请先连上同一局域网，或填入手机上显示的观看地址。");
        }

        public void InstallScreenStream(string serial, string apkPath) {
            if (!FindUsbDevices().Any(device => device.Serial == serial && device.State == "device") ||
                !Regex.IsMatch(serial, @"^[A-Za-z0-9_.:\[\]%-]+$"))
                throw new InvalidOperationException("请接好要安装的 USB 安卓手机，并在手机上确认 USB 调试。");
            SHA256 checksum;
            // BitConverter gives "AB-CD-..." form, so dashes are removed and the uppercase hex is
            // compared to the fixed digest before anything is installed.
            using (var apk = File.OpenRead(apkPath))
            using (checksum = SHA256.Create()) {
                string hash = BitConverter.ToString(checksum.ComputeHash(apk)).Replace("-", "");
                if (hash != "430ED12567B2C331401FC83712B9855043E089AE733A24A33936F925472A0A2F")
                    throw new InvalidOperationException("ScreenStream 安装包与已验签的 4.5.2 版本不一致。");
            }
            string packageCommand = "-s " + serial + " shell dumpsys package info.dvkr.screenstream";
            var installed = Regex.Match(Run(packageCommand, null).Output,
                @"(?m)^\s*versionCode=([0-9]+)");
            int versionCode;
            // Installs only when the package is absent, its versionCode is unparseable, or it is
            // below 45002.
            if (!installed.Success || !int.TryParse(installed.Groups[1].Value, out versionCode) || versionCode < 45002) {
                const int installTimeout = 90000;
                // The command names a fixed file relative to the APK's folder, so the hashed file
                // and the installed file are the same only when apkPath carries that file name.
                // The 90-second timeout also selects the install timeout message in Run.
                Reply result = Run("-s " + serial + " install --no-streaming -r ScreenStream-4.5.2.apk",
                    null, installTimeout, Path.GetDirectoryName(apkPath));
                // Success requires exit code 0 and a line consisting only of "Success"; known
                // failure codes map to specific messages, others are quoted verbatim.
                if (result.ExitCode != 0 || !Regex.IsMatch(result.Output, @"(?m)^Success\s*$")) {
                    if (result.Output.Contains("INSTALL_FAILED_ABORTED") || result.Output.Contains("INSTALL_FAILED_USER_RESTRICTED"))
                        throw new InvalidOperationException("手机尚未确认安装。请解锁手机，重新点击安装，并查看手机上的确认提示。");
                    if (result.Output.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE"))
                        throw new InvalidOperationException("手机已有不同签名的 ScreenStream。请继续使用现有版本，或用原渠道更新。");
                    var installError = Regex.Match(result.Output, @"INSTALL_FAILED_[A-Z_]+");
                    throw new InvalidOperationException("安装未完成" + (installError.Success
                        ? "（" + installError.Value + "）"
                        : "。请检查 USB 连接后再试。"));
                }
            }
            // Re-reads the version in every case, so the method returns only after the phone
            // reports at least the required versionCode.
            var confirm = Regex.Match(Run(packageCommand, null).Output,
                @"(?m)^\s*versionCode=([0-9]+)");
            if (!confirm.Success || !int.TryParse(confirm.Groups[1].Value, out versionCode) || versionCode < 45002)
                throw new InvalidOperationException("手机未返回可核对的 ScreenStream 版本。");
        }

        public Process OpenWindow(string serial, string title) {
            if (!Regex.IsMatch(serial, @"^[A-Za-z0-9_.:\[\]%-]+$") ||
                !Regex.IsMatch(title, @"^Android-[0-9]+$"))
                throw new InvalidOperationException("安卓设备标识无效，请重新连接。");
            // Titles must look like "Android-3". The ADB variable points the mirroring tool at the
            // same adb binary this class uses.
            var info = new ProcessStartInfo(scrcpy, "--serial=" + serial + " --window-title=" + title + " --no-audio --max-fps=30") {
                WorkingDirectory = Path.GetDirectoryName(scrcpy), UseShellExecute = false, CreateNoWindow = true
            };
            info.EnvironmentVariables["ADB"] = adb;
            var process = Process.Start(info);
            if (process == null)
                throw new InvalidOperationException("无法启动安卓投屏窗口。");
            // An exit within 400 ms counts as a startup failure; otherwise the caller owns the
            // running process and must dispose it.
            if (process.WaitForExit(400)) {
                process.Dispose();
                throw new InvalidOperationException("投屏程序启动后退出。请保持手机解锁，确认无线调试已连接后再试。");
            }
            return process;
        }

        IPEndPoint FindPairingEndpoint() {
            // Exactly one distinct pairing endpoint is required; zero and several fail with
            // different guidance.
            IPEndPoint[] found = ReadServices().Where(service => service.Type == PairingType).Select(service => service.Address).Distinct().ToArray();
            if (found.Length == 1)
                return found[0];
            throw found.Length == 0
                ? new InvalidOperationException("请保持手机配对码弹窗打开。自动发现仍失败时，填入弹窗里的 IP 和端口。")
                : new InvalidOperationException("检测到多台手机等待配对。请填目标手机配对码弹窗里的 IP 和端口。");
        }

        Service[] ReadServices() {
            var services = new List<Service>();
            Reply reply = Run("mdns services", null);
            foreach (Match match in Regex.Matches(reply.Output,
                @"(?m)^\s*(\S+)[ \t]+(_adb-tls-(?:pairing|connect)\._tcp\.?)[ \t]+(\S+)[ \t]*\r?$")) {
                IPEndPoint endpoint;
                if (TryAddress(match.Groups[3].Value, out endpoint))
                    services.Add(new Service { Name = match.Groups[1].Value, Type = match.Groups[2].Value.TrimEnd('.'), Address = endpoint });
            }
            return services.ToArray();
        }

        string[] ReadOnline() {
            Reply reply = Run("devices -l", null);
            // Only the "device" state counts as online; unauthorized and offline entries are
            // excluded, and duplicates are removed case-insensitively.
            return Regex.Matches(reply.Output, @"(?m)^([A-Za-z0-9_.:\[\]%-]+)[ \t]+device\b").Cast<Match>()
                .Select(match => match.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        string FindOnline(IPAddress ip, string guid) {
            string[] online = ReadOnline();
            // An mDNS-style serial "<guid>._adb-tls-connect._tcp" is preferred. Otherwise the
            // first ip:port serial with the same IP wins regardless of port, while mDNS names fail
            // TryAddress for lack of a colon.
            if (guid.Length > 0) {
                string exact = online.FirstOrDefault(
                    device => device.TrimEnd('.').Equals(guid + "._adb-tls-connect._tcp", StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                    return exact;
            }
            return online.FirstOrDefault(device => {
                IPEndPoint endpoint;
                return TryAddress(device, out endpoint) && endpoint.Address.Equals(ip);
            });
        }

        static IPEndPoint ParseAddress(string value, string location) {
            IPEndPoint endpoint;
            if (TryAddress(value, out endpoint))
                return endpoint;
            throw new InvalidOperationException("请填写手机「" + location + "」里显示的 IP:端口。");
        }

        static bool TryAddress(string value, out IPEndPoint endpoint) {
            endpoint = null;
            // Splits at the last colon so a bracketed IPv6 host works: "[fe80::1]:5555" gives host
            // fe80::1, port 5555. Absent or leading colons fail.
            int colon = value.LastIndexOf(':');
            if (colon <= 0)
                return false;
            IPAddress ip;
            int port;
            if (!IPAddress.TryParse(value.Substring(0, colon).Trim('[', ']'), out ip) ||
                !int.TryParse(value.Substring(colon + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
                return false;
            endpoint = new IPEndPoint(ip, port);
            return true;
        }

        Reply Run(string args, string pin, int timeout = 12000, string workingDirectory = "") {
            var info = new ProcessStartInfo(adb, args) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDirectory,
                RedirectStandardInput = pin != null, RedirectStandardOutput = true, RedirectStandardError = true
            };
            var process = Process.Start(info);
            try {
            if (process == null)
                throw new InvalidOperationException("无法启动安卓连接工具。");
            // Both streams are drained asynchronously before waiting, so a full pipe buffer cannot
            // stall adb's exit.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            if (pin != null) {
                process.StandardInput.WriteLine(pin);
                // Closing standard input after the PIN lets adb see end of input.
                process.StandardInput.Close();
            }
            if (!process.WaitForExit(timeout)) {
                try { process.Kill(); } catch (InvalidOperationException) { }
                // Only callers passing a timeout above the 12-second default (the install) get the
                // install-specific timeout message.
                if (timeout > 12000)
                    throw new TimeoutException("安装等待超时。请检查手机上的安装确认，再试一次。");
                throw new TimeoutException("等待手机响应超时。请检查手机是否保持解锁，并在同一个 Wi-Fi 上。");
            }
            try {
                // After exit, the readers get 1.8 seconds to finish. Output is stdout, a newline,
                // then stderr, so callers' regexes search both; the exit code is left for callers
                // to judge.
                if (!Task.WaitAll(new Task[] { output, error }, 1800))
                    throw new TimeoutException("安卓连接工具返回超时，请重试。");
            } catch (AggregateException) {
                throw new IOException("Could not read the Android connection tool output.");
            }
            return new Reply { ExitCode = process.ExitCode, Output = output.Result + "\n" + error.Result };
            } finally {
                if (process != null)
                    process.Dispose();
            }
        }

        /// <summary>
        /// One mDNS entry: instance name, service type without trailing dot, and parsed endpoint.
        /// </summary>
        sealed class Service {
            public string Name;
            public string Type;
            public IPEndPoint Address;
        }

        /// <summary>
        /// Result of one adb invocation as returned by Run.
        /// </summary>
        sealed class Reply {
            public int ExitCode;
            public string Output;
        }
    }
}
