/*
 * Checks the presentation window: one session test turns ticked layout rows into tiles and follows
 * source state, font size, fullscreen and unticking, while the rest test grid arithmetic,
 * FitFrame's aspect fitting and LayoutSetting's label colour and font rules directly. Tile state
 * is read through StreamTests.Tiles, and keys arrive through Press because the stage's key handler
 * is not public.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PhoneStage.Tests
{
    public class StageTests
    {
        /// <summary>
        /// Reaches the stage's non-public OnKeyDown by reflection, so no keyboard focus is needed.
        /// </summary>
        static void Press(StageForm stage, Keys key)
        {
            Ui.Do(() => typeof(StageForm).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(stage, new object[] { new KeyEventArgs(key) }));
        }

        [Fact]
        public void TheStageShowsATilePerTickedRowInGridOrderWithItsLabelAndStatus()
        {
            using (var session = new Session()) {
                session.Launch("讲义 - Notes", "notes");
                // Rows: one matching the launched window, one whose key matches no running window,
                // and one with Included unset, which must yield no tile.
                session.SaveLayout("layout-v3.xml", new LayoutSetting { Key = "notes:讲义 - Notes", Title = "讲义 - Notes", Role = "讲义", Included = true },
                    new LayoutSetting { Key = "gone:手机", Title = "手机", Role = "等待", Included = true }, new LayoutSetting { Key = "hidden:x", Title = "x", Role = "隐藏" });
                session.Open();
                session.Click("打开演示窗口");
                StageForm stage = Ui.Do(() => Application.OpenForms.OfType<StageForm>().Single());
                Assert.True(session.Shows("显示演示窗口"));
                Ui.Until(() => StreamTests.Tiles<bool>(stage, "Playing").SequenceEqual(new[] { true, false }));
                Assert.Equal(new[] { "讲义", "等待" }, Ui.Do(() => StreamTests.Tiles<LayoutSetting>(stage, "Setting").Select(setting => setting.Role).ToArray()));
                Assert.Equal("等待来源连接", Ui.Do(() => StreamTests.Tiles<string>(stage, "Status")[1]));
                // The tag must grow once the main window's font-size control reads 30, so the
                // stage has to lay out again when that setting changes.
                int label = Ui.Do(() => StreamTests.Tiles<Rectangle>(stage, "Tag")[0].Height);
                Ui.Do(() => { Ui.Find<NumericUpDown>(session.Main).Value = 30; });
                Assert.True(Ui.Do(() => StreamTests.Tiles<Rectangle>(stage, "Tag")[0].Height) > label);

                string window = WindowSources.Find().Single(item => item.Title == "讲义 - Notes").Handle.ToString();
                // Marks the source window hidden through the standard _NET_WM_STATE atom, which
                // the tile status and the grid's State column must both then report as minimized.
                Process.Start("xprop", "-id " + window + " -f _NET_WM_STATE 32a -set _NET_WM_STATE _NET_WM_STATE_HIDDEN").WaitForExit();
                Ui.Until(() => StreamTests.Tiles<string>(stage, "Status")[0] == "来源窗口已最小化，请恢复" && session.Column("State")[0] == "窗口已最小化");

                // Captured before F11 because Escape must restore exactly these bounds after
                // fullscreen covered the primary screen.
                Rectangle bounds = Ui.Do(() => stage.Bounds);
                Press(stage, Keys.F11);
                Assert.Equal(Screen.PrimaryScreen.Bounds, Ui.Do(() => stage.Bounds));
                Press(stage, Keys.Escape);
                Assert.Equal(bounds, Ui.Do(() => stage.Bounds));

                Ui.Do(() => { foreach (DataGridViewRow row in session.Grid.Rows) row.Cells["Share"].Value = false; });
                Assert.Empty(Ui.Do(() => StreamTests.Tiles<string>(stage, "Status")));
            }
        }

        [Fact]
        public void TilesFillUpToFourARowThenANearSquareGrid()
        {
            Ui.Do(() => {
                using (var stage = new StageForm()) {
                    Assert.NotEqual(IntPtr.Zero, stage.Handle);
                    foreach (int count in new[] { 2, 4, 5, 6 }) {
                        stage.UpdateSources(Enumerable.Range(0, count).Select(index => new Slot { Setting = new LayoutSetting { Key = "k" + index, Included = true } }));
                        Rectangle[] tags = StreamTests.Tiles<Rectangle>(stage, "Tag"), areas = StreamTests.Tiles<Rectangle>(stage, "Area");
                        // Expected geometry assumes a 1200 by 675 area with 16-pixel gaps: up to
                        // four tiles share one row, more go three per row. For 5 tiles perRow is 3
                        // and rows 2, so width (1200-64)/3 = 378 and height (675-48)/2 = 313; tile
                        // 4 sits at column 1, row 1, i.e. (410, 345).
                        int perRow = count <= 4 ? count : 3, rows = (count + perRow - 1) / perRow;
                        int width = (1200 - 16 * (perRow + 1)) / perRow, height = (675 - 16 * (rows + 1)) / rows;
                        for (int index = 0; index < count; index++) {
                            Assert.Equal(new Point(16 + index % perRow * (width + 16), 16 + index / perRow * (height + 16)), tags[index].Location);
                            // Height runs from the tag's top to the area's bottom, so label and
                            // picture together fill one cell.
                            Assert.Equal(new Size(width, height), new Size(areas[index].Width, areas[index].Bottom - tags[index].Top));
                        }
                    }
                }
            });
        }

        [Fact]
        public void FitFrameKeepsTheFramesAspectCentredInTheBounds()
        {
            var bounds = new Rectangle(16, 40, 576, 600);
            // A 1080x2400 frame is height-bound: 600/2400 gives width 270, centred at 16 +
            // (576-270)/2 = 169. A 1920x1080 frame is width-bound: 576 wide gives height 324,
            // centred at 40 + (600-324)/2 = 178.
            Assert.Equal(new Rectangle(169, 40, 270, 600), StageForm.FitFrame(bounds, new Size(1080, 2400)));
            Assert.Equal(new Rectangle(16, 178, 576, 324), StageForm.FitFrame(bounds, new Size(1920, 1080)));
            // Even an extreme aspect mismatch must still fit to at least 1x1.
            Assert.Equal(new Size(1, 1), StageForm.FitFrame(new Rectangle(0, 0, 1, 1000), new Size(1000, 1)).Size);
        }

        [Fact]
        public void LabelsTakeAReadableForegroundAndAClampedFontSize()
        {
            // Greys 117 and 118 pin where white text switches to black.
            Assert.Equal(Color.White, LayoutSetting.ReadableForeground(Color.FromArgb(117, 117, 117)));
            Assert.Equal(Color.Black, LayoutSetting.ReadableForeground(Color.FromArgb(118, 118, 118)));
            // Font sizes: 0 gives 13, 9 is raised to 10, 43 lowered to 42, and 20 is kept.
            Assert.Equal(new[] { 13, 10, 42, 20 }, new[] { 0, 9, 43, 20 }.Select(size => new LayoutSetting { TagFontSize = size }.DisplayFontSize));
            Assert.Equal(Color.FromArgb(34, 45, 60), new LayoutSetting().TagBackground);
            // The chosen colour has alpha 10 yet comes back opaque, so TagBackground drops the
            // alpha; UseThemeColor then switches it to AutomaticColor, navy (0, 0, 128).
            var chosen = new LayoutSetting { TagColorArgb = Color.FromArgb(10, 250, 250, 250).ToArgb(), AutomaticColor = Color.Navy };
            Assert.Equal(Color.FromArgb(250, 250, 250), chosen.TagBackground);
            Assert.Equal(Color.Black, chosen.TagForeground);
            chosen.UseThemeColor = true;
            Assert.Equal(Color.FromArgb(0, 0, 128), chosen.TagBackground);
        }
    }
}
