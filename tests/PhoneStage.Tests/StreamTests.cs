/*
 * Tests stream sources: the quick-add box that turns a typed address or a last IPv4 number into a
 * row, the stage playing a stream fitted to its frame, the State column probing live and closed
 * addresses, and a feed whose path the phone does not serve. Tiles is the reflection helper the
 * stage tests share.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PhoneStage.Tests
{
    public class StreamTests
    {
        /// <summary>The stage's tiles as it laid them out last.</summary>
        internal static T[] Tiles<T>(StageForm stage, string field)
        {
            // Reads the stage's private tiles collection, then a public field of each tile by
            // name; T must match that field's type or the cast throws.
            var tiles = (IEnumerable)typeof(StageForm).GetField("tiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stage);
            return tiles.Cast<object>().Select(tile => (T)tile.GetType().GetField(field).GetValue(tile)).ToArray();
        }

        [Fact]
        public void QuickAddWithoutABrowserAddsTheAddressAsARowAndThenTakesItsLastNumber()
        {
            using (var session = new Session()) {
                session.Open();
                // Empty input only shows a hint, and a bare last number is refused until a full
                // address has been saved.
                session.Click("快速新增");
                Assert.True(session.Shows("请先在手机上开始局域网共享，再填 ScreenStream 显示的观看地址。"));
                session.Type("5");
                session.Click("快速新增");
                Assert.True(session.Shows("先填一次完整 IPv4 观看地址，之后就可以只填末位。"));
                int port = Session.FreePort();
                string address = "http://127.0.0.1:" + port + "/";
                session.Type("127.0.0.1:" + port);
                // Return is sent through Control's non-public OnKeyDown to submit the combo box
                // text.
                Ui.Do(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Ui.Find<ComboBox>(session.Main), new object[] { new KeyEventArgs(Keys.Return) }));
                Assert.Equal(new[] { "127.0.0.1:" + port }, session.Column("Role"));
                Assert.Equal(new[] { "True" }, session.Column("Share"));
                Assert.Equal(address, session.SavedLayout().Single().StreamAddress);
                Assert.Equal(new[] { address }, File.ReadAllLines(session.File("stream-addresses.txt")));
                session.Type("300");
                session.Click("快速新增");
                Assert.True(session.Shows("IP 末位请输入 0 到 255。"));
                session.Type("1");
                session.Click("快速新增");
                Assert.Equal(address, Ui.Do(() => Ui.Find<ComboBox>(session.Main).Text));
                Assert.Single(session.Column("Role"));
            }
        }

        [Fact]
        public void TheStagePlaysAStreamRowFittedToItsFrame()
        {
            using (var session = new Session()) {
                Uri address = session.Phone();
                session.SaveLayout("layout-v3.xml", Session.StreamRow(address));
                session.Open();
                session.Click("打开演示窗口");
                StageForm stage = Ui.Do(() => Application.OpenForms.OfType<StageForm>().Single());
                Ui.Until(() => stage.IsReceivingStream(address));
                Ui.Until(() => session.Column("State").SequenceEqual(new[] { "直连播放中" }));
                // Width*1200 within 1200 of Height*540 means the width matches Height*540/1200 to
                // under one pixel, a 9:20 portrait frame; a 600-high area, for example, must be
                // 270 wide.
                Ui.Until(() => Math.Abs(Tiles<Rectangle>(stage, "Area").Single().Width * 1200 - Tiles<Rectangle>(stage, "Area").Single().Height * 540) < 1200);
            }
        }

        [Fact]
        public void TheStateColumnTellsALiveAddressFromAClosedOne()
        {
            using (var session = new Session()) {
                session.SaveLayout("layout-v3.xml", Session.StreamRow(session.Phone()), Session.StreamRow(new Uri("http://127.0.0.1:" + Session.FreePort() + "/")));
                // Both rows read as checking right after opening, before the probes settle into
                // live and waiting.
                Assert.Equal(new[] { "检查画面中", "检查画面中" }, Ui.Do(() => { session.Open(); return session.Column("State"); }));
                Ui.Until(() => session.Column("State").SequenceEqual(new[] { "画面已连接", "等待画面" }));
            }
        }

        [Fact]
        public void AFeedOfAPathThePhoneDoesNotServeGetsNoFrames()
        {
            using (var session = new Session())
            using (var feed = new ScreenStreamFeed(new Uri(session.Phone(), "/missing")))
            using (var canvas = Graphics.FromImage(new Bitmap(10, 10))) {
                string status = null;
                // Draw must keep returning false with the unreadable-stream status, and FrameSize
                // stays empty.
                Ui.Until(() => !feed.Draw(canvas, new Rectangle(0, 0, 10, 10), out status) && status == "无法读取直播流，请恢复观看窗口");
                Assert.True(feed.FrameSize.IsEmpty);
            }
        }
    }
}
