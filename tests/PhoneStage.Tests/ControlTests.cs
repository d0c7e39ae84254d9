/*
 * Exercises grid editing, tag colours, themes, preferences, the scrcpy path prompt and failed
 * saves on MainForm. Helpers reach the private settings menu and preferences by reflection and
 * touch the grid only through Ui.Do on the UI thread. Each test seeds layout-v3.xml or
 * preferences.xml in the session folder and reads files back, which shows each change is saved as
 * it happens.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PhoneStage.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// An included row whose key, title and role all come from the name, so rows differ by key.
        /// </summary>
        static LayoutSetting Row(string name) { return new LayoutSetting { Key = "k:" + name, Title = name, Role = name, Included = true }; }

        static void Menu(Session session, string text)
        {
            // settingsMenu is private, so it is read by reflection; the search covers top items
            // and one level of their drop-downs, and Single throws unless exactly one item has the
            // text.
            var menu = (ContextMenuStrip)typeof(MainForm).GetField("settingsMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session.Main);
            Ui.Do(() => menu.Items.OfType<ToolStripMenuItem>().SelectMany(item => new[] { item }.Concat(item.DropDownItems.OfType<ToolStripMenuItem>())).Single(item => item.Text == text).PerformClick());
        }

        static void Select(Session session, params int[] rows)
        {
            Ui.Do(() => {
                // The current cell is set before the selection, since moving it can change which
                // rows are selected; rows[0] must exist.
                session.Grid.CurrentCell = session.Grid.Rows[rows[0]].Cells["Role"];
                foreach (int row in rows) session.Grid.Rows[row].Selected = true;
            });
        }

        /// <summary>
        /// A row's colour block is read as the back colour of its Role cell.
        /// </summary>
        static Color[] Colors(Session session) { return Ui.Do(() => session.Grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["Role"].Style.BackColor).ToArray()); }

        [Fact]
        public void RowsAreTickedRenamedMovedAndRemovedAndEachChangeIsSaved()
        {
            using (var session = new Session()) {
                session.SaveLayout("layout-v3.xml", Row("A"), Row("B"), Row("C"));
                session.Open();
                // Both edits go straight to the grid cells; the saved file already holds the
                // unticked B.
                Ui.Do(() => { session.Grid.Rows[1].Cells["Share"].Value = false; session.Grid.Rows[0].Cells["Role"].Value = "主持"; });
                Assert.Equal(new[] { true, false, true }, session.SavedLayout().Select(setting => setting.Included));
                // Blanking a role brings back the title, A, not the earlier 主持, while a real name
                // replaces it.
                Ui.Do(() => { session.Grid.Rows[0].Cells["Role"].Value = "  "; session.Grid.Rows[2].Cells["Role"].Value = "嘉宾"; });
                Assert.Equal(new[] { "A", "B", "嘉宾" }, session.Column("Role"));
                Select(session, 2);
                // Up moves the selected third row to second place and down moves it back, so the
                // selection follows the row.
                session.Click("上移");
                Assert.Equal(new[] { "A", "嘉宾", "B" }, session.Column("Role"));
                session.Click("下移");
                Assert.Equal(new[] { "A", "B", "嘉宾" }, session.Column("Role"));
                Select(session, 0, 1);
                session.Click("移除所选");
                Assert.Equal(new[] { "嘉宾" }, session.Column("Role"));
                // Removed rows stay in the saved layout flagged Removed instead of being dropped.
                Assert.Equal(new[] { "A", "B" }, session.SavedLayout().Where(setting => setting.Removed).Select(setting => setting.Role).OrderBy(role => role));
            }
        }

        [Fact]
        public void TheLabelSizeAndAChosenColourAreKept()
        {
            using (var session = new Session()) {
                session.SaveLayout("layout-v3.xml", Row("A"));
                session.Open();
                // Changing the size box saves preferences.xml at once.
                Ui.Do(() => { Ui.Find<NumericUpDown>(session.Main).Value = 20; });
                Assert.Contains("<TagFontSize>20</TagFontSize>", File.ReadAllText(session.File("preferences.xml")));
                Select(session, 0);
                // Later, because the colour dialog is modal; the test then finds it by its title.
                Ui.Later(() => session.Click("色块颜色"));
                Form dialog = Ui.Dialog("Color");
                Color chosen = Color.FromArgb(0, 0x80, 0xC0);
                Ui.Do(() => {
                    // The dialog's swatches are found by type name and read through their
                    // non-public InternalColor property; OnClick is then invoked on the chosen
                    // swatch as a click.
                    Control[] swatches = Ui.All(dialog).Where(control => control.GetType().Name == "SmallColorControl").ToArray();
                    Func<Control, int> color = swatch => ((Color)swatch.GetType().GetProperty("InternalColor").GetValue(swatch)).ToArgb();
                    // The theme's colours are handed over as Windows colour values.
                    Assert.Contains(swatches, swatch => color(swatch) == ColorTranslator.ToWin32(Color.FromArgb(0xDD, 0x84, 0x52)));
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(swatches.First(swatch => color(swatch) == chosen.ToArgb()), new object[] { EventArgs.Empty });
                    Ui.Find<Button>(dialog, "OK").PerformClick();
                });
                // The chosen colour reaches the Role cell and is saved as TagColorArgb.
                Ui.Until(() => Colors(session)[0].ToArgb() == chosen.ToArgb());
                Assert.Equal(chosen.ToArgb(), session.SavedLayout().Single().TagColorArgb);
            }
        }

        [Fact]
        public void ThemesColourTheRowsEvenlyAndTheCustomPaletteTakesFourToEightColours()
        {
            using (var session = new Session()) {
                session.SaveLayout("layout-v3.xml", "ABCDEFGH".Select(name => Row(name.ToString())).ToArray());
                session.Open();
                Menu(session, "柔和");
                Assert.True(session.Shows("已应用「柔和」。可点击色块颜色单独调整。"));
                // Eight rows under an eight-colour theme get each colour once; both sides are
                // sorted so only the set is compared, and alpha is masked off.
                Assert.Equal(new[] { 0x4878D0, 0xEE854A, 0x6ACC64, 0xD65F5F, 0x956CB4, 0x8C613C, 0xDC7EC0, 0x82C6E2 }.OrderBy(rgb => rgb), Colors(session).Select(color => color.ToArgb() & 0xFFFFFF).OrderBy(rgb => rgb));
                Ui.Later(() => Menu(session, "编辑自定义色卡…"));
                Form editor = Ui.Dialog("编辑自定义色卡");
                // A custom palette of four colours over eight rows gives each colour to two rows,
                // and the preference saves Theme 3.
                Ui.Do(() => { Ui.Find<NumericUpDown>(editor).Value = 4; Ui.Find<Button>(editor, "保存并应用").PerformClick(); });
                Ui.Until(() => session.Shows("已应用「自定义色卡」。可点击色块颜色单独调整。"));
                Assert.Equal(new[] { 0x4C72B0, 0x4C72B0, 0x55A868, 0x55A868, 0xC44E52, 0xC44E52, 0xDD8452, 0xDD8452 }, Colors(session).Select(color => color.ToArgb() & 0xFFFFFF).OrderBy(rgb => rgb));
                Assert.Contains("<Theme>3</Theme>", File.ReadAllText(session.File("preferences.xml")));
            }
        }

        [Fact]
        public void TheAndroidControlsShowWhenChosenAndStaySo()
        {
            using (var session = new Session()) {
                session.Open();
                // Hidden by default, shown by the menu item, and still shown after the form is
                // closed and reopened, so the choice is saved.
                Assert.False(session.Shows("配对并投屏") || session.Shows("USB 投屏") || session.Shows("识别地址"));
                Menu(session, "显示安卓调试投屏");
                Assert.True(session.Shows("配对并投屏") && session.Shows("USB 投屏") && session.Shows("识别地址"));
                Ui.Do(() => session.Main.Close());
                session.Open();
                Assert.True(session.Shows("配对并投屏"));
            }
        }

        [Fact]
        public void TheFirstTimeHelpExplainsWirelessDebugging()
        {
            using (var session = new Session()) {
                session.ShowAndroid();
                session.Open();
                Ui.Later(() => session.Click("第一次怎么开"));
                // Finding the help dialog by title shows the button opened it; closing it lets the
                // click return.
                Ui.Do(() => Ui.Dialog("开启安卓无线调试").Close());
            }
        }

        [Fact]
        public void WithNoScrcpyFoundTheChosenOneIsUsedAndRemembered()
        {
            string bundled = Path.Combine(Session.Output, "scrcpy-stand-in"), hidden = Path.Combine(Session.Output, "hidden-stand-in");
            using (var session = new Session()) {
                string tools = Path.Combine(session.Data, "tools");
                Directory.CreateDirectory(tools);
                foreach (string file in Directory.GetFiles(bundled)) File.Copy(file, Path.Combine(tools, Path.GetFileName(file)));
                session.ShowAndroid();
                session.Open();
                session.Type("482913", "安卓 6 位配对码");
                // Moving the folder away leaves no scrcpy to find, so the click asks for
                // scrcpy.exe with an open-file dialog; the finally moves it back for later tests.
                Directory.Move(bundled, hidden);
                try {
                    Ui.Later(() => session.Click("配对并投屏"));
                    Form dialog = Ui.Dialog("选择官方 scrcpy 解压目录中的 scrcpy.exe");
                    // The dialog's file name box is its first editable combo box; the path typed
                    // there is taken by Open.
                    Ui.Do(() => { Ui.All(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = Path.Combine(tools, "scrcpy.exe"); Ui.Find<Button>(dialog, "Open").PerformClick(); });
                    Ui.Until(() => session.Column("Title").SequenceEqual(new[] { "Android-1" }));
                    // The chosen path is remembered in scrcpy-path.txt.
                    Assert.Equal(Path.Combine(tools, "scrcpy.exe"), File.ReadAllText(session.File("scrcpy-path.txt")));
                }
                finally { Directory.Move(hidden, bundled); }
            }
        }

        [Fact]
        public void AFailedSaveSaysSoAndOutOfRangePreferencesFallBackToDefaults()
        {
            using (var session = new Session()) {
                // A size of 99 and a three-colour palette are out of range, so size, theme and
                // palette fall back to 13, 0 and null.
                File.WriteAllText(session.File("preferences.xml"), "<AppSettings><TagFontSize>99</TagFontSize><Theme>3</Theme><CustomPalette><int>1</int><int>2</int><int>3</int></CustomPalette></AppSettings>");
                session.Open();
                var preferences = (AppSettings)typeof(MainForm).GetField("preferences", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session.Main);
                Assert.Equal(new object[] { 13, 0, null }, new object[] { preferences.TagFontSize, preferences.Theme, preferences.CustomPalette });
                Assert.Equal(13m, Ui.Do(() => Ui.Find<NumericUpDown>(session.Main).Value));
                // Replacing the session folder with a file of the same name makes the later saves
                // fail, while the form keeps working and says so.
                Directory.Delete(session.Folder, true);
                File.WriteAllText(session.Folder, "");
                Ui.Do(() => { Ui.Find<NumericUpDown>(session.Main).Value = 20; });
                Assert.True(session.Shows("设置暂时无法保存。"));
                session.Type("127.0.0.1:9");
                session.Click("快速新增");
                Assert.True(session.Shows("布局保存失败，当前演示仍然可用。"));
                File.Delete(session.Folder);
            }
        }
    }
}
