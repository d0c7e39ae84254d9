/*
 * Tests window discovery and the rows built from it: WindowSources.Find lists other processes'
 * windows with a process name, phone kind and key, keys stay unique for titles differing only in
 * case, and phone windows become grid rows whose removal lasts until the window is picked again.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PhoneStage.Tests
{
    public class WindowTests
    {
        [Fact]
        public void FindListsOtherProcessesWindowsByKindAndLeavesOutTheProgramsOwn()
        {
            using (var session = new Session()) {
                session.Open();
                session.Launch("Notes");
                session.Launch("iPhoneMirror — 李四", "iPhoneMirror");
                session.Launch("设置", "iPhoneMirror");
                var found = WindowSources.Find();
                // The program's own control window must be left out.
                Assert.DoesNotContain(found, window => window.Title == "手机同屏 v1.0.4");
                var windows = new[] { "Notes", "iPhoneMirror — 李四", "设置" }.Select(title => found.Single(window => window.Title == title)).ToArray();
                Assert.Equal(new[] { "scrcpy", "iPhoneMirror", "iPhoneMirror" }, windows.Select(window => window.ProcessName));
                // Kind follows the title as well as the process: the settings window of the same
                // process as the iPhone window gets no kind.
                Assert.Equal(new[] { "安卓", "iPhone", "" }, windows.Select(window => window.PhoneKind));
                Assert.Equal("scrcpy:Notes", windows[0].Key);
                // Find returns the windows in the order they were launched.
                Assert.True(found.IndexOf(windows[0]) < found.IndexOf(windows[1]) && found.IndexOf(windows[1]) < found.IndexOf(windows[2]));
            }
        }

        [Fact]
        public void WindowsOfOneProcessWithTitlesEqualButForCaseGetUniqueKeys()
        {
            using (var session = new Session()) {
                // Compiles a small program that opens two forms titled TWIN and Twin in one
                // process, so only case tells their titles apart.
                var options = new CompilerParameters(new[] { "System.dll", "System.Windows.Forms.dll" }, Path.Combine(session.Data, "twins.exe")) { GenerateExecutable = true };
                var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
                    "class Twins { static void Main() { new System.Windows.Forms.Form { Text = \"TWIN\" }.Show(); System.Windows.Forms.Application.Run(new System.Windows.Forms.Form { Text = \"Twin\" }); } }");
                Assert.Empty(result.Errors);
                // Killed in finally so the helper process ends even when an assertion fails.
                using (Process twins = Process.Start(new ProcessStartInfo(options.OutputAssembly) { UseShellExecute = false }))
                    try {
                        WindowSource[] found = null;
                        Ui.Until(() => (found = WindowSources.Find().Where(window => window.ProcessId == twins.Id).ToArray()).Length == 2);
                        // Keys must differ, and each ends in the process id and window handle,
                        // which keeps them apart.
                        Assert.Equal(2, found.Select(window => window.Key).Distinct().Count());
                        Assert.All(found, window => Assert.EndsWith(":" + twins.Id + ":" + window.Handle.ToInt64(), window.Key));
                    }
                    finally { twins.Kill(); }
            }
        }

        [Fact]
        public void PhoneWindowsBecomeRowsAndARemovedRowStaysOutUntilItIsAddedAgain()
        {
            using (var session = new Session()) {
                session.Open();
                session.Launch("Android-3");
                // A window titled Android-3 is expected under the role ending in 1, not in the
                // title's number.
                Ui.Until(() => session.Column("Role").SequenceEqual(new[] { "安卓 1" }));
                Assert.Equal(new[] { "窗口已就绪" }, session.Column("State"));
                session.Launch("iPhoneMirror — 李四", "iPhoneMirror");
                Ui.Until(() => session.Column("Role").SequenceEqual(new[] { "安卓 1", "iPhone" }));
                // The role is edited before removal, and the row picked back later must return
                // with the edited role, so a removed row keeps its settings.
                Ui.Do(() => { session.Grid.Rows[0].Cells["Role"].Value = "主讲"; session.Grid.CurrentCell = session.Grid.Rows[0].Cells["Role"]; });
                session.Click("移除所选");
                // Refreshing must not bring the removed window back.
                session.Click("刷新");
                Assert.Equal(new[] { "iPhone" }, session.Column("Role"));
                Ui.Later(() => session.Click("添加其他窗口"));
                Ui.Pick<WindowSource>("选择其他窗口", window => window.Title == "Android-3", "添加所选窗口");
                Ui.Until(() => session.Column("Role").SequenceEqual(new[] { "iPhone", "主讲" }));
            }
        }
    }
}
