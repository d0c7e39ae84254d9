/*
 * Ui gives the tests one background STA thread with a message loop, as the program's Main has, and
 * runs form calls on it through a hidden control's Invoke, so forms made by Open live there.
 * Session points the XDG folders and ADB_PHONES at a fresh temp folder, writes the phones file
 * that the adb program reads, and offers helpers to seed and read the program's files, drive the
 * form and start windows or a phone server. Dispose closes the open forms, then kills the
 * processes this session started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PhoneStage.Tests
{
    /// <summary>Runs the forms on one thread with a message loop, as the program does, and drives them from the test's thread.</summary>
    static class Ui
    {
        /// <summary>
        /// Started on first use of Ui; each Do and Later marshals to the thread that made this
        /// control.
        /// </summary>
        static readonly Control invoker = Start();

        static Control Start()
        {
            Control control = null;
            Exception failure = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() => {
                // CreateControl makes the window handle, without which Invoke can't reach the
                // thread.
                try { control = new Control(); control.CreateControl(); }
                catch (Exception error) { failure = error; }
                ready.Set();
                // The loop runs only when the control exists, and as a background thread it
                // doesn't keep the test process alive.
                if (failure == null) Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits up to 60 seconds for the control, and wraps any creation failure in the thrown
            // exception.
            if (!ready.WaitOne(60000) || failure != null) throw new InvalidOperationException("no UI thread", failure);
            return control;
        }

        /// <summary>
        /// Invoke blocks until the action has run on the UI thread and rethrows its exception here.
        /// </summary>
        public static T Do<T>(Func<T> action) { return (T)invoker.Invoke(action); }
        public static void Do(Action action) { invoker.Invoke(action); }
        /// <summary>For a click that opens a modal dialog: the test answers the dialog, then the click returns.</summary>
        public static void Later(Action action) { invoker.BeginInvoke(action); }

        public static void Until(Func<bool> condition, int seconds = 20)
        {
            // The condition runs on the UI thread every 100 ms and is checked before the deadline,
            // so one met at the last poll still passes.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !Do(condition); Thread.Sleep(100))
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Depth first, each control before its children.
            return root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        public static T Find<T>(Control root, string text = null) where T : Control
        {
            // First throws when nothing matches, which fails the test at once.
            return All(root).OfType<T>().First(control => text == null || control.Text == text);
        }

        public static Form Dialog(string title)
        {
            Form found = null;
            // Polls the open forms by title, so a dialog opened by a Later click is found once it
            // shows.
            Until(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title)) != null);
            return found;
        }

        /// <summary>Chooses one item in the program's open picker dialog and accepts it.</summary>
        public static void Pick<T>(string title, Func<T, bool> item, string accept)
        {
            Form picker = Dialog(title);
            Do(() => {
                var list = Find<ListBox>(picker);
                // Single throws unless exactly one item matches, so an item offered twice or not
                // at all fails the pick.
                list.SelectedItem = list.Items.Cast<T>().Single(item);
                Find<Button>(picker, accept).PerformClick();
            });
        }
    }

    /// <summary>One test's data folder (XDG_DATA_HOME), its control window and the windows it starts.</summary>
    sealed class Session : IDisposable
    {
        public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Adb = Path.Combine(Output, "scrcpy-stand-in", "adb.exe");
        public static readonly string Apk = Path.Combine(Output, "安装包", "ScreenStream-4.5.2.apk");
        /// <summary>
        /// A new GUID per Session keeps tests' files apart.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "phonestage-test-" + Guid.NewGuid().ToString("N"));
        public MainForm Main;
        readonly List<Process> started = new List<Process>();
        /// <summary>
        /// Dispose kills processes named scrcpy or chrome only if they started at or after this
        /// time.
        /// </summary>
        readonly DateTime begun = DateTime.Now;

        public Session(string phones = null)
        {
            // Folder lies under Data, so this makes both.
            Directory.CreateDirectory(Folder);
            // These variables are process-wide, so they hold for whatever the form and adb read
            // until the next Session sets them.
            foreach (string folder in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CACHE_HOME" }) Environment.SetEnvironmentVariable(folder, Data);
            Environment.SetEnvironmentVariable("ADB_PHONES", Path.Combine(Data, "phones.txt"));
            // Each line takes nine space-separated fields, as Adb parses them; without phones, the
            // file beside the adb program is copied.
            System.IO.File.WriteAllText(Path.Combine(Data, "phones.txt"), phones ?? System.IO.File.ReadAllText(Path.Combine(Output, "scrcpy-stand-in", "phones.txt")));
        }

        public string Folder { get { return Path.Combine(Data, "PhoneStage"); } }
        public string File(string name) { return Path.Combine(Folder, name); }

        public void SaveLayout(string name, params LayoutSetting[] settings)
        {
            // File.Create replaces an existing file, and the list is written in the same XML shape
            // that SavedLayout reads.
            using (var file = System.IO.File.Create(File(name))) new XmlSerializer(typeof(List<LayoutSetting>)).Serialize(file, settings.ToList());
        }

        public List<LayoutSetting> SavedLayout()
        {
            using (var file = System.IO.File.OpenRead(File("layout-v3.xml"))) return (List<LayoutSetting>)new XmlSerializer(typeof(List<LayoutSetting>)).Deserialize(file);
        }

        /// <summary>Saves the preference that shows the Android controls (设置 → 显示安卓调试投屏).</summary>
        public void ShowAndroid() { System.IO.File.WriteAllText(File("preferences.xml"), "<AppSettings><ShowAndroidDebug>true</ShowAndroidDebug><TagFontSize>13</TagFontSize></AppSettings>"); }

        /// <summary>
        /// The form is made and shown on the UI thread and kept in Main for the other helpers.
        /// </summary>
        public MainForm Open() { return Main = Ui.Do(() => { var form = new MainForm(); form.Show(); return form; }); }

        public void Click(string text) { Ui.Do(() => Ui.Find<Button>(Main, text).PerformClick()); }
        public void Type(string text, string field = null)
        {
            // Without a field name the first combo box is taken, which the tests fill with
            // addresses.
            Ui.Do(() => { Ui.All(Main).First(control => field == null ? control is ComboBox : control.AccessibleName == field).Text = text; });
        }
        /// <summary>
        /// Only visible controls count, so a control that the preference hides is not shown.
        /// </summary>
        public bool Shows(string text) { return Ui.Do(() => Ui.All(Main).Any(control => control.Visible && control.Text == text)); }
        public DataGridView Grid { get { return Ui.Find<DataGridView>(Main); } }
        /// <summary>
        /// Convert.ToString turns an empty cell into an empty string.
        /// </summary>
        public string[] Column(string name) { return Ui.Do(() => Grid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[name].Value)).ToArray()); }

        /// <summary>Opens a window of the scrcpy stand-in, or of its copy under another program name, and waits for it.</summary>
        public void Launch(string title, string program = "scrcpy")
        {
            string path = Path.Combine(Output, "scrcpy-stand-in", "scrcpy.exe"), copy = Path.Combine(Data, program + ".exe");
            // The copy under the asked name makes the window's process name that name; it is
            // copied once per session folder.
            if (program != "scrcpy") { if (!System.IO.File.Exists(copy)) System.IO.File.Copy(path, copy); path = copy; }
            var info = new ProcessStartInfo(path, "--serial=R5CT10ABCDE \"--window-title=" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // ADB points scrcpy at the adb program beside it.
            info.EnvironmentVariables["ADB"] = Adb;
            started.Add(Process.Start(info));
            // Returns once a window with that title is listed.
            Ui.Until(() => WindowSources.Find().Any(window => window.Title == title));
        }

        /// <summary>Puts a file where the program looks for the ScreenStream APK while the action runs.</summary>
        public static void WithApk(string content, Action action)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Apk));
            System.IO.File.WriteAllText(Apk, content);
            // The file is deleted even when the action fails, so later tests find no APK.
            try { action(); } finally { System.IO.File.Delete(Apk); }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port; the listener stops so the caller can use
            // it.
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        /// <summary>Starts the ScreenStream phone stand-in on a port of its own and returns its address.</summary>
        public Uri Phone()
        {
            int port = FreePort();
            started.Add(Process.Start(new ProcessStartInfo(Path.Combine(Output, "stand-ins", "screenstream-phone.exe"), port.ToString()) { UseShellExecute = false, RedirectStandardOutput = true }));
            // Waits until the server accepts a connection.
            Ui.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
            return new Uri("http://127.0.0.1:" + port + "/");
        }

        public static LayoutSetting StreamRow(Uri address)
        {
            // The key prefixes the address's full text, and title and role are its host and port.
            return new LayoutSetting { Key = "screenstream:" + address, StreamAddress = address.AbsoluteUri, Title = address.Authority, Role = address.Authority, Included = true };
        }

        public void Dispose()
        {
            Ui.Do(() => {
                // Setting DialogResult ends a modal dialog's loop, while other forms are closed
                // directly.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) { form.DialogResult = DialogResult.Cancel; if (!form.Modal) form.Close(); }
            });
            Ui.Until(() => Application.OpenForms.Count == 0);
            // Also the windows that the program started in this test.
            foreach (Process process in started.Concat(new[] { "scrcpy", "chrome" }.SelectMany(Process.GetProcessesByName).Where(process => process.StartTime >= begun)))
                try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
            // A folder still in use is left behind rather than failing the test.
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
