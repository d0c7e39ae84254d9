/*
 * Lists visible top-level windows of other processes as possible mirror sources and supplies the
 * native helpers the stage needs to show them. Find makes one WindowSource record per window in a
 * single EnumWindows pass, makes clashing keys unique and sorts the records by phone kind, then by
 * title. The stage reads each source's client size, registers a DWM thumbnail against its own form
 * and places it with ShowThumbnail. ViewerLaunchSize and FitViewingWindow size a viewing window to
 * a phone frame inside the monitor's working area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PhoneStage
{
    sealed class WindowSource
    {
        public IntPtr Handle;
        public uint ProcessId;
        public string Title;
        public string ProcessName;
        public string Key;
        public string PhoneKind;
        public bool   Minimized;           // 最小化窗口不出现画面，须向操作员说明

        public override string ToString() { return Title + "  (" + ProcessName + ")"; }
    }

    static class WindowSources
    {
        /// <summary>
        /// Index of the DWM attribute read in Find. A nonzero value means the window counts as
        /// visible but is not drawn, so Find skips it.
        /// </summary>
        const int Cloaked = 14;
        /// <summary>
        /// Read once so that Find leaves out this application's own windows, including the stage
        /// itself.
        /// </summary>
        static readonly int CurrentProcessId = Process.GetCurrentProcess().Id;

        delegate bool WindowCallback(IntPtr handle, IntPtr data);

        [DllImport("user32.dll")] static extern bool EnumWindows(WindowCallback callback, IntPtr data);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, WindowCallback callback, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr handle, StringBuilder name, int maxCount);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr handle);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr handle);
        [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr handle);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr handle);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr handle, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr handle, out uint id);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr handle, StringBuilder text, int capacity);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr handle, out NativeRect rect);

        [StructLayout(LayoutKind.Sequential)]
        struct NativeRect { public int Left, Top, Right, Bottom; }

        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr handle, int attribute, out int value, int size);
        [DllImport("dwmapi.dll")] static extern int DwmUpdateThumbnailProperties(IntPtr thumbnail, ref ThumbnailProperties properties);
        [DllImport("dwmapi.dll")] public static extern int DwmRegisterThumbnail(IntPtr target, IntPtr source, out IntPtr thumbnail);
        [DllImport("dwmapi.dll")] public static extern int DwmUnregisterThumbnail(IntPtr thumbnail);

        [StructLayout(LayoutKind.Sequential)]
        struct ThumbnailProperties
        {
            public int Flags;
            public NativeRect Destination;
            public NativeRect Source;
            public byte Opacity;
            [MarshalAs(UnmanagedType.Bool)] public bool Visible;
            [MarshalAs(UnmanagedType.Bool)] public bool SourceClientAreaOnly;
        }

        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();

        /// <summary>
        /// Every callback returns true, so a rejected window only moves enumeration on to the next
        /// one. Find drops windows that have process id 0, belong to this process, are cloaked,
        /// have no title or a blank one, or have one fixed shell title.
        /// </summary>
        public static List<WindowSource> Find()
        {
            var windows = new List<WindowSource>();
            var names = new Dictionary<uint, string>();
            EnumWindows((handle, unused) =>
            {
                if (!IsWindowVisible(handle)) return true;
                uint id; GetWindowThreadProcessId(handle, out id);
                if (id == 0 || id == CurrentProcessId) return true;
                int cloaked;
                if (DwmGetWindowAttribute(handle, Cloaked, out cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
                var text = new StringBuilder(512);
                if (GetWindowText(handle, text, text.Capacity) == 0) return true;
                string title = text.ToString().Trim();
                if (title.Length == 0 || title == "Program Manager") return true;
                string process;
                if (!names.TryGetValue(id, out process))
                {
                    // If the process exits between enumeration and lookup, the lookup throws. The
                    // window is then skipped and nothing is cached for that id.
                    try { using (var item = Process.GetProcessById((int)id)) { process = item.ProcessName; } }
                    catch (ArgumentException) { return true; }
                    catch (InvalidOperationException) { return true; }
                    names[id] = process;
                }
                windows.Add(new WindowSource
                {
                    Handle = handle,
                    Title = title,
                    ProcessId = id,
                    ProcessName = process,
                    PhoneKind = PhoneKind(process, title),
                    Minimized = IsIconic(handle),
                    Key = process + ":" + title
                });
                return true;
            }, IntPtr.Zero);

            // Keys clash when one process shows two windows whose titles match, ignoring case.
            // Every member of such a group gets ':pid:handle' appended, not only the later ones,
            // so no member keeps the bare key.
            foreach (var group in windows.GroupBy(window => window.Key, StringComparer.OrdinalIgnoreCase))
                if (group.Count() > 1)
                    foreach (var window in group) window.Key += ":" + window.ProcessId + ":" + window.Handle.ToInt64();

            // Kind "安卓" sorts first, "iPhone" second and all other windows last.
            return windows.OrderBy(window => window.PhoneKind == "安卓" ? 0 : window.PhoneKind == "iPhone" ? 1 : 2)
                .ThenBy(window => window.Title, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Matches on the exact process name. The second kind also needs a fixed title prefix, so
        /// other windows of that process get an empty kind.
        /// </summary>
        static string PhoneKind(string process, string title)
        {
            if (process.Equals("scrcpy", StringComparison.OrdinalIgnoreCase)) return "安卓";
            if (process.Equals("iPhoneMirror", StringComparison.OrdinalIgnoreCase) &&
                title.StartsWith("iPhoneMirror — ", StringComparison.OrdinalIgnoreCase)) return "iPhone";
            return "";
        }

        // 窗口矩形会留下不可见边框并随 Windows 版本变化；画面只要求铺满客户区。
        public static Size ClientSize(IntPtr source)
        {
            NativeRect rect;
            // A failed call, for example on a handle that no longer exists, returns Size.Empty.
            // Callers treat any zero side as no picture.
            return GetClientRect(source, out rect) ? new Size(rect.Right - rect.Left, rect.Bottom - rect.Top) : Size.Empty;
        }

        // Windows 可能保留失效的原等级最小化坐标；最小化状态以窗口句柄为准。
        public static bool IsMinimized(IntPtr handle) { return IsIconic(handle); }

        /// <summary>
        /// Height is the working-area height in DIPs, and width follows from that height by a fixed
        /// proportion, capped at the area's width. A 1920x1040 area at 96 DPI gives 1040 high and
        /// min(1920, (int)(997*0.45)+14) = 462 wide. At 144 DPI it gives 693 by 306. A DPI below
        /// 96, or 0, counts as 96.
        /// </summary>
        public static Size ViewerLaunchSize(IntPtr anchor)
        {
            var area = Screen.FromHandle(anchor).WorkingArea;
            double scale = Math.Max(1, GetDpiForWindow(anchor) / 96.0);
            int height = (int)(area.Height / scale),
                width = Math.Min((int)(area.Width / scale), (int)((height - 43) * 9 / 20.0) + 14);
            return new Size(width, height);
        }

        // 只用之前取得的同进程句柄调整尺寸。
        public static void FitViewingWindow(WindowSource window, Size frame)
        {
            IntPtr target = window.Handle;
            uint process;
            GetWindowThreadProcessId(target, out process);
            NativeRect rect;
            // Leaves the window alone if its handle no longer belongs to the recorded process, if
            // it is minimized or maximized, or if its outer rectangle cannot be read.
            if (process != window.ProcessId ||
                IsIconic(target) || IsZoomed(target) || !GetWindowRect(target, out rect)) return;
            var viewport = ClientSize(target);
            // Uses the client area of the first visible child of the matched class that has a
            // nonzero size, and returning false ends the search there. If no such child exists,
            // the top-level client area stays the viewport.
            EnumChildWindows(target, (child, unused) =>
            {
                var builder = new StringBuilder(64);
                GetClassName(child, builder, builder.Capacity);
                if (!IsWindowVisible(child) || builder.ToString() != "Chrome_RenderWidgetHostHWND") return true;
                var size = ClientSize(child);
                if (size.Width <= 0 || size.Height <= 0) return true;
                viewport = size;
                return false;
            }, IntPtr.Zero);
            if (viewport.Width <= 0 || viewport.Height <= 0) return;
            // The insets are the frame around the viewport, never negative, plus 8 DIPs of height
            // rounded up after DPI scaling. At 144 DPI, a 500x1000 window with a 480x900 viewport
            // gives insets of 20 and 100+12=112.
            int widthInset = Math.Max(0, rect.Right - rect.Left - viewport.Width),
                heightInset = Math.Max(0, rect.Bottom - rect.Top - viewport.Height);
            heightInset += (int)Math.Ceiling(8u * GetDpiForWindow(target) / 96.0);
            var work = Screen.FromHandle(target).WorkingArea;
            // Continuing the example, a 1920x1040 working area gives bounds of 1900x928. A
            // 1080x2400 frame then fits as 417x928, so the window becomes 437x1040.
            var bounds = new Rectangle(0, 0, work.Width - widthInset, work.Height - heightInset);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            var area = StageForm.FitFrame(bounds, frame);
            int width = area.Width + widthInset, height = area.Height + heightInset,
                x = Math.Max(work.Left, Math.Min(rect.Left, work.Right - width)),
                y = Math.Max(work.Top, Math.Min(rect.Top, work.Bottom - height));
            SetWindowPos(target, IntPtr.Zero, x, y, width, height, 0x0010 | 0x0004);
        }

        public static bool ShowThumbnail(IntPtr thumbnail, Rectangle rectangle)
        {
            // No source-rectangle flag is set, so the whole client area is scaled into the
            // rectangle, which is given in the stage's client coordinates. Returns true only when
            // DWM returns 0.
            const int rectangleFlags = 1, opacityFlag = 4, visibleFlag = 8, clientFlag = 16;
            var properties = new ThumbnailProperties
            {
                Flags = rectangleFlags | opacityFlag | visibleFlag | clientFlag,
                Destination = new NativeRect { Left = rectangle.Left, Top = rectangle.Top, Right = rectangle.Right, Bottom = rectangle.Bottom },
                Opacity = 255,
                Visible = true,
                SourceClientAreaOnly = true
            };
            return DwmUpdateThumbnailProperties(thumbnail, ref properties) == 0;
        }
    }
}
