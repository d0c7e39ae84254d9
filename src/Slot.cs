/*
 * Pairs a layout setting with a window and parses that setting's stream address.
 */
using System;

namespace PhoneStage
{
    internal sealed class Slot
    {
        public LayoutSetting Setting;
        public WindowSource Window;
        public bool TryGetStreamAddress(out Uri address) { return MainForm.TryStreamAddress(Setting.StreamAddress, out address); }
    }
}
