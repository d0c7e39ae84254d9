/*
 * Runs the control window for a presentation that tiles phone screens. It keeps an ordered list of
 * Slot objects, each pairing a saved LayoutSetting with a live window or a stream address, and
 * shows them in a grid. A 1.5-second timer and user actions call RefreshSources, which matches
 * settings to the current windows by handle, process and key, adds newly found phone windows, and
 * starts background frame checks on stream addresses. Buttons open browser viewers, run the USB
 * and wireless Android tools on worker tasks, and manage theme colours. Each edit goes through
 * ApplyLayout, which saves the XML layout, pushes the slots to the StageForm if it is open, and
 * refreshes the button states.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PhoneStage {
    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Grid styles are disposed with the form.")]
    internal sealed class MainForm : Form {
    /// <summary>
    /// The three ways ConnectAndroid can reach a phone; only WirelessPair needs the six-digit code,
    /// and only Usb lists devices over a cable.
    /// </summary>
    private enum AndroidConnection { WirelessPair, WirelessReconnect, Usb }
    /// <summary>
    /// Default port used when an address found over USB has no matching entry in the history.
    /// </summary>
    private const int ScreenStreamPort = 8080;
        private static readonly string[] themeNames = { "深柔", "柔和", "浅柔" };
        /// <summary>
        /// Built-in colour cards as 24-bit RGB values, eight per card, indexed by
        /// preferences.Theme; a Theme equal to palettes.Length (3) selects the custom card instead.
        /// </summary>
        private static readonly int[][] palettes = {
            new[] { 0x4C72B0, 0xDD8452, 0x55A868, 0xC44E52, 0x8172B3, 0x937860, 0xDA8BC3, 0x64B5CD },
            new[] { 0x4878D0, 0xEE854A, 0x6ACC64, 0xD65F5F, 0x956CB4, 0x8C613C, 0xDC7EC0, 0x82C6E2 },
            new[] { 0xA1C9F4, 0xFFB482, 0x8DE5A1, 0xFF9F9B, 0xD0BBFF, 0xDEBB9B, 0xFAB0E4, 0xB9F2F0 }
        };
        private readonly Color background = Color.FromArgb(246, 248, 251), ink = Color.FromArgb(28, 41, 59), mutedInk = Color.FromArgb(80, 101, 129), primary = Color.FromArgb(16, 89, 123);
        /// <summary>
        /// Breaks ties at random when AssignPaletteColor finds several equally unused palette
        /// entries.
        /// </summary>
        private readonly Random colors = new Random();
        private readonly Font inputFont = new Font("Microsoft YaHei UI", 12F);
        private readonly DataGridView grid = new DataGridView();
        private readonly Label status = new Label();
        private readonly Button launch = new Button(), openUsb = new Button(), installStream = new Button(), identifyStream = new Button(), openStream = new Button();
        private readonly Button quickAddStream = new Button();
        private readonly Button addStream = new Button();
        private readonly ContextMenuStrip settingsMenu = new ContextMenuStrip();
        private readonly ComboBox streamUrl = new ComboBox { AccessibleName = "ScreenStream 观看地址，可输入 IP 末位或完整地址" };
        /// <summary>
        /// Most-recent-first history of viewing addresses, capped at 20, mirrored in the combo box
        /// and in the history file.
        /// </summary>
        private readonly List<Uri> streamAddresses = new List<Uri>();
        /// <summary>
        /// One frame-check record per stream address currently used by a slot; RefreshStreamChecks
        /// adds and drops entries so the dictionary follows the slot list.
        /// </summary>
        private readonly Dictionary<Uri, StreamCheck> streamChecks = new Dictionary<Uri, StreamCheck>();
        /// <summary>
        /// Window handles that FitViewingWindow is sizing now, so a second request for the same
        /// window is skipped until the first finishes.
        /// </summary>
        private readonly HashSet<IntPtr> sizingViewers = new HashSet<IntPtr>();
        private readonly Label streamStatus = new Label();
        private readonly Button moveUp = new Button(), moveDown = new Button(), remove = new Button(), tagColor = new Button();
        private readonly NumericUpDown tagSize = new NumericUpDown { Minimum = LayoutSetting.MinTagFontSize, Maximum = LayoutSetting.MaxTagFontSize, Value = LayoutSetting.DefaultTagFontSize, Width = 86 };
        private readonly Button pair = new Button(), reconnect = new Button();
        private readonly TextBox pairingCode = new TextBox { Width = 122, MaxLength = 6, UseSystemPasswordChar = true };
        private readonly TextBox pairingAddress = new TextBox { Width = 248 };
        private readonly Label androidStatus = new Label();
        /// <summary>
        /// scrcpy processes keyed by device serial, ignoring case, so reconnecting a phone whose
        /// window is still running opens no second window.
        /// </summary>
        private readonly Dictionary<string, Process> androidWindows = new Dictionary<string, Process>(StringComparer.OrdinalIgnoreCase);
        private StageForm stage;
        /// <summary>
        /// Handle of the single new browser window found after the last launch, or zero;
        /// AddStreamWindow uses it to pair that window with lastOpenedStreamAddress.
        /// </summary>
        private IntPtr lastStreamWindow;
        private Uri lastOpenedStreamAddress;
        private Control pairingFields;
        /// <summary>
        /// Refresh interval in milliseconds; the tick skips the refresh while a grid cell is being
        /// edited.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 1500 };
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Settings the user removed, keyed by window key, ignoring case; they are still saved,
        /// keep matching windows from being added again, and are restored by AddSource.
        /// </summary>
        private readonly Dictionary<string, LayoutSetting> removedSlots = new Dictionary<string, LayoutSetting>(StringComparer.OrdinalIgnoreCase);
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(List<LayoutSetting>));
        private readonly XmlSerializer settingsSerializer = new XmlSerializer(typeof(AppSettings));
        /// <summary>
        /// Every other stored file (preferences, address history, scrcpy path, browser profile) is
        /// placed in the directory of this path.
        /// </summary>
        private readonly string layoutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneStage", "layout-v3.xml");
        /// <summary>
        /// True while RenderRows rebuilds the grid, so OnCellChanged and UpdateButtons ignore the
        /// events the rebuild raises.
        /// </summary>
        private bool populating;
        private AppSettings preferences = new AppSettings { TagFontSize = LayoutSetting.DefaultTagFontSize };
        /// <summary>
        /// Result of the last SaveLayout; when false, UpdateButtons replaces the status line with a
        /// save-failure notice.
        /// </summary>
        private bool layoutSaved = true;

        public MainForm() {
            SuspendLayout();
            Text = "手机同屏 v1.0.4";
            Icon = Program.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(990, 650);
            MinimumSize = new Size(885, 585);
            BackColor = background;
            ForeColor = ink;
            Font = new Font("Microsoft YaHei UI", 10F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Rows 0 to 7 hold, in order, the action bar, pairing fields, Android status, address
            // input, stream buttons, stream status, grid and the bottom tag bar.
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18) };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int index = 0; index < 6; index++) page.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // Five setup fields plus status.
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // Grid.
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // Actions.
            Controls.Add(page);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
            StyleButton(launch, "打开演示窗口", true);
            launch.Click += delegate { OpenStage(); };
            bar.Controls.Add(launch);
            StyleButton(openUsb, "USB 投屏", false);
            openUsb.Click += async delegate { await ConnectAndroid(AndroidConnection.Usb); };
            bar.Controls.Add(openUsb);
            var pick = new Button(); StyleButton(pick, "添加其他窗口", false); pick.Click += delegate { PickWindows(); }; bar.Controls.Add(pick);
            // EndEdit commits a role name being typed before the rebuild, which would otherwise
            // discard it.
            var refresh = new Button(); StyleButton(refresh, "刷新", false); refresh.Click += delegate { grid.EndEdit(); RefreshSources(true); }; bar.Controls.Add(refresh);
            var settings = new Button(); StyleButton(settings, "设置", false);
            var debug = new ToolStripMenuItem("显示安卓调试投屏") { CheckOnClick = true };
            var themes = new ToolStripMenuItem("色卡主题");
            for (int index = 0; index < themeNames.Length; index++) { int theme = index; var item = new ToolStripMenuItem(themeNames[index]); item.Click += delegate { ChangeTheme(theme); }; themes.DropDownItems.Add(item); }
            var customTheme = new ToolStripMenuItem("自定义色卡"); customTheme.Click += delegate { ChangeTheme(palettes.Length); };
            themes.DropDownItems.Add(customTheme);
            var editTheme = new ToolStripMenuItem("编辑自定义色卡…"); editTheme.Click += delegate { EditCustomPalette(); };
            themes.DropDownItems.Add(editTheme);
            // Marks the checked theme each time the menu opens; indexes 0 to palettes.Length are
            // the built-in cards and then the custom card, and the edit item after them is left
            // unchanged.
            settingsMenu.Opening += delegate {
                for (int index = 0; index <= palettes.Length; index++)
                    ((ToolStripMenuItem)themes.DropDownItems[index]).Checked = index == preferences.Theme;
                // The custom card can only be chosen once one has been saved through the editor.
                customTheme.Enabled = preferences.CustomPalette != null;
            };
            settingsMenu.Items.Add(themes);
            settingsMenu.Items.Add(debug);
            settings.Click += delegate { settingsMenu.Show(settings, new Point(0, settings.Height)); };
            bar.Controls.Add(settings);
            page.Controls.Add(bar, 0, 0);

            // AddPairingControls must run before SetAndroidDebugVisibility below, because it sets
            // pairingFields.
            AddPairingControls(page);
            AddStreamControls(page);
            SetUpGrid();
            page.Controls.Add(grid, 0, 6);

            var picker = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            picker.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            picker.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            picker.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            picker.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            status.Dock = DockStyle.Fill; status.AutoSize = true; status.TextAlign = ContentAlignment.MiddleLeft; status.ForeColor = mutedInk;
            picker.Controls.Add(status, 0, 1); picker.SetColumnSpan(status, 2);

            var tagBar = new TableLayoutPanel {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 4, RowCount = 1
            };
            tagBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tagBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tagBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tagBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tagBar.Controls.Add(new Label {
                Text = "全局标签字号", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 0)
            }, 0, 0);
            tagSize.AccessibleName = "所有角色的标签字号";
            tagSize.Font = inputFont;
            tagSize.Anchor = AnchorStyles.Left;
            tagSize.Margin = new Padding(0, 0, 12, 0);
            tagBar.Controls.Add(tagSize, 1, 0);
            StyleButton(tagColor, "色块颜色", false);
            tagColor.Anchor = AnchorStyles.Left;
            tagColor.Margin = Padding.Empty;
            tagColor.UseVisualStyleBackColor = false;
            tagColor.Click += delegate { PickTagColor(); };
            tagBar.Controls.Add(tagColor, 2, 0);
            picker.Controls.Add(tagBar, 0, 0);

            var reorder = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
            StyleButton(moveUp, "上移", false); moveUp.Click += delegate { MoveSelected(-1); }; reorder.Controls.Add(moveUp);
            StyleButton(moveDown, "下移", false); moveDown.Click += delegate { MoveSelected(1); }; reorder.Controls.Add(moveDown);
            StyleButton(remove, "移除所选", false); remove.Click += delegate { RemoveSelected(); }; reorder.Controls.Add(remove);
            picker.Controls.Add(reorder, 1, 0);
            page.Controls.Add(picker, 0, 7);

            // Layout loads before preferences because LoadPreferences, when no preferences file
            // exists, takes the tag font size from the loaded slots; ApplyPalette then needs the
            // loaded theme.
            LoadLayout();
            LoadPreferences();
            ApplyPalette();
            // The stored value is set before CheckedChanged is attached, so loading does not
            // trigger a save.
            debug.Checked = preferences.ShowAndroidDebug;
            SetAndroidDebugVisibility();
            debug.CheckedChanged += delegate { preferences.ShowAndroidDebug = debug.Checked; SetAndroidDebugVisibility(); SavePreferences(); };
            // Likewise set before ValueChanged is attached; a change then saves the size and
            // passes it to an open stage.
            tagSize.Value = preferences.TagFontSize;
            tagSize.ValueChanged += delegate {
                preferences.TagFontSize = (int)tagSize.Value;
                SavePreferences();
                if (stage != null) stage.UpdateSources(slots, preferences.TagFontSize);
            };
            ResumeLayout();
            LoadStreamAddresses();
            // The first forced refresh fills the grid; later timer refreshes redraw only when a
            // window changes.
            RefreshSources(true);
            timer.Tick += delegate { if (!grid.IsCurrentCellInEditMode) RefreshSources(false); };
            timer.Start();
        }

        /// <summary>
        /// Shows or hides the ADB-based controls (USB mirroring, pairing fields, Android status and
        /// address detection) together from one preference.
        /// </summary>
        private void SetAndroidDebugVisibility() {
            bool visible = preferences.ShowAndroidDebug;
            openUsb.Visible = pairingFields.Visible = androidStatus.Visible = visible;
            identifyStream.Visible = visible;
        }

        /// <summary>
        /// Custom card when Theme is palettes.Length, otherwise the built-in card at that index;
        /// LoadPreferences ensures the custom array exists whenever it is selected.
        /// </summary>
        private int[] ActivePalette { get { return preferences.Theme == palettes.Length ? preferences.CustomPalette : palettes[preferences.Theme]; } }
        /// <summary>
        /// Masks to 24 bits and forces full opacity: 0x4C72B0 becomes ARGB FF4C72B0.
        /// </summary>
        private static Color PaletteColor(int rgb) { return Color.FromArgb(unchecked((int)0xFF000000) | (rgb & 0xFFFFFF)); }
        private void ApplyPalette() { foreach (Slot item in slots) AssignPaletteColor(item.Setting); }

        /// <summary>
        /// Keeps a setting's palette position when it is inside the active card; otherwise picks
        /// one of the least used positions among theme-following slots, then sets the automatic
        /// colour from that entry. Example with eight colours and such slots at positions 1, 1 and
        /// 2: counts are 2,1,0,0,0,0,0,0, the minimum is 0, so a random position from 3 to 8 is
        /// chosen.
        /// </summary>
        private void AssignPaletteColor(LayoutSetting setting) {
            int[] palette = ActivePalette;
            if (setting.PaletteSlot < 1 || setting.PaletteSlot > palette.Length) {
                int[] counts = new int[palette.Length];
                foreach (Slot item in slots) {
                    int index = item.Setting.PaletteSlot - 1;
                    // Positions outside the card, including the unassigned value 0, are not
                    // counted.
                    if (item.Setting.FollowsTheme && index >= 0 && index < counts.Length) counts[index]++;
                }
                int minimum = counts.Min();
                int[] candidates = Enumerable.Range(0, counts.Length).Where(index => counts[index] == minimum).ToArray();
                // PaletteSlot is one-based, so zero can mean unassigned.
                setting.PaletteSlot = candidates[colors.Next(candidates.Length)] + 1;
            }
            setting.AutomaticColor = PaletteColor(palette[setting.PaletteSlot - 1]);
        }

        /// <summary>
        /// Switching card returns every slot to theme colours; when the card size changes,
        /// assignments are cleared so they are redistributed instead of pointing past the end.
        /// </summary>
        private void ChangeTheme(int theme) {
            // Read before Theme changes, since ActivePalette depends on it.
            int previousSize = ActivePalette.Length;
            preferences.Theme = theme;
            foreach (Slot item in slots) item.Setting.UseThemeColor = true;
            if (previousSize != ActivePalette.Length) ClearPaletteAssignments();
            ApplyPalette();
            SavePreferences();
            RenderRows(SelectedSlot());
            ApplyLayout();
            streamStatus.Text = "已应用「" + (theme == palettes.Length ? "自定义色卡" : themeNames[theme]) + "」。可点击色块颜色单独调整。";
        }

        /// <summary>
        /// Setting 0 makes AssignPaletteColor treat the position as unassigned on its next call.
        /// </summary>
        private void ClearPaletteAssignments() {
            foreach (Slot item in slots) if (item.Setting.FollowsTheme) item.Setting.PaletteSlot = 0;
        }

        /// <summary>
        /// Edits a copy of the custom card in a modal dialog with eight swatches, of which only the
        /// first chosen count (4 to 8) are shown and saved; nothing changes unless the dialog
        /// returns OK.
        /// </summary>
        private void EditCustomPalette() {
            // Starts from the first built-in card so every swatch has a colour; the saved custom
            // colours, at most eight, then overwrite the leading entries.
            int[] swatches = (int[])palettes[0].Clone();
            if (preferences.CustomPalette != null) Array.Copy(preferences.CustomPalette, swatches, preferences.CustomPalette.Length);
            using (Form dialog = new Form {
                Text = "编辑自定义色卡", Font = Font, StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(14)
            }) {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1 };
                FlowLayoutPanel countRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
                countRow.Controls.Add(new Label { Text = "颜色数量（4–8）", AutoSize = true, Margin = new Padding(3, 7, 8, 3) });
                NumericUpDown size = new NumericUpDown { Minimum = 4, Maximum = 8, Width = 90, AccessibleName = "颜色数量", Value = preferences.CustomPalette == null ? 8 : preferences.CustomPalette.Length };
                countRow.Controls.Add(size);
                layout.Controls.Add(countRow, 0, 0);

                TableLayoutPanel swatchTable = new TableLayoutPanel { ColumnCount = 4, RowCount = 2, AutoSize = true, Dock = DockStyle.Fill };
                Button[] buttons = new Button[swatches.Length];
                for (int index = 0; index < swatches.Length; index++) {
                    int position = index;
                    Button sample = new Button { AutoSize = true, Padding = new Padding(12, 8, 12, 8), UseVisualStyleBackColor = false, FlatStyle = FlatStyle.Flat, AccessibleName = "颜色 " + (index + 1) };
                    Action paint = delegate {
                        sample.Text = "#" + swatches[position].ToString("X6");
                        sample.BackColor = PaletteColor(swatches[position]);
                        sample.ForeColor = LayoutSetting.ReadableForeground(sample.BackColor);
                    };
                    paint();
                    // Hidden swatches keep their colours, so raising the count again shows them
                    // unchanged.
                    sample.Visible = index < size.Value;
                    sample.Click += delegate {
                        using (ColorDialog picker = new ColorDialog { FullOpen = true, Color = PaletteColor(swatches[position]) }) {
                            if (picker.ShowDialog(dialog) != DialogResult.OK) return;
                            // Alpha is stripped so the array holds plain 24-bit RGB like the
                            // built-in cards.
                            swatches[position] = picker.Color.ToArgb() & 0xFFFFFF; paint();
                        }
                    };
                    buttons[index] = sample;
                    swatchTable.Controls.Add(sample, index % 4, index / 4);
                }
                size.ValueChanged += delegate { for (int index = 0; index < buttons.Length; index++) buttons[index].Visible = index < size.Value; };
                layout.Controls.Add(swatchTable, 0, 1);

                FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { DialogResult = DialogResult.Cancel }, okay = new Button { DialogResult = DialogResult.OK };
                StyleButton(cancel, "取消", false); StyleButton(okay, "保存并应用", true);
                actions.Controls.Add(cancel); actions.Controls.Add(okay);
                layout.Controls.Add(actions, 0, 2);
                dialog.Controls.Add(layout); dialog.AcceptButton = okay; dialog.CancelButton = cancel;

                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // When the custom card is already active, ChangeTheme would compare the new length
                // with itself and miss the change, so assignments are cleared here first.
                if (preferences.Theme == palettes.Length && preferences.CustomPalette.Length != size.Value) ClearPaletteAssignments();
                preferences.CustomPalette = swatches.Take((int)size.Value).ToArray();
                ChangeTheme(palettes.Length);
            }
        }

        private void AddPairingControls(TableLayoutPanel page) {
            var fields = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = Padding.Empty
            };
            pairingCode.AccessibleName = "安卓 6 位配对码";
            // Enter starts pairing only while the button is enabled, so it cannot start a second
            // run; SuppressKeyPress keeps the key out of the text box.
            pairingCode.KeyDown += delegate (object sender, KeyEventArgs e) {
                if (e.KeyCode != Keys.Return || !pair.Enabled) return;
                e.SuppressKeyPress = true;
                pair.PerformClick();
            };
            pairingAddress.AccessibleName = "安卓 IP 和端口，可留空";
            fields.Controls.Add(CreatePairingField("安卓配对码", pairingCode));
            fields.Controls.Add(CreatePairingField("IP:端口（选填）", pairingAddress));

            StyleButton(pair, "配对并投屏", true);
            pair.Click += async delegate { await ConnectAndroid(AndroidConnection.WirelessPair); };
            fields.Controls.Add(pair);
            StyleButton(reconnect, "已配对，直接连", false);
            reconnect.Click += async delegate { await ConnectAndroid(AndroidConnection.WirelessReconnect); };
            fields.Controls.Add(reconnect);
            var guide = new Button(); StyleButton(guide, "第一次怎么开", false); guide.Click += delegate { ShowAndroidHelp(); }; fields.Controls.Add(guide);

            androidStatus.Text = "在安卓上打开「无线调试 → 使用配对码配对设备」，保持弹窗打开。";
            androidStatus.AutoSize = true;
            androidStatus.MaximumSize = new Size(680, 0);
            androidStatus.ForeColor = mutedInk;
            androidStatus.Margin = new Padding(0, 0, 0, 12);
            page.Controls.Add(fields, 0, 1);
            page.Controls.Add(androidStatus, 0, 2);
            pairingFields = fields;
        }

        private Control CreatePairingField(string label, TextBox field) {
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 0, 16, 8) };
            row.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 10, 8, 0) });
            field.Font = inputFont;
            field.Margin = new Padding(0, 4, 0, 0);
            row.Controls.Add(field);
            return row;
        }

        private void ShowAndroidHelp() {
            MessageBox.Show(this,
                "USB 有线投屏\r\n" +
                "用数据线连接，打开手机的「USB 调试」并按手机提示确认。然后点电脑上的「USB 投屏」。vivo 通常在「设置 → 系统管理 → 开发者选项」开启 USB 调试。\r\n\r\n" +
                "无线投屏 · 安卓 11 或更新版本\r\n\r\n" +
                "1. 在「设置 → 关于手机」连续点击版本号 7 次。三星通常在「软件信息」里点编译编号，小米通常点 OS 或 MIUI 版本。\r\n" +
                "2. 在设置里搜索「开发者选项」，点「无线调试」并开启。手机和电脑连接同一局域网。\r\n" +
                "3. 点「使用配对码配对设备」，保持弹窗打开，把 6 位码填到电脑。自动发现失败时再填同一弹窗的 IP 和端口。\r\n\r\n" +
                "配对过的手机点「已配对，直接连」。需要手填地址时，用「无线调试」主页的 IP 和端口。\r\n" +
                "支持快捷图块的手机，可在「开发者选项 → 快捷设置开发者图块」添加无线调试开关。",
                "开启安卓无线调试", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void AddStreamControls(TableLayoutPanel page) {
            var stageInput = new TableLayoutPanel {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 0, 0, 7)
            };
            stageInput.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stageInput.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            stageInput.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stageInput.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stageInput.Controls.Add(new Label { Text = "观看地址", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 0) }, 0, 0);
            streamUrl.Font = inputFont;
            streamUrl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            streamUrl.Margin = new Padding(0, 0, 10, 0);
            // Enter in the address box runs the quick-add action when it is available.
            streamUrl.KeyDown += delegate (object sender, KeyEventArgs e) {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                if (quickAddStream.Enabled) quickAddStream.PerformClick();
            };
            stageInput.Controls.Add(streamUrl, 1, 0);
            StyleButton(quickAddStream, "快速新增", true);
            quickAddStream.Margin = Padding.Empty;
            quickAddStream.Click += async delegate { await OpenStreamBrowser(true); };
            stageInput.Controls.Add(quickAddStream, 2, 0);
            page.Controls.Add(stageInput, 0, 3);

            var streamActions = new FlowLayoutPanel {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Margin = Padding.Empty
            };
            StyleButton(installStream, "USB 快速安装 ScreenStream", false);
            installStream.AccessibleName = "通过 USB 安装开源手机投屏软件 ScreenStream";
            installStream.Click += async delegate { await InstallStreamOnPhone(); };
            streamActions.Controls.Add(installStream);
            var openApk = new Button();
            StyleButton(openApk, "打开 APK 位置", false);
            openApk.Click += delegate {
                if (!File.Exists(ScreenStreamApkPath)) {
                    streamStatus.Text = "安装目录中缺少 ScreenStream APK，请重新运行电脑安装包。";
                    return;
                }
                // The using disposes the Process handle at once; explorer keeps running with the
                // file selected.
                using (Process.Start("explorer.exe", "/select,\"" + ScreenStreamApkPath + "\"")) { }
                streamStatus.Text = "将 APK 发到安卓手机安装，打开 ScreenStream 并开始局域网共享。";
            };
            streamActions.Controls.Add(openApk);
            StyleButton(identifyStream, "识别地址", false);
            identifyStream.Click += async delegate { await IdentifyStreamAddress(); };
            streamActions.Controls.Add(identifyStream);
            StyleButton(openStream, "打开浏览器", false);
            openStream.Click += async delegate { await OpenStreamBrowser(false); };
            streamActions.Controls.Add(openStream);
            StyleButton(addStream, "添加观看窗口", false);
            addStream.Click += delegate { AddStreamWindow(); };
            streamActions.Controls.Add(addStream);
            streamStatus.AutoSize = true;
            streamStatus.MaximumSize = new Size(680, 0);
            streamStatus.ForeColor = mutedInk;
            streamStatus.Margin = new Padding(0, 0, 0, 8);
            streamStatus.Text = "手机和电脑连同一 Wi-Fi。手机开始局域网共享后，填观看地址并按回车。";
            page.Controls.Add(streamActions, 0, 4);
            page.Controls.Add(streamStatus, 0, 5);
        }

        private static string ScreenStreamApkPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "安装包", "ScreenStream-4.5.2.apk"); } }

        /// <summary>
        /// Returns a connector for USB work: one using a found adb first, otherwise one built from
        /// the scrcpy location (which may ask the user), or null when neither is found.
        /// </summary>
        private AndroidPairing OpenUsbConnector() {
            string adb = AndroidPairing.FindAdb(null);
            if (adb != null) return new AndroidPairing(null, adb);

            string scrcpy = SelectScrcpy();
            if (scrcpy != null) return new AndroidPairing(scrcpy);
            return null;
        }

        /// <summary>
        /// Installs the bundled APK on a USB phone: find the tool, list devices off the UI thread,
        /// choose a phone, install, then try to fill in its Wi-Fi address. Both USB buttons stay
        /// disabled while it runs, and every expected failure becomes a status message.
        /// </summary>
        private async Task InstallStreamOnPhone() {
            string apkPath = ScreenStreamApkPath;
            if (!File.Exists(apkPath)) {
                streamStatus.Text = "请将 ScreenStream-4.5.2.apk 放到工具旁的「安装包」文件夹。";
                return;
            }
            installStream.Enabled = identifyStream.Enabled = false;
            streamStatus.Text = "正在识别 USB 手机…";
            try {
                AndroidPairing connector = OpenUsbConnector();
                if (connector == null) { streamStatus.Text = "未找到 ADB。可以重新安装电脑程序，或打开 APK 位置手动安装。"; return; }
                UsbAndroidDevice[] phones = await Task.Run(connector.FindUsbDevices);
                // The form may have closed during the await; touching its controls after that is
                // avoided.
                if (IsDisposed || Disposing) return;
                if (phones.Length == 0) throw new InvalidOperationException("请用数据线连接安卓手机，开启 USB 调试后再点此按钮。");
                // A single phone is used directly; with several the user picks one, and cancelling
                // gives null.
                UsbAndroidDevice phone = phones.Length == 1 ? phones[0] : PickItems("选择要安装 ScreenStream 的手机", "安装", phones, SelectionMode.One).FirstOrDefault();
                if (phone == null) { streamStatus.Text = "点「USB 快速安装 ScreenStream」可重新选择手机。"; return; }
                // Only the state "device" means the phone has authorised debugging and is ready.
                if (phone.State != "device") throw new InvalidOperationException("请在手机上确认 USB 调试，连接就绪后再试。");

                streamStatus.Text = "正在安装，请留意手机上的确认提示…";
                await Task.Run(delegate { connector.InstallScreenStream(phone.Serial, apkPath); });
                if (IsDisposed || Disposing) return;
                streamStatus.Text = "安装已验证。请在手机上开始局域网共享。";
                // The install already succeeded, so a failure to read the Wi-Fi address is ignored
                // and the install message stays.
                try {
                    IPAddress ip = await Task.Run(delegate { return connector.ReadWifiAddress(phone.Serial); });
                    if (!IsDisposed && !Disposing) SetDetectedAddress(ip);
                }
                catch (InvalidOperationException) { } catch (IOException) { } catch (TimeoutException) { }
            }
            catch (InvalidOperationException ex) { if (!IsDisposed) streamStatus.Text = ex.Message; }
            catch (TimeoutException ex) { if (!IsDisposed) streamStatus.Text = ex.Message; }
            catch (System.ComponentModel.Win32Exception) { if (!IsDisposed) streamStatus.Text = "无法启动 ADB，请重新安装电脑程序或改用「打开 APK 位置」。"; }
            catch (IOException) { if (!IsDisposed) streamStatus.Text = "无法读取安装包或 USB 连接中断，请检查后重试。"; }
            catch (UnauthorizedAccessException) { if (!IsDisposed) streamStatus.Text = "当前用户无法读取 ScreenStream 安装包。"; }
            finally { if (!IsDisposed) installStream.Enabled = identifyStream.Enabled = true; }
        }

        /// <summary>
        /// Reads the Wi-Fi address of a USB phone and puts it in the address box, returning true
        /// only when that happened. The enabled check stops a second run while one is in progress.
        /// </summary>
        private async Task<bool> IdentifyStreamAddress() {
            if (!identifyStream.Enabled) return false;
            installStream.Enabled = identifyStream.Enabled = openStream.Enabled = false;
            streamStatus.Text = "正在识别 USB 手机的 Wi-Fi 地址…";
            try {
                AndroidPairing connector = OpenUsbConnector();
                if (connector == null) { streamStatus.Text = "未找到 ADB。请填写手机 ScreenStream 显示的观看地址。"; return false; }
                UsbAndroidDevice[] phones = await Task.Run(connector.FindUsbDevices);
                if (IsDisposed || Disposing) return false;
                if (phones.Length == 0) throw new InvalidOperationException("接上 USB 手机可识别地址。已用过的地址可以直接从列表选择。");
                UsbAndroidDevice phone = phones.Length == 1 ? phones[0] : PickItems("选择要识别的手机", "识别地址", phones, SelectionMode.One).FirstOrDefault();
                if (phone == null) { streamStatus.Text = "请选择一台要观看的手机。"; return false; }
                IPAddress ip = await Task.Run(() => connector.ReadWifiAddress(phone.Serial));
                if (IsDisposed || Disposing) return false;
                SetDetectedAddress(ip);
                return true;
            }
            catch (InvalidOperationException ex) { if (!IsDisposed) streamStatus.Text = ex.Message; }
            catch (TimeoutException ex) { if (!IsDisposed) streamStatus.Text = ex.Message; }
            catch (System.ComponentModel.Win32Exception) { if (!IsDisposed) streamStatus.Text = "无法启动 ADB，请填写手机 ScreenStream 显示的观看地址。"; }
            catch (IOException) { if (!IsDisposed) streamStatus.Text = "USB 连接中断，请重新连接后再试。"; }
            finally { if (!IsDisposed) installStream.Enabled = identifyStream.Enabled = openStream.Enabled = true; }
            return false;
        }

        /// <summary>
        /// Prefers a history entry with the same host so its remembered scheme and port are kept;
        /// otherwise builds http on ScreenStreamPort.
        /// </summary>
        private void SetDetectedAddress(IPAddress ip) {
            Uri match = streamAddresses.FirstOrDefault(item => item.Host == ip.ToString());
            Uri address = match ?? new UriBuilder("http", ip.ToString(), ScreenStreamPort).Uri;
            RememberStreamAddress(address);
            streamStatus.Text = "已填入观看地址。请先在手机上开始共享，端口改过时可以直接编辑地址。";
        }

        internal static bool TryStreamAddress(string text, out Uri address) {
            address = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            return Uri.TryCreate(text.Contains("://") ? text : "http://" + text, UriKind.Absolute, out address)
                && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(address.Host)
                && string.IsNullOrEmpty(address.UserInfo);
        }

        private string StreamHistoryPath() {
            return Path.Combine(Path.GetDirectoryName(layoutPath), "stream-addresses.txt");
        }

        /// <summary>
        /// Loads at most 20 history lines, dropping invalid and duplicate ones; a missing or
        /// unreadable file leaves the history empty.
        /// </summary>
        private void LoadStreamAddresses() {
            try {
                if (!File.Exists(StreamHistoryPath())) return;
                foreach (string line in File.ReadLines(StreamHistoryPath()).Take(20)) {
                    Uri address;
                    if (TryStreamAddress(line.Trim(), out address) && !streamAddresses.Contains(address)) streamAddresses.Add(address);
                }
                streamUrl.Items.AddRange(streamAddresses.Select(address => address.AbsoluteUri).ToArray());
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Moves the address to the front of the history, drops the oldest past 20, refreshes the
        /// combo box and rewrites the file; write errors are ignored so the address is still used
        /// for this session.
        /// </summary>
        private void RememberStreamAddress(Uri address) {
            // Uri equality lets Remove find an equal address even as a different object.
            streamAddresses.Remove(address);
            streamAddresses.Insert(0, address);
            if (streamAddresses.Count > 20) streamAddresses.RemoveAt(streamAddresses.Count - 1);
            string[] lines = streamAddresses.Select(item => item.AbsoluteUri).ToArray();
            streamUrl.Items.Clear();
            streamUrl.Items.AddRange(lines);
            streamUrl.Text = address.AbsoluteUri;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(layoutPath));
                File.WriteAllLines(StreamHistoryPath(), lines);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Browser windows are recognised only by these process names, compared ignoring case.
        /// </summary>
        private static bool IsViewingBrowser(WindowSource window) {
            return new[] { "msedge", "chrome", "firefox", "brave", "opera" }.Contains(window.ProcessName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves either a full address or just the last part of an IPv4 host. Given up to three
        /// digits 0 to 255, it takes the newest IPv4 entry in history, keeps its host up to the
        /// last dot, its scheme and its port, and puts the digits last: a history host ending in
        /// .20 on port 8080 with input 37 gives the same host ending in .37 on port 8080.
        /// </summary>
        internal static bool TryResolveStreamAddress(string text, IEnumerable<Uri> history, out Uri address, out string error) {
            text = text.Trim();
            error = null;
            if (text.Length > 0 && text.All(ch => ch >= '0' && ch <= '9')) {
                address = null;
                int end;
                if (text.Length > 3 || !int.TryParse(text, out end) || end > 255) { error = "IP 末位请输入 0 到 255。"; return false; }
                Uri anchor = history.FirstOrDefault(item => item.HostNameType == UriHostNameType.IPv4);
                if (anchor == null) { error = "先填一次完整 IPv4 观看地址，之后就可以只填末位。"; return false; }
                string host = anchor.Host.Substring(0, anchor.Host.LastIndexOf('.') + 1) + end.ToString(CultureInfo.InvariantCulture);
                address = new UriBuilder(anchor.Scheme, host, anchor.Port).Uri;
                return true;
            }
            if (TryStreamAddress(text, out address)) return true;
            error = "请填写 IP 末位，或手机 ScreenStream 显示的完整观看地址。";
            return false;
        }

        /// <summary>
        /// Resolves the typed address and opens it in an app-mode browser window with its own
        /// profile, then looks for the new window and either adds it to the slots (quick add) or
        /// fits it and binds it to an existing slot. When no browser or window can be used, quick
        /// add falls back to a slot that plays the address directly.
        /// </summary>
        private async Task OpenStreamBrowser(bool addAfterOpen) {
            // The disabled button marks a run in progress, so repeated clicks or Enter presses are
            // ignored.
            if (!openStream.Enabled) return;

            if (streamUrl.Text.Trim().Length == 0) {
                streamStatus.Text = "请先在手机上开始局域网共享，再填 ScreenStream 显示的观看地址。";
                streamUrl.Focus();
                return;
            }
            Uri address;
            string resolveError;
            if (!TryResolveStreamAddress(streamUrl.Text, streamAddresses, out address, out resolveError)) {
                streamStatus.Text = resolveError;
                streamUrl.Focus();
                return;
            }

            openStream.Enabled = addStream.Enabled = quickAddStream.Enabled = false;
            lastStreamWindow = IntPtr.Zero;
            lastOpenedStreamAddress = address;
            // Handles that exist before launch; a window not in this set afterwards is taken as
            // the one just opened.
            HashSet<IntPtr> previous = new HashSet<IntPtr>(WindowSources.Find().Select(item => item.Handle));
            try {
                Slot viewingSlot = FindViewingSlot(address);
                // For quick add, a slot already bound to a window that is still open is reused
                // instead of opening another browser.
                if (addAfterOpen && viewingSlot != null && viewingSlot.Window != null && previous.Contains(viewingSlot.Window.Handle)) {
                    RememberStreamAddress(address);
                    AddViewingWindow(viewingSlot.Window, address);
                    return;
                }

                // The browser is the first executable found in a fixed list of install paths,
                // checked in order.
                string program86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string browser = Path.Combine(program86, "Microsoft", "Edge", "Application", "msedge.exe");
                if (!File.Exists(browser)) browser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe");
                if (!File.Exists(browser)) browser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe");
                if (!File.Exists(browser)) browser = Path.Combine(program86, "Google", "Chrome", "Application", "chrome.exe");
                if (!File.Exists(browser)) browser = Path.Combine(localApp, "Google", "Chrome", "Application", "chrome.exe");
                if (!File.Exists(browser)) {
                    if (addAfterOpen) AddStreamAddress(address);
                    else streamStatus.Text = "单独打开观看页需要 Edge 或 Chrome。也可以点「快速新增」直接在演示中播放。";
                    return;
                }
                // A separate profile directory inside the data folder holds the viewer's browser
                // state.
                string profile = Path.Combine(Path.GetDirectoryName(layoutPath), "LiveViewer");
                Directory.CreateDirectory(profile);
                string browserName = Path.GetFileNameWithoutExtension(browser);
                Size size = WindowSources.ViewerLaunchSize(Handle);
                // Sets the window size, turns off hidden-window and background throttling so the
                // page keeps updating, and opens the address as an app window; quotes in the
                // address are escaped so it cannot end the quoted argument.
                string args = "--user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --disable-features=CalculateNativeWinOcclusion,ApplyNativeOcclusionToCompositor,IntensiveWakeUpThrottling --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling --window-size=" + size.Width + "," + size.Height + " --app=\"" + address.AbsoluteUri.Replace("\"", "%22") + "\"";
                using (Process.Start(new ProcessStartInfo(browser, args) { UseShellExecute = false })) { }
                RememberStreamAddress(address);
                WindowSource created = null;
                // Polls every 200 ms for about 4.8 seconds for new windows of the same browser
                // process; exactly one is taken as the result, while more than one is ambiguous
                // and stops the search with none.
                for (int attempt = 0; attempt < 24; attempt++) {
                    await Task.Delay(200);
                    if (IsDisposed || Disposing) return;
                    WindowSource[] matches = WindowSources.Find()
                        .Where(item => item.ProcessName.Equals(browserName, StringComparison.OrdinalIgnoreCase) && !previous.Contains(item.Handle))
                        .ToArray();
                    if (matches.Length == 1) { created = matches[0]; lastStreamWindow = created.Handle; break; }
                    if (matches.Length > 1) break;
                }
                if (addAfterOpen && created != null) AddViewingWindow(created, address);
                else if (created != null) {
                    FitViewingWindow(created, address);
                    if (viewingSlot != null && slots.Contains(viewingSlot)) {
                        BindViewingWindow(viewingSlot, created, address);
                        RenderRows(SelectedSlot());
                        ApplyLayout();
                        streamStatus.Text = "观看窗口已关联到「" + viewingSlot.Setting.Role + "」。";
                    } else streamStatus.Text = "观看窗口已打开，点「添加观看窗口」加入演示。";
                }
                else if (addAfterOpen) AddStreamAddress(address);
                else streamStatus.Text = "已打开地址。点「添加观看窗口」选择对应的浏览器窗口。";
            }
            catch (System.ComponentModel.Win32Exception) {
                // A failed launch still lets quick add play the address directly.
                if (addAfterOpen) AddStreamAddress(address);
                else streamStatus.Text = "浏览器启动失败，请检查 Edge 或 Chrome 是否可用。";
            }
            catch (IOException) {
                streamStatus.Text = "无法建立专用观看窗口的本地配置，请检查存储权限。";
            }
            catch (UnauthorizedAccessException) {
                streamStatus.Text = "无法建立专用观看窗口的本地配置，请检查存储权限。";
            }
            finally {
                if (!IsDisposed) {
                    openStream.Enabled = addStream.Enabled = quickAddStream.Enabled = true;
                    // After quick add the input is focused and selected so the next address can be
                    // typed at once.
                    if (addAfterOpen) {
                        Activate();
                        streamUrl.Focus();
                        streamUrl.SelectAll();
                    }
                }
            }
        }

        /// <summary>
        /// Adds, or re-includes, a slot that plays the address without a window; its key is
        /// prefixed with "screenstream:" and its role and title start as the address authority.
        /// </summary>
        private void AddStreamAddress(Uri address) {
            Slot existing = FindViewingSlot(address);
            if (existing == null) {
                var setting = new LayoutSetting {
                    Key = "screenstream:" + address.AbsoluteUri,
                    StreamAddress = address.AbsoluteUri,
                    Title = address.Authority,
                    Role = address.Authority
                };
                AssignPaletteColor(setting);
                existing = new Slot { Setting = setting };
                slots.Add(existing);
            }
            existing.Setting.Included = true;
            RememberStreamAddress(address);
            RenderRows(existing);
            ApplyLayout();
            streamStatus.Text = "观看地址已加入，点「打开演示窗口」即可直连。";
        }

        /// <summary>
        /// Without a known last-opened window, the user picks a browser window and no address is
        /// attached.
        /// </summary>
        private void AddStreamWindow() {
            WindowSource[] browsers = WindowSources.Find().Where(IsViewingBrowser).ToArray();
            if (browsers.Length == 0) { streamStatus.Text = "请先打开 ScreenStream 观看页。"; return; }
            WindowSource chosen = browsers.FirstOrDefault(item => item.Handle == lastStreamWindow)
                ?? PickItems("选择 ScreenStream 观看窗口", "添加窗口", browsers, SelectionMode.One).FirstOrDefault();
            if (chosen == null) { streamStatus.Text = "请先打开观看页，再选择浏览器窗口。"; return; }
            AddViewingWindow(chosen, chosen.Handle == lastStreamWindow ? lastOpenedStreamAddress : null);
        }

        /// <summary>
        /// Finds the slot for a viewing window by stream address first, then by the same window
        /// handle, then by an unbound slot with the same key; with none, a new slot is appended and
        /// its default role, the window title, becomes the address authority or a fixed name.
        /// </summary>
        private void AddViewingWindow(WindowSource window, Uri address) {
            Slot slot = FindViewingSlot(address)
                ?? slots.FirstOrDefault(item => item.Window != null && item.Window.Handle == window.Handle)
                ?? slots.FirstOrDefault(item => item.Window == null && item.Setting.Key == window.Key);
            if (slot == null) {
                AddSource(window);
                slot = slots.Last();
                if (slot.Setting.Role == window.Title) slot.Setting.Role = address == null ? "ScreenStream" : address.Authority;
            } else slot.Setting.Included = true;
            BindViewingWindow(slot, window, address);
            Uri trustedAddress;
            // The slot's stored address is used, so a window added without an address still fits
            // when the slot already had one.
            if (slot.TryGetStreamAddress(out trustedAddress)) FitViewingWindow(window, trustedAddress);
            RenderRows(slot);
            ApplyLayout();
            streamStatus.Text = address == null ? "观看窗口已加入演示，可修改角色标签和顺序。" : "观看窗口已加入演示。ScreenStream 局域网直播可在浏览器最小化后继续展示。";
        }

        /// <summary>
        /// Returns null for a null address so callers can chain other lookups after it.
        /// </summary>
        private Slot FindViewingSlot(Uri address) {
            if (address == null) return null;
            return slots.FirstOrDefault(item => {
                Uri known;
                return item.TryGetStreamAddress(out known) && known == address;
            });
        }

        private void BindViewingWindow(Slot slot, WindowSource window, Uri address) {
            // Clear a stale match first so retained layout cannot hold two windows.
            foreach (Slot item in slots.Where(item => item != slot && item.Window != null && item.Window.Handle == window.Handle)) item.Window = null;
            // Key and title are copied so RefreshSources can find the window again by key after
            // its handle changes.
            slot.Window = window;
            slot.Setting.Key = window.Key;
            slot.Setting.Title = window.Title;
            if (address != null) slot.Setting.StreamAddress = address.AbsoluteUri;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2007:DoNotDirectlyAwaitATask", Justification = "Window reads use main-thread UI objects.")]
        private async void FitViewingWindow(WindowSource window, Uri address) {
            if (window.Minimized || !sizingViewers.Add(window.Handle)) return;
            try {
                Size size = await ScreenStreamFeed.ReadFrameSizeAsync(address);
                if (!IsDisposed && !Disposing && !size.IsEmpty) WindowSources.FitViewingWindow(window, size);
            }
            finally { sizingViewers.Remove(window.Handle); }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2007:DoNotDirectlyAwaitATask", Justification = "These are UI operations on the main thread.")]
        private async Task ConnectAndroid(AndroidConnection connection) {
            bool usePairingCode = connection == AndroidConnection.WirelessPair;
            string pin = pairingCode.Text.Trim(), address = pairingAddress.Text.Trim();
            // The pairing code must be exactly six ASCII digits; reconnect and USB do not use it.
            if (usePairingCode && (pin.Length != 6 || pin.Any(ch => ch < '0' || ch > '9'))) {
                androidStatus.Text = "请输入手机弹窗里的 6 位配对码。";
                pairingCode.Focus();
                return;
            }

            string scrcpyPath = SelectScrcpy();
            // Null means no scrcpy was found and the user cancelled the file dialog, so nothing is
            // changed.
            if (scrcpyPath == null) return;

            openUsb.Enabled = pair.Enabled = reconnect.Enabled = pairingCode.Enabled = pairingAddress.Enabled = false;
            androidStatus.Text = connection == AndroidConnection.Usb
                ? "正在查找 USB 手机…"
                : (usePairingCode ? "正在寻找并配对手机…" : "正在连接已配对的手机…");
            try {
                var connector = new AndroidPairing(scrcpyPath);
                string device;
                if (connection == AndroidConnection.Usb) {
                    UsbAndroidDevice[] phones = await Task.Run(connector.FindUsbDevices).ConfigureAwait(true);
                    if (IsDisposed || Disposing) return;
                    if (phones.Length == 0) throw new InvalidOperationException("电脑还没识别到 USB 安卓。请解锁手机，开启 USB 调试，并确认使用的是数据线。");
                    UsbAndroidDevice phone = phones.Length == 1 ? phones[0] : PickItems("选择 USB 安卓手机", "开始投屏", phones, SelectionMode.One).FirstOrDefault();
                    if (phone == null) { androidStatus.Text = "点「USB 投屏」可以再次选择手机。"; return; }
                    // An unauthorised phone needs the on-screen debugging prompt accepted, which
                    // gets its own message.
                    if (phone.State == "unauthorized") throw new InvalidOperationException("请在手机上确认「允许 USB 调试」，然后再点「USB 投屏」。");
                    if (phone.State != "device") throw new InvalidOperationException("手机 USB 连接还没就绪。请解锁手机，重新插拔数据线后重试。");
                    device = phone.Serial;
                }
                else device = await Task.Run(() => usePairingCode ? connector.Pair(pin, address) : connector.ConnectPaired(address)).ConfigureAwait(true);
                if (IsDisposed || Disposing) return;
                // A new window opens only when none is stored for the device or the stored process
                // has exited; the exited process is disposed before being replaced.
                if (!androidWindows.TryGetValue(device, out Process current) || current.HasExited) {
                    if (current != null) current.Dispose();
                    // A unique title lets the new window be found and named in the list.
                    string title = NextAndroidTitle();
                    androidStatus.Text = "已连接，正在打开安卓画面…";
                    androidWindows[device] = await Task.Run(() => connector.OpenWindow(device, title)).ConfigureAwait(true);
                }
                if (IsDisposed || Disposing) return;
                if (connection != AndroidConnection.Usb) {
                    pairingCode.Clear();
                    pairingAddress.Clear();
                }
                // A forced refresh adds the new scrcpy window once it appears.
                RefreshSources(true);
                androidStatus.Text = connection == AndroidConnection.Usb ? "USB 安卓已连接，画面会自动加入列表。" : "安卓已连接，投屏窗口打开后会自动加入列表。";
            }
            catch (InvalidOperationException ex) { if (!IsDisposed) androidStatus.Text = ex.Message; }
            catch (TimeoutException ex) { if (!IsDisposed) androidStatus.Text = ex.Message; }
            catch (System.ComponentModel.Win32Exception) { if (!IsDisposed) androidStatus.Text = "安卓投屏程序启动失败，请重新选择 scrcpy.exe 后再试。"; }
            catch (IOException) { if (!IsDisposed) androidStatus.Text = connection == AndroidConnection.Usb ? "USB 连接中断。请检查数据线，然后再点「USB 投屏」。" : "安卓连接中断。请保持手机弹窗打开，再试一次。"; }
            finally { if (!IsDisposed) openUsb.Enabled = pair.Enabled = reconnect.Enabled = pairingCode.Enabled = pairingAddress.Enabled = true; }
        }

        /// <summary>
        /// Returns the lowest "Android-N" title not used by an open window, a slot or a removed
        /// setting, ignoring case: with 1 and 2 used it returns 3, and with only 2 used it returns
        /// 1.
        /// </summary>
        private string NextAndroidTitle() {
            var used = new HashSet<string>(WindowSources.Find().Select(window => window.Title).Concat(slots.Select(slot => slot.Setting.Title)).Concat(removedSlots.Values.Select(setting => setting.Title)), StringComparer.OrdinalIgnoreCase);
            int number = 1;
            while (used.Contains("Android-" + number)) number++;
            return "Android-" + number;
        }

        /// <summary>
        /// Looks for scrcpy from the saved path first; if that fails it asks for scrcpy.exe and
        /// saves the choice, still returning it when the save fails. Null means the dialog was
        /// cancelled.
        /// </summary>
        private string SelectScrcpy() {
            string preference = Path.Combine(Path.GetDirectoryName(layoutPath), "scrcpy-path.txt");
            string saved = null;
            try { if (File.Exists(preference)) saved = File.ReadAllText(preference).Trim(); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            string scrcpy = AndroidPairing.FindScrcpy(saved);
            if (scrcpy != null) return scrcpy;

            using (OpenFileDialog find = new OpenFileDialog {
                Title = "选择官方 scrcpy 解压目录中的 scrcpy.exe",
                Filter = "scrcpy.exe|scrcpy.exe",
                CheckFileExists = true
            }) {
                if (find.ShowDialog(this) != DialogResult.OK) return null;
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(preference));
                    File.WriteAllText(preference, find.FileName);
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                return find.FileName;
            }
        }

        private void StyleButton(Button button, string text, bool accent) {
            button.Text = text; button.AutoSize = true; button.Padding = new Padding(10, 3, 10, 3); button.MinimumSize = new Size(66, 37);
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = accent ? primary : Color.FromArgb(209, 218, 230);
            button.BackColor = accent ? primary : Color.White; button.ForeColor = accent ? Color.White : ink;
            button.Margin = new Padding(0, 0, 8, 9);
        }

        /// <summary>
        /// Builds the five columns: include checkbox, read-only order, editable role, read-only
        /// window title and read-only state. Role and title share the spare width 26 to 74, and
        /// their measured widths are the minimums.
        /// </summary>
        private void SetUpGrid() {
            grid.Dock = DockStyle.Fill; grid.BackgroundColor = Color.White; grid.GridColor = Color.FromArgb(227, 234, 242); grid.BorderStyle = BorderStyle.FixedSingle;
            grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(233, 240, 249);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ink; grid.DefaultCellStyle.ForeColor = ink;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 239, 248); grid.DefaultCellStyle.SelectionForeColor = ink;
            // Measure with the table font; the layout font is larger and will otherwise clip header text.
            grid.ColumnHeadersHeight = Math.Max(36, grid.Font.Height + 10); grid.RowTemplate.Height = Math.Max(40, grid.Font.Height + 12);
            grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false;
            grid.MultiSelect = true; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Share", HeaderText = "显示", Width = ColumnWidth("显示") });
            AddColumn("Order", "顺序", ColumnWidth("顺序"), true);
            var role = AddColumn("Role", "角色标签", ColumnWidth("角色标签名"), false);
            role.MinimumWidth = role.Width;
            role.FillWeight = 26f;
            role.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            var title = AddColumn("Title", "画面窗口", ColumnWidth("画面窗口名称"), true);
            title.MinimumWidth = title.Width;
            title.FillWeight = 74f;
            title.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            var state = AddColumn("State", "状态", ColumnWidth("窗口已最小化") + 14, true);
            state.MinimumWidth = state.Width;
            // A checkbox click is committed at once, so CellValueChanged fires right away and not
            // only when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.CurrentCell is DataGridViewCheckBoxCell && grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += OnCellChanged;
            // Double-clicking a role cell starts editing it; header rows and other columns are
            // ignored.
            grid.CellDoubleClick += delegate (object sender, DataGridViewCellEventArgs e) {
                if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Role"].Index) return;
                grid.CurrentCell = grid.Rows[e.RowIndex].Cells["Role"];
                grid.BeginEdit(true);
            };
            grid.SelectionChanged += delegate { UpdateButtons(); };
        }

        /// <summary>
        /// Text width plus one font height of padding.
        /// </summary>
        private int ColumnWidth(string sample) { return TextRenderer.MeasureText(sample, grid.Font).Width + grid.Font.Height; }
        private DataGridViewColumn AddColumn(string key, string label, int width, bool readOnly) {
            var column = new DataGridViewTextBoxColumn { Name = key, HeaderText = label, Width = width, ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable };
            grid.Columns.Add(column); return column;
        }

        /// <summary>
        /// Rematches every slot to the current top-level windows, auto-adds new phone windows, and
        /// redraws the grid only when something changed or force is set. Each window handle can go
        /// to at most one slot per pass, the first in list order.
        /// </summary>
        private void RefreshSources(bool force) {
            List<WindowSource> found = WindowSources.Find();
            Dictionary<string, WindowSource> byKey = found.ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);
            Dictionary<IntPtr, WindowSource> byHandle = found.ToDictionary(item => item.Handle);
            var assigned = new HashSet<IntPtr>();
            bool changed = false;
            // Reuse a window only while its owning process is unchanged. This stops a closed
            // player's HWND being reused for an older address with the same window title. Nor does
            // a title match take a window that another row still holds by its handle.
            foreach (Slot item in slots) {
                WindowSource previous = item.Window;
                WindowSource match;
                // The held window is kept only while its handle exists and belongs to the same
                // process; otherwise the saved key is tried.
                if (item.Window == null || !byHandle.TryGetValue(item.Window.Handle, out match) || item.Window.ProcessId != match.ProcessId)
                    if (byKey.TryGetValue(item.Setting.Key, out match) && slots.Any(other => other != item && other.Window != null && other.Window.Handle == match.Handle && other.Window.ProcessId == match.ProcessId)) match = null;
                // A handle already given to an earlier slot in this pass is refused.
                if (match != null && !assigned.Add(match.Handle)) match = null;
                // A change in handle, title or minimized state counts as a change for the redraw.
                if (item.Window == null ? match != null : match == null || item.Window.Handle != match.Handle || item.Window.Title != match.Title || item.Window.Minimized != match.Minimized) changed = true;
                item.Window = match;
                if (match != null) {
                    item.Setting.Key = match.Key;
                    item.Setting.Title = match.Title;
                    // A viewer is fitted when it first appears, changes handle, or comes back from
                    // minimized, and only when its slot has a stream address.
                    if ((previous == null || previous.Handle != match.Handle || previous.Minimized) && !match.Minimized && IsViewingBrowser(match)) {
                        Uri address;
                        if (item.TryGetStreamAddress(out address)) FitViewingWindow(match, address);
                    }
                }
            }
            // Windows with a phone kind are added unless removed by the user or already held;
            // assigned.Add also stops the same window being added twice.
            foreach (WindowSource window in found.Where(item => item.PhoneKind.Length > 0 && !removedSlots.ContainsKey(item.Key) && assigned.Add(item.Handle))) { AddSource(window); changed = true; }
            if (changed || force) RenderRows(SelectedSlot());
            if (changed && stage != null) stage.UpdateSources(slots, preferences.TagFontSize);
            RefreshStreamChecks(force);
        }

        /// <summary>
        /// Keeps exactly one check record per stream address still in use and starts a frame check
        /// for each address that is due, not already being checked and not playing in the stage. A
        /// forced call ignores the five-second wait.
        /// </summary>
        private void RefreshStreamChecks(bool force) {
            var addresses = new HashSet<Uri>();
            foreach (Slot slot in slots) { Uri address; if (slot.TryGetStreamAddress(out address)) addresses.Add(address); }
            foreach (Uri stale in streamChecks.Keys.Where(address => !addresses.Contains(address)).ToArray()) streamChecks.Remove(stale);

            foreach (Uri address in addresses) {
                StreamCheck check;
                if (!streamChecks.TryGetValue(address, out check)) { check = new StreamCheck(); streamChecks.Add(address, check); }
                // Don't ask the phone for another frame when the embedded player is playing
                // the same local stream.
                if (stage != null && stage.IsReceivingStream(address)) continue;
                if (check.Checking || (!force && DateTime.UtcNow < check.NextCheck)) continue;
                CheckStream(address, check);
            }
            UpdateStatusCells();
        }

        [SuppressMessage("Microsoft.Reliability", "CA2007:DoNotDirectlyAwaitATask", Justification = "A UI update follows on the main thread.")]
        private async void CheckStream(Uri address, StreamCheck check) {
            check.Checking = true;
            Size frame = await ScreenStreamFeed.ReadFrameSizeAsync(address);
            // An empty size means no frame was read.
            check.HasFrame = !frame.IsEmpty;
            check.NextCheck = DateTime.UtcNow.AddSeconds(5);
            check.Checking = false;
            if (!IsDisposed && !Disposing) UpdateStatusCells();
        }

        /// <summary>
        /// Text for the state column. For stream slots, stage playback wins, then a received frame,
        /// then "checking" while the first check has not finished (NextCheck still MinValue), then
        /// the window state; window-only slots report missing, minimized or ready.
        /// </summary>
        private string SourceStatus(Slot slot) {
            Uri address;
            if (slot.TryGetStreamAddress(out address)) {
                if (stage != null && stage.IsReceivingStream(address)) return "直连播放中";
                StreamCheck check;
                if (streamChecks.TryGetValue(address, out check)) {
                    if (check.HasFrame) return "画面已连接";
                    if (check.NextCheck == DateTime.MinValue) return "检查画面中";
                }
                return slot.Window == null || slot.Window.Minimized ? "等待画面" : "窗口已打开";
            }
            if (slot.Window == null) return "等待窗口";
            return slot.Window.Minimized ? "窗口已最小化" : "窗口已就绪";
        }

        private void UpdateStatusCells() {
            foreach (DataGridViewRow row in grid.Rows) {
                Slot slot = row.Tag as Slot;
                if (slot == null) continue;
                string value = SourceStatus(slot);
                // Cells are written only when the text differs.
                if (!Equals(row.Cells["State"].Value, value)) row.Cells["State"].Value = value;
            }
        }

        /// <summary>
        /// Restores a removed setting when its key returns, keeping its role and colours; otherwise
        /// makes a new setting whose role is numbered by kind. With two slots of a kind present the
        /// new one gets 3; one kind is always numbered, the other drops the number for its first
        /// window, and other windows keep their title.
        /// </summary>
        private void AddSource(WindowSource window) {
            LayoutSetting saved;
            if (removedSlots.TryGetValue(window.Key, out saved)) {
                removedSlots.Remove(window.Key);
                // AssignPaletteColor keeps the saved palette position if it still fits the active
                // card.
                saved.Removed = false; saved.Included = true; AssignPaletteColor(saved);
                slots.Add(new Slot { Window = window, Setting = saved });
            } else {
                int count = slots.Count(item => item.Setting.Kind == window.PhoneKind) + 1;
                string role = window.Title;
                if (window.PhoneKind == "安卓") role = "安卓 " + count;
                if (window.PhoneKind == "iPhone") role = count == 1 ? "iPhone" : "iPhone " + count;
                var setting = new LayoutSetting { Key = window.Key, Title = window.Title, Kind = window.PhoneKind, Role = role, Included = true };
                AssignPaletteColor(setting);
                slots.Add(new Slot { Window = window, Setting = setting });
            }
        }

        /// <summary>
        /// Rebuilds every grid row from the slot list in order and makes the given slot current. A
        /// multi-row selection is kept only when the given slot is already the current one; the
        /// role cell is painted in the tag colours even when selected.
        /// </summary>
        private void RenderRows(Slot selected) {
            var selectedRows = selected == SelectedSlot() ? new HashSet<Slot>(SelectedSlots()) : new HashSet<Slot>();
            populating = true;
            grid.Rows.Clear();
            for (int index = 0; index < slots.Count; index++) {
                Slot slot = slots[index];
                int row = grid.Rows.Add(slot.Setting.Included, index + 1, slot.Setting.Role, slot.Setting.Title, SourceStatus(slot));
                grid.Rows[row].Tag = slot;
                var roleCell = grid.Rows[row].Cells["Role"];
                roleCell.Style.BackColor = roleCell.Style.SelectionBackColor = slot.Setting.TagBackground;
                roleCell.Style.ForeColor = roleCell.Style.SelectionForeColor = slot.Setting.TagForeground;
                if (slot == selected) grid.CurrentCell = grid.Rows[row].Cells["Role"];
            }
            if (selectedRows.Count > 1)
                foreach (DataGridViewRow row in grid.Rows)
                    row.Selected = selectedRows.Contains((Slot)row.Tag);
            populating = false;
            UpdateButtons();
        }

        private Slot SelectedSlot() { return grid.CurrentRow == null ? null : grid.CurrentRow.Tag as Slot; }
        private Slot[] SelectedSlots() {
            return grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag as Slot).Where(slot => slot != null).ToArray();
        }

        private void RemoveSelected() {
            grid.EndEdit();
            var selected = new HashSet<Slot>(SelectedSlots());
            // The lowest selected index is remembered so the slot that moves into that position is
            // selected afterwards, or the last one when the list got shorter.
            int index = slots.FindIndex(selected.Contains);
            if (index < 0) return;
            // Removed settings stay in removedSlots and are saved with Removed set, so they
            // survive a restart and block auto-adding.
            foreach (Slot slot in selected) { slot.Setting.Removed = true; removedSlots[slot.Setting.Key] = slot.Setting; }
            slots.RemoveAll(selected.Contains);
            RenderRows(slots.Count == 0 ? null : slots[Math.Min(index, slots.Count - 1)]);
            ApplyLayout();
        }

        /// <summary>
        /// Handles edits from the grid for the include checkbox and the role only; events raised
        /// while rows are rebuilt are ignored.
        /// </summary>
        private void OnCellChanged(object sender, DataGridViewCellEventArgs e) {
            if (populating || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            Slot slot = row.Tag as Slot;
            if (slot == null) return;
            string name = grid.Columns[e.ColumnIndex].Name;
            if (name != "Share" && name != "Role") return;
            if (name == "Share") slot.Setting.Included = Convert.ToBoolean(row.Cells["Share"].Value);
            if (name == "Role") {
                string value = Convert.ToString(row.Cells["Role"].Value).Trim();
                // An empty role falls back to the window title, which is written back to the cell
                // while the populating flag keeps this handler from running again.
                slot.Setting.Role = value.Length == 0 ? slot.Setting.Title : value;
                if (value.Length == 0) { populating = true; row.Cells["Role"].Value = slot.Setting.Role; populating = false; }
            }
            ApplyLayout();
        }

        /// <summary>
        /// Moves the current slot by offset, -1 up or 1 down; a move past either end does nothing.
        /// </summary>
        private void MoveSelected(int offset) {
            grid.EndEdit();
            Slot current = SelectedSlot();
            int from = slots.IndexOf(current), to = from + offset;
            if (from < 0 || to < 0 || to >= slots.Count) return;
            slots.RemoveAt(from); slots.Insert(to, current); RenderRows(current); ApplyLayout();
        }

        private void PickTagColor() {
            Slot slot = SelectedSlot();
            if (slot == null) return;
            // The dialog's custom colours are the active card converted to Win32 COLORREF values.
            using (ColorDialog dialog = new ColorDialog { Color = slot.Setting.TagBackground, AnyColor = true, CustomColors = ActivePalette.Select(rgb => ColorTranslator.ToWin32(PaletteColor(rgb))).ToArray() }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A picked colour stops following the theme until the next theme change, which
                // resets all slots to theme colours.
                slot.Setting.TagColorArgb = dialog.Color.ToArgb(); slot.Setting.UseThemeColor = false;
            }
            RenderRows(slot); ApplyLayout();
        }

        /// <summary>
        /// Offers only windows whose keys are not in a slot yet, adds all chosen ones and selects
        /// the last.
        /// </summary>
        private void PickWindows() {
            var keys = new HashSet<string>(slots.Select(item => item.Setting.Key), StringComparer.OrdinalIgnoreCase);
            WindowSource[] available = WindowSources.Find().Where(window => !keys.Contains(window.Key)).ToArray();
            WindowSource[] chosen = PickItems("选择其他窗口", "添加所选窗口", available, SelectionMode.MultiExtended);
            if (chosen.Length == 0) return;
            foreach (WindowSource window in chosen) AddSource(window);
            RenderRows(slots.LastOrDefault()); ApplyLayout();
        }

        /// <summary>
        /// Shows the items in a modal list, using their ToString, and returns the selection, or an
        /// empty array when cancelled; the accept button is enabled only while something is
        /// selected.
        /// </summary>
        private T[] PickItems<T>(string title, string acceptText, T[] available, SelectionMode selection) {
            using (var dialog = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(570, 315), MinimizeBox = false, MaximizeBox = false, Font = Font }) {
                var list = new ListBox { Dock = DockStyle.Fill, SelectionMode = selection };
                list.Items.AddRange(available.Cast<object>().ToArray());
                var add = new Button { Text = acceptText, Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.OK, Enabled = false };
                list.SelectedIndexChanged += delegate { add.Enabled = list.SelectedItems.Count > 0; };
                dialog.Controls.Add(list); dialog.Controls.Add(add); dialog.AcceptButton = add;
                return dialog.ShowDialog(this) == DialogResult.OK ? list.SelectedItems.Cast<T>().ToArray() : new T[0];
            }
        }

        /// <summary>
        /// Creates the stage once and afterwards restores and focuses it; its FormClosed handler
        /// clears the field so the next click makes a new one.
        /// </summary>
        private void OpenStage() {
            grid.EndEdit();
            if (stage == null || stage.IsDisposed) {
                stage = new StageForm(); stage.FormClosed += delegate { stage = null; UpdateButtons(); };
                stage.UpdateSources(slots, preferences.TagFontSize); stage.Show();
            } else {
                if (stage.WindowState == FormWindowState.Minimized) stage.WindowState = FormWindowState.Normal;
                stage.Activate();
            }
            UpdateButtons();
        }

        /// <summary>
        /// Sets enabled states and status text from the current selection; moving needs exactly one
        /// selected row that has a neighbour in that direction.
        /// </summary>
        private void UpdateButtons() {
            if (populating) return;
            Slot current = SelectedSlot(); int index = slots.IndexOf(current), selectedCount = SelectedSlots().Length;
            moveUp.Enabled = selectedCount == 1 && index > 0;
            moveDown.Enabled = selectedCount == 1 && index >= 0 && index + 1 < slots.Count;
            remove.Enabled = selectedCount > 0;
            tagColor.Enabled = current != null;
            tagColor.BackColor = current == null ? Color.White : current.Setting.TagBackground;
            tagColor.ForeColor = current == null ? ink : current.Setting.TagForeground;
            int visible = slots.Count(item => item.Setting.Included);
            // The launch button also works with nothing included while a stage is open, so the
            // stage can still be shown.
            launch.Enabled = visible > 0 || stage != null;
            launch.Text = stage == null ? "打开演示窗口" : "显示演示窗口";
            status.Text = slots.Count == 0 ? "输入手机 ScreenStream 的观看地址，点「快速新增」。" : "已勾选 " + visible + " 路  ·  双击角色标签修改  ·  演示窗口按 F11 全屏";
            if (!layoutSaved) status.Text = "布局保存失败，当前演示仍然可用。";
        }

        /// <summary>
        /// Common path after every change: save, push to the stage, check streams that are due,
        /// refresh buttons.
        /// </summary>
        private void ApplyLayout() {
            SaveLayout();
            if (stage != null) stage.UpdateSources(slots, preferences.TagFontSize);
            RefreshStreamChecks(false);
            UpdateButtons();
        }

        /// <summary>
        /// Reads the newest layout file that exists, falling back to two older names. Entries
        /// without a key, or repeating a key and address pair, are skipped; removed ones go to
        /// removedSlots. Unreadable or malformed XML leaves the layout empty.
        /// </summary>
        private void LoadLayout() {
            string directory = Path.GetDirectoryName(layoutPath);
            string path = new[] { layoutPath, Path.Combine(directory, "layout-v2.xml"), Path.Combine(directory, "layout.xml") }.FirstOrDefault(File.Exists);
            if (path == null) return;
            try {
                using (var file = File.OpenRead(path)) {
                    var saved = (List<LayoutSetting>)serializer.Deserialize(file); var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (LayoutSetting item in saved.Where(item => item != null && !string.IsNullOrEmpty(item.Key) && keys.Add(item.Key + " " + item.StreamAddress))) {
                        if (item.Removed) removedSlots[item.Key] = item;
                        else slots.Add(new Slot { Setting = item });
                    }
                }
            }
            catch (InvalidOperationException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        private string PreferencesPath { get { return Path.Combine(Path.GetDirectoryName(layoutPath), "preferences.xml"); } }

        private void LoadPreferences() {
            // Without a preferences file, the tag font size comes from the first included slot
            // that has one stored.
            if (!File.Exists(PreferencesPath)) {
                // Preserve the previous global choice during migration from old layouts.
                Slot slot = slots.FirstOrDefault(item => item.Setting.Included && item.Setting.TagFontSize != 0);
                if (slot != null) preferences.TagFontSize = slot.Setting.DisplayFontSize;
                return;
            }
            try {
                using (var file = File.OpenRead(PreferencesPath)) {
                    var loaded = (AppSettings)settingsSerializer.Deserialize(file);
                    if (loaded != null) preferences = loaded;
                }
            } catch (InvalidOperationException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // After loading, the font size is kept within its limits, a custom card outside 4 to 8
            // colours is discarded, and a theme out of range or pointing at a missing custom card
            // resets to 0.
            if (preferences.TagFontSize < LayoutSetting.MinTagFontSize || preferences.TagFontSize > LayoutSetting.MaxTagFontSize) preferences.TagFontSize = LayoutSetting.DefaultTagFontSize;
            if (preferences.CustomPalette != null && (preferences.CustomPalette.Length < 4 || preferences.CustomPalette.Length > 8))
                preferences.CustomPalette = null;
            if (preferences.Theme < 0 || preferences.Theme > palettes.Length || (preferences.Theme == palettes.Length && preferences.CustomPalette == null))
                preferences.Theme = 0;
        }

        private void SavePreferences() {
            if (!SaveXml(PreferencesPath, settingsSerializer, preferences)) status.Text = "设置暂时无法保存。";
        }

        private void SaveLayout() {
            // Removed settings are saved after the active ones.
            layoutSaved = SaveXml(layoutPath, serializer, slots.Select(slot => slot.Setting).Concat(removedSlots.Values).ToList());
        }

        private static bool SaveXml(string path, XmlSerializer xml, object value) {
            // Never partially overwrite the only saved layout if the app or machine stops mid-write.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream file = File.Create(temp)) xml.Serialize(file, value);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Pending edits are committed and saved before the stage closes.
            grid.EndEdit(); SaveLayout(); if (stage != null) stage.Close(); base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing) {
            if (disposing) {
                timer.Dispose();
                settingsMenu.Dispose();
                // Disposing releases only the Process handles; running scrcpy windows are not
                // closed.
                foreach (Process process in androidWindows.Values) process.Dispose();
            }
            base.Dispose(disposing);
            // The shared input font is disposed after base.Dispose has disposed the controls that
            // use it.
            if (disposing) inputFont.Dispose();
        }

        /// <summary>
        /// State of one address's frame polling, read and written on the UI thread by CheckStream
        /// and SourceStatus.
        /// </summary>
        private sealed class StreamCheck {
            /// <summary>
            /// MinValue until the first check ends, which SourceStatus shows as still checking.
            /// </summary>
            public DateTime NextCheck;
            public bool Checking;
            public bool HasFrame;
        }
    }
}
