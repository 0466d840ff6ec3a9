/*
 * Drives the started app's block-programming page by calling the JsBridge registered on its
 * WebView under "Bridge", as the page's script would. The tests then check what follows: flight
 * frames written to a simulated drone, scripts evaluated back into the WebView, project files in
 * the save directory, and navigation. Each test's constructor returns home, connects the shared
 * drone and taps into the page, and Dispose returns home again. Every test therefore gets a fresh
 * page instance but the same drone.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using OBREVEL.Droid;
using Plugin.BLE.Simulated;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static OBREVEL.Tests.TestSupport;

namespace OBREVEL.Tests
{
    /// The block-programming page from the started app, its script played through the Bridge object.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Static, so one simulated drone is shared by all tests in this class, and each
        /// constructor connects it again.
        /// </summary>
        static readonly SimulatedDrone drone = new SimulatedDrone("AT66-PROG");
        readonly ProgramPage page;
        readonly Android.Webkit.WebView web;
        readonly JsBridge bridge;

        public ProgramTests()
        {
            StartedApp.Home();
            ControlTests.Connect(drone);
            StartedApp.Tap("programButton");
            page = (ProgramPage)StartedApp.Screen;
            // The bridge is reached through the native WebView behind the HybridWebView renderer,
            // so the calls below enter through the same interface the page's JavaScript uses.
            web = (Android.Webkit.WebView)AndroidPlatform.RendererOf(page.FindByName<HybridWebView>("webView")).NativeView;
            bridge = (JsBridge)web.JavascriptInterfaces["Bridge"];
        }

        public void Dispose() => StartedApp.Home();

        byte[] NextFlight() => ControlTests.NextFlight(drone);

        /// <summary>
        /// Only scripts evaluated after the count already seen are searched, so an earlier call of
        /// the same function cannot satisfy the wait. The first such match is returned.
        /// </summary>
        string ScriptAfter(int seen, string function)
        {
            WaitUntil(() => web.EvaluatedScripts.Skip(seen).Any(s => s.StartsWith($"window.{function}(")), function);
            return web.EvaluatedScripts.Skip(seen).First(s => s.StartsWith($"window.{function}("));
        }

        [Fact]
        public void PageMessagesFlyTheDroneAndTakeOffIsAPulse()
        {
            Assert.Equal("file:///android_asset/program/index.html", web.Url);
            bridge.SendMsgToApp("PROJECT_LOADED", "{}");
            WaitUntil(() => !page.maskView.IsVisible, "the mask gone");

            bridge.SendMsgToApp("SET_FLY_THROTTLE", "{\"Value\":200}");
            bridge.SendMsgToApp("SET_CROSS_KEY_DIR", "{\"Direction\":2,\"Value\":60}");
            bridge.SendMsgToApp("SET_CROSS_KEY_DIR", "{\"Direction\":1,\"Value\":70}");
            var frame = NextFlight();
            // Throttle sits high byte first in bytes 1-2, Direction 1 in bytes 5-6 and Direction 2
            // in bytes 7-8, so the tuple reads (200, 70, 60).
            Assert.Equal((200, 70, 60), (frame[1] << 8 | frame[2], frame[5] << 8 | frame[6], frame[7] << 8 | frame[8]));

            var seen = web.EvaluatedScripts.Count;
            Assert.Contains("\"throttle\":200", ScriptAfter(seen, "updateFlyData"));

            var before = drone.Write.Written.Count;
            bridge.SendMsgToApp("SET_FLY_TAKE_OFF", "{}");
            // Bit 0x80 of byte 11 marks take-off and is looked for only in frames written after
            // the message. After 300 ms the next frame must have it cleared, which makes take-off
            // a pulse rather than a held state.
            WaitUntil(() => drone.Write.Written.Skip(before).Any(f => (f[11] & 0x80) != 0), "the take-off pulse");
            System.Threading.Thread.Sleep(300);
            Assert.Equal(0, NextFlight()[11] & 0x80);

            // A throttle message with no Value leaves the last throttle of 200 in place, while
            // SEND_STOP puts it back to 128.
            bridge.SendMsgToApp("SET_FLY_THROTTLE", "{}");
            Assert.Equal(200, FlyControl.Current.SendData.Throttle);
            bridge.SendMsgToApp("SEND_STOP", "{}");
            Assert.Equal(128, FlyControl.Current.SendData.Throttle);
        }

        [Fact]
        public void AProjectIsSavedListedLoadedAndDeleted()
        {
            // The save event is subscribed before the message is sent, so a save that finishes at
            // once is not missed.
            var saved = WaitFor(EventName.SaveProject);
            bridge.SendMsgToApp("SAVE_PROJECT", "{\"name\":\"loop\",\"code\":\"<xml>it's</xml>\"}");
            WaitUntil(() => saved.IsCompleted, "the project saved");

            var seen = web.EvaluatedScripts.Count;
            bridge.SendMsgToApp("LOAD_MINE_PROJECTS", "{\"callback\":\"onList\"}");
            Assert.Contains("{\"name\":\"loop\",\"time\":", ScriptAfter(seen, "onList"));
            bridge.SendMsgToApp("LOAD_PROJECT", "{\"name\":\"loop\",\"callback\":\"onLoad\"}");
            // The apostrophe in the stored code comes back escaped as \' inside the single-quoted
            // script argument.
            Assert.Equal("window.onLoad('{\"data\":{\"code\":\"<xml>it\\'s</xml>\"}}')", ScriptAfter(seen, "onLoad"));

            bridge.SendMsgToApp("DELETE_PROJECT", "{\"name\":\"loop\"}");
            Assert.False(File.Exists(Path.Combine(page.saveDir, "loop.sb3")));

            // The failures the page's calls have: both throw, the files stay as they were.
            Assert.Throws<InvalidOperationException>(() => page.ParseJsCall(Call("DELETE_PROJECT", "{\"name\":\"loop\"}")));
            // A name with a parent-directory step is refused with ArgumentException when called
            // directly. Sent through the bridge, the lines after it check that no file landed in
            // the save directory or its parent.
            Assert.Throws<ArgumentException>(() => page.ParseJsCall(Call("SAVE_PROJECT", "{\"name\":\"../loop\",\"code\":\"x\"}")));
            bridge.SendMsgToApp("SAVE_PROJECT", "{\"name\":\"../loop\",\"code\":\"x\"}");
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(page.saveDir), "*.sb3"));
            Assert.Empty(Directory.GetFiles(page.saveDir));
        }

        /// <summary>
        /// Wraps a message name and its JSON as the option value ParseJsCall takes.
        /// </summary>
        static Microsoft.FSharp.Core.FSharpOption<object> Call(string name, string json) =>
            Microsoft.FSharp.Core.FSharpOption<object>.Some(Tuple.Create(name, json));

        /// <summary>
        /// The returned task is the continuation, so it completes only after the first event of
        /// that name has arrived and the subscription has been disposed.
        /// </summary>
        static System.Threading.Tasks.Task WaitFor(EventName name)
        {
            var done = new System.Threading.Tasks.TaskCompletionSource();
            IDisposable subscription = null;
            subscription = Common.RxPublisher.OnEvent.Subscribe(e => { if (e.name == name.ToString()) done.TrySetResult(); });
            return done.Task.ContinueWith(_ => subscription.Dispose());
        }

        [Fact]
        public void BothWaysBackReturnToTheEntrancePage()
        {
            // Both ways back are tried: the page's GO_BACK message, then the bridge's own GoBack
            // method on a newly opened page with its own bridge.
            bridge.SendMsgToApp("GO_BACK", "{}");
            WaitUntil(() => StartedApp.Screen is EntrancePage, "the entrance page");
            StartedApp.Tap("programButton");
            var bridgeAgain = (JsBridge)((Android.Webkit.WebView)AndroidPlatform.RendererOf(((ProgramPage)StartedApp.Screen).FindByName<HybridWebView>("webView")).NativeView).JavascriptInterfaces["Bridge"];
            bridgeAgain.GoBack();
            WaitUntil(() => StartedApp.Screen is EntrancePage, "the entrance page");
        }
    }
}
