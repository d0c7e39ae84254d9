/*
 * Covers start-up: loading a saved v3 layout together with the preferences XML and the
 * stream-address list into the control window, and falling back to a v2 layout when no v3 file
 * exists, which closing the window then saves back.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PhoneStage.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensTheControlWindowWithTheSavedLayoutPreferencesAndAddresses()
        {
            using (var session = new Session()) {
                // Five rows: a removed one, two sharing a key but with different stream addresses,
                // and a repeat of the first key; only the first row and the two stream rows are
                // expected to appear.
                session.SaveLayout("layout-v3.xml", new LayoutSetting { Key = "notes:讲义", Title = "讲义", Role = "讲台", Included = true },
                    new LayoutSetting { Key = "old:gone", Title = "gone", Role = "旧", Removed = true },
                    new LayoutSetting { Key = "chrome:ScreenStream", StreamAddress = "http://10.0.0.7:8080/", Role = "甲" },
                    new LayoutSetting { Key = "chrome:ScreenStream", StreamAddress = "http://10.0.0.8:8080/", Role = "乙" },
                    new LayoutSetting { Key = "notes:讲义", Title = "讲义", Role = "重复" });
                // TagFontSize 20 here must reach the font-size control.
                File.WriteAllText(session.File("preferences.xml"), "<AppSettings><ShowAndroidDebug>true</ShowAndroidDebug><TagFontSize>20</TagFontSize><Theme>1</Theme></AppSettings>");
                File.WriteAllText(session.File("stream-addresses.txt"), "http://10.0.0.7:8080/\n");
                MainForm main = session.Open();
                Assert.Equal("手机同屏 v1.0.4", Ui.Do(() => main.Text));
                Assert.True(session.Shows("打开演示窗口") && session.Shows("快速新增") && session.Shows("配对并投屏"));
                Assert.Equal(new[] { "讲台", "甲", "乙" }, session.Column("Role"));
                // The first row's window is never launched in this test, so its state is the
                // waiting one.
                Assert.Equal("等待窗口", session.Column("State")[0]);
                Assert.Equal(20m, Ui.Do(() => Ui.Find<NumericUpDown>(main).Value));
                Assert.Equal(new object[] { "http://10.0.0.7:8080/" }, Ui.Do(() => Ui.Find<ComboBox>(main).Items.Cast<object>().ToArray()));
            }
        }

        [Fact]
        public void StartMigratesLayoutV2WhenThereIsNoV3()
        {
            using (var session = new Session()) {
                session.SaveLayout("layout-v2.xml", new LayoutSetting { Key = "notes:讲义", Title = "讲义", Role = "讲台", Included = true, TagFontSize = 30 });
                session.Open();
                Assert.Equal(new[] { "讲台" }, session.Column("Role"));
                Assert.Equal(30m, Ui.Do(() => Ui.Find<NumericUpDown>(session.Main).Value));
                // Closing the main window must write the migrated row, which SavedLayout then
                // reads back.
                Ui.Do(() => session.Main.Close());
                Assert.Equal("讲台", session.SavedLayout().Single().Role);
            }
        }
    }
}
