/*
 * Holds one USB Android device's serial, model and state, and formats them as a list entry with
 * fallback text.
 */
using System;

namespace PhoneStage
{
    sealed class UsbAndroidDevice
    {
        public string Serial, Model, State;
        public override string ToString() {
            return (String.IsNullOrEmpty(Model) ? "USB 安卓" : Model) + "  ·  " + Serial + "  ·  " +
                (State == "device" ? "已授权" : State == "unauthorized" ? "等待手机授权" : "等待连接");
        }
    }
}
