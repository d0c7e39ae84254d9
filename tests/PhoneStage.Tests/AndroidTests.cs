/*
 * Drives MainForm's Android controls end to end: each test makes a Session, saves the preference
 * that shows those controls, opens the form, fills fields picked by accessible name and clicks
 * buttons by their text. The adb program in stubs/Adb.cs reads the Session's phones file and keeps
 * pairing and connection facts in its .state file, so a test can seed that file. Results are
 * awaited with Ui.Until while adb and mirroring run.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PhoneStage.Tests
{
    public class AndroidTests
    {
        /// <summary>
        /// Accessible names of the pairing-code and address boxes; Session.Type matches a field by
        /// this name.
        /// </summary>
        const string Code = "安卓 6 位配对码", Address = "安卓 IP 和端口，可留空";

        [Fact]
        public void PairingWithTheRightCodeOpensTheMirrorAsARowAndClearsTheFields()
        {
            using (var session = new Session()) {
                session.ShowAndroid();
                session.Open();
                session.Type("482913", Code);
                session.Click("配对并投屏");
                // Adb's pair answer succeeds only when the code equals a Wi-Fi phone's Code field;
                // the row appears once mirroring starts.
                Ui.Until(() => session.Column("Role").SequenceEqual(new[] { "安卓 1" }));
                Assert.Equal(new[] { "Android-1" }, session.Column("Title"));
                Ui.Until(() => Ui.All(session.Main).Where(box => box.AccessibleName == Code || box.AccessibleName == Address).All(box => box.Text == ""));
            }
        }

        [Fact]
        public void PairingRefusesAShortCodeAndSaysSoOfAWrongOne()
        {
            using (var session = new Session()) {
                session.ShowAndroid();
                session.Open();
                // Five digits are refused before any pairing runs, so the message is checked at
                // once; a wrong six-digit code goes to adb and its failure is awaited.
                session.Type("48291", Code);
                session.Click("配对并投屏");
                Assert.True(session.Shows("请输入手机弹窗里的 6 位配对码。"));
                session.Type("111111", Code);
                session.Click("配对并投屏");
                Ui.Until(() => session.Shows("配对失败。请重新打开手机的配对码弹窗，核对当前配对码再试。"));
                Assert.Empty(session.Column("Role"));
            }
        }

        [Fact]
        public void ReconnectingAPairedPhoneByItsAddressOpensItsMirrorUnderATitleNoRemovedRowHolds()
        {
            using (var session = new Session()) {
                // Seeding the .state file marks this phone paired, which Adb's connect requires,
                // so no pairing code is needed.
                File.WriteAllText(Path.Combine(session.Data, "phones.txt.state"), "paired R3CW60XYZQP\n");
                // A removed row still holds Android-1, so the new mirror must take Android-2.
                session.SaveLayout("layout-v3.xml", new LayoutSetting { Key = "scrcpy:Android-1", Title = "Android-1", Kind = "安卓", Role = "安卓 1", Removed = true });
                session.ShowAndroid();
                session.Open();
                session.Type("127.0.0.1:41023", Address);
                session.Click("已配对，直接连");
                Ui.Until(() => session.Column("Title").SequenceEqual(new[] { "Android-2" }));
            }
        }

        [Fact]
        public void UsbMirroringOffersAPickerAndSaysWhenThePhoneIsUnauthorized()
        {
            using (var session = new Session("R5CT10ABCDE Pixel_7 usb unauthorized - - - - -\nR5CT10FGHIJ Pixel_8 usb device - - - - -\n")) {
                session.ShowAndroid();
                session.Open();
                foreach (string serial in new[] { "R5CT10ABCDE", "R5CT10FGHIJ" }) {
                    // Later, because the click opens a modal picker that Ui.Pick then answers; the
                    // unauthorized phone comes first and must give only the message.
                    Ui.Later(() => session.Click("USB 投屏"));
                    Ui.Pick<UsbAndroidDevice>("选择 USB 安卓手机", phone => phone.Serial == serial, "开始投屏");
                    if (serial == "R5CT10ABCDE") Ui.Until(() => session.Shows("请在手机上确认「允许 USB 调试」，然后再点「USB 投屏」。"));
                }
                Ui.Until(() => session.Column("Title").SequenceEqual(new[] { "Android-1" }));
            }
        }

        [Fact]
        public void IdentifyingTheAddressFillsTheUsbPhonesViewingAddress()
        {
            using (var session = new Session()) {
                session.ShowAndroid();
                session.Open();
                // The viewing address is built from the IP that adb's ip addr answer prints for
                // the USB phone, with port 8080.
                session.Click("识别地址");
                Ui.Until(() => Ui.Find<ComboBox>(session.Main).Text == "http://127.0.0.1:8080/");
            }
        }

        [Fact]
        public void InstallingScreenStreamChecksTheApk()
        {
            using (var session = new Session()) {
                session.Open();
                session.Click("USB 快速安装 ScreenStream");
                Assert.True(session.Shows("请将 ScreenStream-4.5.2.apk 放到工具旁的「安装包」文件夹。"));
                Session.WithApk("not the APK", () => {
                    session.Click("USB 快速安装 ScreenStream");
                    Ui.Until(() => session.Shows("ScreenStream 安装包与已验签的 4.5.2 版本不一致。"));
                });
            }
        }
    }
}
