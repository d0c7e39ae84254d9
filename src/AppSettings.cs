/*
 * Plain settings holder for debug visibility, tag font size, theme and custom palette.
 */
namespace PhoneStage
{
    public sealed class AppSettings
    {
        public bool ShowAndroidDebug { get; set; }
        public int TagFontSize { get; set; }
        public int Theme { get; set; }
        public int[] CustomPalette { get; set; }
    }
}
