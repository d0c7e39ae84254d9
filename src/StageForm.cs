/*
 * Lays out one tile per included slot, each a colored role label above a picture area, and keeps
 * the pictures matched to their sources. RenderTiles rebuilds the tiles on handle creation, on
 * resize, on UpdateSources and every 700 ms. A visible window gets a DWM thumbnail, otherwise a
 * stream address gets a shared ScreenStreamFeed, and anything left unused after a pass is
 * released. OnPaint draws the labels, feed frames and status text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PhoneStage
{
    sealed class StageForm : Form
    {
        /// <summary>
        /// State rebuilt on each pass. Playing records that a thumbnail was placed over Area, which
        /// tells OnPaint not to draw status text there.
        /// </summary>
        sealed class Tile
        {
            public LayoutSetting Setting;
            public Rectangle Area;
            public Rectangle Tag;
            public bool Playing;
            public ScreenStreamFeed Feed;
            public string Status;
        }
        /// <summary>
        /// Maps each source window handle to its thumbnail. Entries persist across passes until a
        /// pass no longer uses them.
        /// </summary>
        readonly Dictionary<IntPtr, IntPtr> thumbnails = new Dictionary<IntPtr, IntPtr>();
        readonly Dictionary<Uri, ScreenStreamFeed> feeds = new Dictionary<Uri, ScreenStreamFeed>();
        readonly List<Tile> tiles = new List<Tile>();
        readonly Dictionary<int, Font> tagFonts = new Dictionary<int, Font>();
        readonly Timer timer = new Timer { Interval = 700 };
        readonly Timer frameTimer = new Timer { Interval = 50 };
        List<Slot> slots = new List<Slot>();
        int tagSize = LayoutSetting.DefaultTagFontSize;
        bool fullScreen;
        Rectangle previousBounds;
        FormWindowState previousState;

        public StageForm()
        {
            Text = "手机同屏演示"; Icon = Program.AppIcon; BackColor = Color.FromArgb(15, 20, 29);
            ForeColor = Color.WhiteSmoke; ClientSize = new Size(1200, 675); MinimumSize = new Size(570, 340);
            StartPosition = FormStartPosition.CenterScreen; DoubleBuffered = true; KeyPreview = true;
            // The slow timer re-runs layout so that sources being minimized, restored or resized
            // show up on their own. The fast timer only repaints, and RenderTiles turns it on
            // while any feed exists.
            timer.Tick += (s, e) => RenderTiles();
            frameTimer.Tick += (s, e) => Invalidate();
            timer.Start();
        }

        public void UpdateSources(IEnumerable<Slot> items, int fontSize = LayoutSetting.DefaultTagFontSize)
        {
            tagSize = fontSize;
            slots = items.Where(item => item.Setting.Included).ToList();
            RenderTiles();
        }

        public bool IsReceivingStream(Uri address)
        {
            ScreenStreamFeed feed;
            return feeds.TryGetValue(address, out feed) && !feed.FrameSize.IsEmpty;
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); RenderTiles(); }
        /// <summary>
        /// Thumbnails are registered against this form's handle and are freed along with it. If the
        /// handle is created again, OnHandleCreated lays out again and registers new thumbnails.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            foreach (var thumbnail in thumbnails.Values) WindowSources.DwmUnregisterThumbnail(thumbnail);
            thumbnails.Clear(); base.OnHandleDestroyed(e);
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); RenderTiles(); }

        void RenderTiles()
        {
            if (!IsHandleCreated || WindowState == FormWindowState.Minimized) return;
            var used = new HashSet<IntPtr>(); var usedFeeds = new HashSet<Uri>(); tiles.Clear();
            // Up to four slots share one row; beyond that the grid is close to square. Six slots
            // give ceil(sqrt 6)=3 per row and 2 rows. With 2 slots on a 1200x675 client, each cell
            // is 576 by 643.
            int perRow = slots.Count <= 4 ? Math.Max(1, slots.Count) : (int)Math.Ceiling(Math.Sqrt(slots.Count));
            int rows = Math.Max(1, (slots.Count + perRow - 1) / perRow);
            int gap = 16;
            int width = Math.Max(1, (ClientSize.Width - gap * (perRow + 1)) / perRow);
            int height = Math.Max(1, (ClientSize.Height - gap * (rows + 1)) / rows);
            // The label is capped at a third of the cell so small windows keep a picture area.
            int tagHeight = Math.Min(GetTagFont(tagSize).Height + 12, Math.Max(1, height / 3));
            for (int index = 0; index < slots.Count; index++)
            {
                var setting = slots[index].Setting;
                int left = gap + (index % perRow) * (width + gap), top = gap + (index / perRow) * (height + gap);
                var area = new Rectangle(left, top + tagHeight, width, Math.Max(1, height - tagHeight));
                var tile = new Tile { Setting = setting, Area = area, Tag = new Rectangle(left, top, width, tagHeight), Status = "等待来源连接" };
                var window = slots[index].Window; Uri streamAddress;
                // A window takes priority. If the window is minimized, the slot uses its stream
                // address when it has one, and only shows the restore hint when it does not.
                if (window != null && !WindowSources.IsMinimized(window.Handle))
                {
                    // 零宽或零高会让 DWM 投影保留源窗口默认尺寸遮住文字。
                    var size = WindowSources.ClientSize(window.Handle);
                    if (size.Width > 0 && size.Height > 0) { tile.Area = FitFrame(area, size); tile.Playing = UpdateThumbnail(window.Handle, tile.Area, used); }
                }
                else if (slots[index].TryGetStreamAddress(out streamAddress))
                {
                    // Feeds are shared by address. Until a feed reports a frame size, its tile
                    // fills the whole cell.
                    if (!feeds.TryGetValue(streamAddress, out tile.Feed)) feeds[streamAddress] = tile.Feed = new ScreenStreamFeed(streamAddress);
                    usedFeeds.Add(streamAddress);
                    var size = tile.Feed.FrameSize;
                    if (!size.IsEmpty) tile.Area = FitFrame(area, size);
                }
                else if (window != null) tile.Status = "来源窗口已最小化，请恢复";
                // 标签中线绑定最终画面，不随整排留白上下漂移。
                tile.Tag = new Rectangle(tile.Area.X, top, tile.Area.Width, tagHeight);
                tiles.Add(tile);
            }
            // Also releases thumbnails whose ShowThumbnail call failed, because UpdateThumbnail
            // adds only successes to used.
            foreach (var source in thumbnails.Keys.Where(source => !used.Contains(source)).ToArray())
            {
                WindowSources.DwmUnregisterThumbnail(thumbnails[source]); thumbnails.Remove(source);
            }
            foreach (var address in feeds.Keys.Where(address => !usedFeeds.Contains(address)).ToArray())
            {
                feeds[address].Dispose(); feeds.Remove(address);
            }
            frameTimer.Enabled = feeds.Count > 0;
            Invalidate();
        }

        internal static Rectangle FitFrame(Rectangle bounds, Size size)
        {
            // Returns the largest rectangle with the frame's aspect that fits in bounds, centered
            // and at least 1x1. Bounds of 576x600 at (16,40) with a 1080x2400 frame give scale
            // 0.25, so the result is 270x600 at (169,40).
            double scale = Math.Min((double)bounds.Width / size.Width, (double)bounds.Height / size.Height);
            int width = Math.Max(1, (int)(size.Width * scale)), height = Math.Max(1, (int)(size.Height * scale));
            return new Rectangle(bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height);
        }

        bool UpdateThumbnail(IntPtr handle, Rectangle area, HashSet<IntPtr> used)
        {
            IntPtr thumbnail;
            if (!thumbnails.TryGetValue(handle, out thumbnail))
            {
                if (WindowSources.DwmRegisterThumbnail(Handle, handle, out thumbnail) != 0) return false;
                thumbnails[handle] = thumbnail;
            }
            if (!WindowSources.ShowThumbnail(thumbnail, area)) return false;
            used.Add(handle); return true;
        }

        Font GetTagFont(int size)
        {
            Font font;
            if (!tagFonts.TryGetValue(size, out font)) tagFonts[size] = font = new Font("Microsoft YaHei UI", size, FontStyle.Bold);
            return font;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            const TextFormatFlags format = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
            foreach (var tile in tiles)
            {
                using (var brush = new SolidBrush(tile.Setting.TagBackground)) e.Graphics.FillRectangle(brush, tile.Tag);
                TextRenderer.DrawText(e.Graphics, tile.Setting.Role, GetTagFont(tagSize), tile.Tag, tile.Setting.TagForeground, format);
                string status = tile.Status;
                // The status text appears only when the feed draws no frame and no thumbnail
                // covers the area. A feed's out status replaces the tile's own status.
                if (tile.Feed == null || !tile.Feed.Draw(e.Graphics, tile.Area, out status))
                    if (!tile.Playing) TextRenderer.DrawText(e.Graphics, status, Font, tile.Area, Color.Silver, format);
            }
            if (tiles.Count == 0) TextRenderer.DrawText(e.Graphics, "在控制窗选择画面", GetTagFont(LayoutSetting.DefaultTagFontSize), ClientRectangle, Color.Silver, format);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11 || (e.KeyCode == Keys.Escape && fullScreen)) { ToggleFullScreen(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        void ToggleFullScreen()
        {
            if (fullScreen)
            {
                FormBorderStyle = FormBorderStyle.Sizable; Bounds = previousBounds; WindowState = previousState;
            }
            else
            {
                // When the form is maximized, RestoreBounds holds its normal bounds, so leaving
                // full screen restores those bounds and then the saved state.
                previousState = WindowState; previousBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // The state is set to Normal first so that assigning the screen bounds takes
                // effect even on a form that was maximized.
                var screen = Screen.FromControl(this).Bounds; WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None; Bounds = screen;
            }
            fullScreen = !fullScreen;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { timer.Dispose(); frameTimer.Dispose(); foreach (var feed in feeds.Values) feed.Dispose(); feeds.Clear(); foreach (var font in tagFonts.Values) font.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
