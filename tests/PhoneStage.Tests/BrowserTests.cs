/*
 * Covers windows of other programs: Session.Launch runs copies of the scrcpy program under names
 * such as notes or chrome, so the form sees those process names, and Ui.Pick answers its pickers.
 * Checks cover the rows made, saved keys, binding a new browser window to an address row, the
 * viewer's size, and opening the APK's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PhoneStage.Tests
{
    public class BrowserTests
    {
        [Fact]
        public void AddingOtherWindowsMakesTheChosenOneARowNamedByItsTitle()
        {
            using (var session = new Session()) {
                session.Open();
                // The row's saved key is the window's process name, notes, then a colon and its
                // title.
                session.Launch("讲义 - Notes", "notes");
                Ui.Later(() => session.Click("添加其他窗口"));
                Ui.Pick<WindowSource>("选择其他窗口", window => window.Title == "讲义 - Notes", "添加所选窗口");
                Ui.Until(() => session.Column("Role").SequenceEqual(new[] { "讲义 - Notes" }));
                Assert.Equal("notes:讲义 - Notes", session.SavedLayout().Single().Key);
            }
        }

        [Fact]
        public void AddingAViewingWindowOffersOnlyBrowserWindows()
        {
            using (var session = new Session()) {
                session.Open();
                session.Launch("讲义 - Notes", "notes");
                session.Launch("ScreenStream", "chrome");
                Ui.Later(() => session.Click("添加观看窗口"));
                Form picker = Ui.Dialog("选择 ScreenStream 观看窗口");
                // Only the chrome-named window is offered; the notes window is left out.
                Assert.Equal(new[] { "ScreenStream" }, Ui.Do(() => Ui.Find<ListBox>(picker).Items.Cast<WindowSource>().Select(window => window.Title).ToArray()));
                Ui.Pick<WindowSource>("选择 ScreenStream 观看窗口", window => window.Title == "ScreenStream", "添加窗口");
                Ui.Until(() => session.Column("Title").SequenceEqual(new[] { "ScreenStream" }));
            }
        }

        [Fact]
        public void OpeningTheBrowserBindsTheNewViewingWindowToTheAddressRowAndFitsItToTheFrame()
        {
            using (var session = new Session()) {
                Uri address = session.Phone();
                string chrome = Path.Combine(session.Data, "Google", "Chrome", "Application", "chrome.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(chrome));
                // Gives opening the browser a chrome.exe under the test's data folder, in Chrome's
                // usual install layout.
                File.Copy(Path.Combine(Session.Output, "stand-ins", "chrome.exe"), chrome);
                // An older address's row whose viewing window, of the same title, was closed.
                LayoutSetting older = Session.StreamRow(new Uri("http://127.0.0.1:" + Session.FreePort() + "/"));
                // Same key as the viewing window about to open, so binding must pick the row for
                // the typed address and not this one; its port was freed, so nothing serves it.
                older.Key = "chrome:ScreenStream";
                session.SaveLayout("layout-v3.xml", older, Session.StreamRow(address));
                session.Open();
                session.Type(address.AbsoluteUri);
                session.Click("打开浏览器");
                Ui.Until(() => session.Shows("观看窗口已关联到「" + address.Authority + "」。"));
                Ui.Until(() => WindowSources.Find().Any(window => window.ProcessName == "chrome" && window.Title == "ScreenStream"));
                session.Click("刷新");
                // The older row has no server and keeps waiting; the typed address's row connects.
                Ui.Until(() => session.Column("State").SequenceEqual(new[] { "等待画面", "画面已连接" }));
                Assert.Equal("ScreenStream", session.Column("Title")[1]);
                Assert.Equal(address.AbsoluteUri, session.SavedLayout()[1].StreamAddress);
                WindowSource viewer = WindowSources.Find().Single(window => window.ProcessName == "chrome");
                // The viewer's client area must match the 540x1200 portrait frame with 8 pixels of
                // height set aside: a 1208-high area needs width 540, as 540*1200 = (1208-8)*540 =
                // 648000, and the 1200 margin allows one pixel of width.
                Ui.Until(() => Math.Abs(WindowSources.ClientSize(viewer.Handle).Width * 1200 - (WindowSources.ClientSize(viewer.Handle).Height - 8) * 540) < 1200);
            }
        }

        [Fact]
        public void OpeningTheApkLocationShowsItInTheFileManagerOrSaysItIsMissing()
        {
            using (var session = new Session()) {
                // Puts the output's explorer.exe script ahead of the system's, so opening a folder
                // shows a window titled with that folder.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Session.Output, "stand-ins") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                session.Open();
                session.Click("打开 APK 位置");
                // With no APK file, a message asks for the installer to be run again.
                Assert.True(session.Shows("安装目录中缺少 ScreenStream APK，请重新运行电脑安装包。"));
                Session.WithApk("", () => {
                    session.Click("打开 APK 位置");
                    Assert.True(session.Shows("将 APK 发到安卓手机安装，打开 ScreenStream 并开始局域网共享。"));
                    WindowSource shown = null;
                    Ui.Until(() => (shown = WindowSources.Find().FirstOrDefault(window => window.Title == "explorer.exe stand-in: " + Path.GetDirectoryName(Session.Apk))) != null);
                    // The explorer window waits on its message box; it is killed here, as Dispose
                    // only stops processes named scrcpy or chrome and those the session started.
                    Process.GetProcessById((int)shown.ProcessId).Kill();
                });
            }
        }
    }
}
