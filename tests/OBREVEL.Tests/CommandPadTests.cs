/*
 * Drives the command pad page of the started app through its web view's JavaScript bridge, as the
 * page's script would. The flow is: choose a simulated pad from the scanner popup, send TRIAL
 * write commands, and check that pad notifications are logged. It then swaps in a second pad after
 * a confirmation alert and answers the reconnect prompt each time the connected pad goes. A second
 * test checks the write-command parser and the hex helpers on their own.
 */
using System;
using System.IO;
using System.Linq;
using Common;
using Common.Ble;
using Common.Models;
using OBREVEL.Droid;
using Plugin.BLE.Simulated;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static OBREVEL.Tests.TestSupport;

namespace OBREVEL.Tests
{
    /// The command pad page from the started app, with a simulated pad in range.
    public class CommandPadTests
    {
        [Fact]
        public void ThePadIsChosenFromTheScannerWrittenToHeardAndMissedWhenGone()
        {
            StartedApp.Home();
            // Empties the radio before the pads are added, so the scanner's list fills only with
            // devices added by this test.
            foreach (var device in SimulatedRadio.Instance.InRange) SimulatedRadio.Instance.Remove(device);
            var pad = new SimulatedPad("OrderCard-T1");
            SimulatedRadio.Instance.Add(pad);
            StartedApp.Tap("commandPadButton");
            var page = (CommandPadPage)StartedApp.Screen;
            // Reaches the native WebView behind the page's HybridWebView, whose JavaScript
            // interface named Bridge takes messages as the page's script would send them.
            var web = (Android.Webkit.WebView)AndroidPlatform.RendererOf(page.FindByName<HybridWebView>("webview")).NativeView;
            var bridge = (JsBridge)web.JavascriptInterfaces["Bridge"];

            bridge.SendMsgToApp("OPEN_SCANNER", "{}");
            AndroidPlatform.WaitIdle();
            var scanner = Assert.IsType<PadScanPage>(PopupNavigation.Instance.PopupStack.Last());
            // The pad list fills as the scan finds devices, so the test polls it on the UI thread
            // before tapping the pad's row.
            WaitUntil(() => AndroidPlatform.Invoke(() => ((System.Collections.IList)scanner.padList.ItemsSource).Contains(pad)), "the pad listed");
            var index = AndroidPlatform.Invoke(() => ((System.Collections.IList)scanner.padList.ItemsSource).IndexOf(pad));
            AndroidPlatform.Invoke(() => scanner.padList.NotifyRowTapped(index, null));
            WaitUntil(() => AndroidPlatform.Invoke(() => PopupNavigation.Instance.PopupStack.Count == 0), "the scanner closed");
            // Choosing the pad connects it, and the page learns of this through a script call
            // carrying {"data":true}.
            WaitUntil(() => web.EvaluatedScripts.LastOrDefault()?.Contains("updatePadConnection('{\"data\":true}')") == true, "the page told");

            bridge.SendMsgToApp("TRIAL", "{\"name\":\"forward\",\"values\":\"a5 01 02\"}");
            // A single TRIAL message leads to ten writes; the pause afterwards shows that no
            // eleventh write follows.
            WaitUntil(() => pad.Write.Written.Count == 10, "ten writes");
            System.Threading.Thread.Sleep(150);
            Assert.Equal(10, pad.Write.Written.Count);
            // Every write carries the bytes parsed from the hex string "a5 01 02".
            Assert.All(pad.Write.Written, bytes => Assert.Equal(new byte[] { 0xa5, 0x01, 0x02 }, bytes));
            // Values that are not hex leave the write count unchanged.
            bridge.SendMsgToApp("TRIAL", "{\"name\":\"forward\",\"values\":\"zz\"}");
            System.Threading.Thread.Sleep(150);
            Assert.Equal(10, pad.Write.Written.Count);

            // Standard error is replaced by a StringWriter and restored in finally, so the pad's
            // notification can be read from the log.
            var error = Console.Error;
            var heard = new StringWriter();
            Console.SetError(heard);
            try { pad.Notify.Notify(new byte[] { 0x01, 0x02, 0xff }); }
            finally { Console.SetError(error); }
            Assert.Contains("PadParser: pad data: 01 02 ff", heard.ToString());

            // A second pad chosen while the first is connected: asked, and on yes swapped.
            var second = new SimulatedPad("OrderCard-T2");
            SimulatedRadio.Instance.Add(second);
            bridge.SendMsgToApp("OPEN_SCANNER", "{}");
            AndroidPlatform.WaitIdle();
            scanner = Assert.IsType<PadScanPage>(PopupNavigation.Instance.PopupStack.Last());
            WaitUntil(() => AndroidPlatform.Invoke(() => ((System.Collections.IList)scanner.padList.ItemsSource).Contains(second)), "the second pad listed");
            index = AndroidPlatform.Invoke(() => ((System.Collections.IList)scanner.padList.ItemsSource).IndexOf(second));
            // Posted rather than invoked, so the test goes on to wait for, and answer, the alert
            // that the tap raises.
            AndroidPlatform.Post(() => scanner.padList.NotifyRowTapped(index, null));
            WaitUntil(() => AndroidPlatform.Dialogs.OfType<AlertArguments>().Any(a => a.Title == I18n.DevConnTitle), "the already-connected alert");
            // Answering yes connects the second pad and drops the first, as the next two asserts
            // check.
            AndroidPlatform.Answer(AndroidPlatform.Dialogs.Single(), "yes");
            WaitUntil(() => AndroidPlatform.Invoke(() => PopupNavigation.Instance.PopupStack.Count == 0), "the scanner closed");
            Assert.True(Ble.Current.IsConnected(new[] { "OrderCard-T2" }));
            Assert.False(Ble.Current.IsConnected(new[] { "OrderCard-T1" }));

            SimulatedRadio.Instance.Remove(pad);
            SimulatedRadio.Instance.Remove(second);
            WaitUntil(() => AndroidPlatform.Dialogs.OfType<AlertArguments>().Any(a => a.Title == I18n.CommandPadUnconnectedTitle), "the reconnect prompt");
            AndroidPlatform.Answer(AndroidPlatform.Dialogs.Single(), "no");
            // Reads the page's private isAsking flag by reflection; waiting until it clears means
            // the next loss finds no question still open.
            var asking = typeof(CommandPadPage).GetField("isAsking", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            WaitUntil(() => !(bool)asking.GetValue(page), "the answer taken in");

            // Asked again when the pad, back and connected, goes once more.
            SimulatedRadio.Instance.Add(pad);
            Ble.Current.Connect(pad);
            WaitUntil(() => Ble.Current.IsConnected(new[] { "OrderCard-T1" }), "the pad back");
            SimulatedRadio.Instance.Remove(pad);
            WaitUntil(() => AndroidPlatform.Dialogs.OfType<AlertArguments>().Any(a => a.Title == I18n.CommandPadUnconnectedTitle), "the reconnect prompt again");
            AndroidPlatform.Answer(AndroidPlatform.Dialogs.Single(), "no");
            StartedApp.Home();
        }

        [Fact]
        public void PadCommandsAndHexReadGoodInputAndRefuseBad()
        {
            // Hex digits are read in either case: "A501ff" gives a5 01 ff.
            Assert.Equal(new byte[] { 0xa5, 0x01, 0xff }, CmdPadSendData.ParseWriteCmd("{\"name\":\"x\",\"values\":\"A501ff\"}"));
            // A command with no values is refused with a FormatException; text that is not JSON at
            // all fails in the JSON reader instead.
            Assert.Throws<FormatException>(() => CmdPadSendData.ParseWriteCmd("{\"name\":\"x\"}"));
            Assert.Throws<FormatException>(() => CmdPadSendData.ParseWriteCmd("{\"values\":\"a5g1\"}"));
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => CmdPadSendData.ParseWriteCmd("a501"));
            // ToHexStr writes lower case with no separators; FromHexStr accepts a space and upper
            // case, and refuses an odd number of digits.
            Assert.Equal("00a5ff", new byte[] { 0x00, 0xa5, 0xff }.ToHexStr());
            Assert.Equal(new byte[] { 0x00, 0xa5 }, "00 A5".FromHexStr());
            Assert.Throws<FormatException>(() => "a5f".FromHexStr());
        }
    }
}
