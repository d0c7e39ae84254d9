/*
 * Describes one layout entry and derives its tag styling: a clamped font size, a background from
 * the theme or stored ARGB, and black or white text chosen by luminance.
 */
using System;
using System.Drawing;

namespace PhoneStage
{
    public sealed class LayoutSetting
    {
        internal const int DefaultTagFontSize = 13;
        internal const int MinTagFontSize = 10;
        internal const int MaxTagFontSize = 42;
        public string Key { get; set; }
        public string Title { get; set; }
        public string Role { get; set; }
        public string Kind { get; set; }
        public bool Included { get; set; }
        public bool Removed { get; set; }
        public string StreamAddress { get; set; }
        public int TagFontSize { get; set; }
        public int TagColorArgb { get; set; }
        public bool UseThemeColor { get; set; }
        public int PaletteSlot { get; set; }
        internal Color AutomaticColor;

        internal int DisplayFontSize
        {
            // Zero means unset and becomes 13; other values clamp to 10–42, so 50 gives 42 and 4
            // gives 10.
            get { return Math.Min(MaxTagFontSize, Math.Max(MinTagFontSize, TagFontSize == 0 ? DefaultTagFontSize : TagFontSize)); }
        }

        internal Color TagBackground
        {
            get
            {
                Color color = FollowsTheme ? AutomaticColor : Color.FromArgb(TagColorArgb);
                // Alpha is dropped so the tag is opaque; an empty colour falls back to a fixed
                // dark colour.
                return color.IsEmpty ? Color.FromArgb(34, 45, 60) : Color.FromArgb(color.R, color.G, color.B);
            }
        }
        /// <summary>
        /// A stored ARGB of zero counts as unset, so the tag follows the theme even without
        /// UseThemeColor.
        /// </summary>
        internal bool FollowsTheme { get { return TagColorArgb == 0 || UseThemeColor; } }
        internal Color TagForeground { get { return ReadableForeground(TagBackground); } }

        internal static Color ReadableForeground(Color color)
        {
            // Backgrounds above 0.179 get black text; pure yellow scores about 0.93, so it gets
            // black.
            double luminance = 0.2126 * LinearChannel(color.R) + 0.7152 * LinearChannel(color.G) + 0.0722 * LinearChannel(color.B);
            return luminance > 0.179 ? Color.Black : Color.White;
        }

        private static double LinearChannel(byte channel)
        {
            double value = channel / 255.0;
            // Removes sRGB gamma; channel 128 gives about 0.216.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
    }
}
