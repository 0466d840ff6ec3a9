/*
 * Checks start-up and navigation of the whole app. It covers the page shown for each navigation
 * event, the scan page's filtering and connecting, swapping drones, reconnecting a lost drone, and
 * a separate AndroidHost process driven by text commands. Simulated devices are added to the
 * process-wide SimulatedRadio and removed by the tests that add them. Pages are reached by tapping
 * named buttons or by publishing EventName values through StartedApp, which waits for the UI to go
 * idle after each. The host test runs the app twice over one preference folder, so the second run
 * sees what the first remembered.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common.Ble;
using Plugin.Hud;
using Plugin.BLE.Simulated;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static OBREVEL.Tests.TestSupport;

namespace OBREVEL.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartedAppShowsTheEntrancePageAndRoutesNavigationEvents()
        {
            StartedApp.Home();
            Assert.IsType<EntrancePage>(StartedApp.Screen);

            StartedApp.Tap("bleButton");
            Assert.IsType<ScanPage>(StartedApp.Screen);
            // Back from the scan page returns to the entrance page.
            StartedApp.Publish(EventName.Back);
            Assert.IsType<EntrancePage>(StartedApp.Screen);

            // OpenScan followed at once by ScanToEntrance must land on the entrance page again.
            StartedApp.Publish(EventName.OpenScan);
            StartedApp.Publish(EventName.ScanToEntrance);
            Assert.IsType<EntrancePage>(StartedApp.Screen);

            // LevelPassed published while on the entrance page leaves it in place.
            StartedApp.Publish(EventName.LevelPassed);
            Assert.IsType<EntrancePage>(StartedApp.Screen);

            // The battery subject keeps its latest value, read back through Value.
            PlaneInfo.Current.Battery.OnNext(40);
            Assert.Equal(40, PlaneInfo.Current.Battery.Value);

            // Each tuple gives the event, its message and the page type expected. Only the
            // game-level event carries a message, the level number 3, which the game page must
            // then hold.
            var pages = new (EventName, object, System.Type)[]
            {
                (EventName.EntranceToControl, null, typeof(ControlPage)),
                (EventName.EntranceToGameLevel, null, typeof(GameLevelPage)),
                (EventName.GameLevelToGame, 3, typeof(GamePage)),
                (EventName.EntranceToProgram, null, typeof(ProgramPage)),
                (EventName.EntranceToCommandPad, null, typeof(CommandPadPage)),
                (EventName.EnterSetting, null, typeof(SettingPage)),
            };
            foreach (var (name, message, page) in pages)
            {
                StartedApp.Publish(name, message);
                var shown = StartedApp.Screen;
                Assert.IsType(page, shown);
                if (shown is GamePage game) Assert.Equal(3, game.level);
                // Back after each page brings the entrance page back before the next event is
                // published.
                StartedApp.Publish(EventName.Back);
                Assert.IsType<EntrancePage>(StartedApp.Screen);
            }
        }

        [Fact]
        public void TheScanPageListsTheDroneOnceAndChoosingItConnects()
        {
            // Both devices are advertised, but only AT66_PICK should be listed, which shows that
            // the SPEAKER_2 name is filtered out.
            var drone = new SimulatedDevice("AT66_PICK");
            var other = new SimulatedDevice("SPEAKER_2");
            SimulatedRadio.Instance.Add(drone);
            SimulatedRadio.Instance.Add(other);
            StartedApp.Home();
            StartedApp.Publish(EventName.OpenScan);
            var list = AndroidPlatform.Invoke(() => StartedApp.Screen.FindByName<ListView>("deviceList"));
            System.Collections.Generic.List<string> names = null;
            // The list is read on the UI thread through Invoke, and the assignment inside the
            // lambda keeps the last list read for the asserts that follow.
            WaitUntil(() => (names = AndroidPlatform.Invoke(() => ((ScanViewModel)list.BindingContext).ScannedDevices.Select(d => d.Name).ToList())).Contains("AT66_PICK"), "the drone listed");
            // Checks that the drone appears exactly once, not once per time the scan reports it.
            Assert.Single(names, "AT66_PICK");
            Assert.DoesNotContain("SPEAKER_2", names);

            var index = names.IndexOf("AT66_PICK");
            // Tapping the row connects the drone and opens the read page, and its id is stored as
            // the last device.
            AndroidPlatform.Invoke(() => list.NotifyRowTapped(index, null));
            WaitUntil(() => StartedApp.Screen is ReadPage, "the read page");
            Assert.True(Ble.Current.IsConnected(new[] { "AT66_PICK" }));
            // ble_01.png is the icon expected once a drone is connected.
            WaitUntil(() => PlaneInfoViewModel.Current.BleImage == "ble_01.png", "the connected icon");
            Assert.Equal(drone.Id.ToString(), AppRecord.LastDeviceId);

            // A second drone chosen while the first is connected: asked, and on yes swapped.
            var second = new SimulatedDevice("AT66_SWAP");
            SimulatedRadio.Instance.Add(second);
            StartedApp.Publish(EventName.Back);
            list = AndroidPlatform.Invoke(() => StartedApp.Screen.FindByName<ListView>("deviceList"));
            WaitUntil(() => (names = AndroidPlatform.Invoke(() => ((ScanViewModel)list.BindingContext).ScannedDevices.Select(d => d.Name).ToList())).Contains("AT66_SWAP"), "the second drone listed");
            index = names.IndexOf("AT66_SWAP");
            // Post does not wait for the tap handler to return, so the test can go on to answer
            // the alert the tap opens.
            AndroidPlatform.Post(() => list.NotifyRowTapped(index, null));
            WaitUntil(() => AndroidPlatform.Dialogs.OfType<AlertArguments>().Any(a => a.Title == I18n.AlreadyConnTitle), "the already-connected alert");
            // Answering yes swaps drones: the new one connects and the first is let go.
            AndroidPlatform.Answer(AndroidPlatform.Dialogs.Single(), "yes");
            WaitUntil(() => StartedApp.Screen is ReadPage && Ble.Current.IsConnected(new[] { "AT66_SWAP" }), "the second drone connected");
            Assert.False(Ble.Current.IsConnected(new[] { "AT66_PICK" }));
            StartedApp.Publish(EventName.Back);
            Assert.IsType<ScanPage>(StartedApp.Screen);

            // The first back again, while the second is swapped out: shown once, and no failure told.
            CrossHud.Current.ShowToast("");
            index = names.IndexOf("AT66_PICK");
            AndroidPlatform.Post(() => list.NotifyRowTapped(index, null));
            WaitUntil(() => AndroidPlatform.Dialogs.OfType<AlertArguments>().Any(a => a.Title == I18n.AlreadyConnTitle), "the already-connected alert");
            AndroidPlatform.Answer(AndroidPlatform.Dialogs.Single(), "yes");
            // Once the second drone is let go, it is connected again by hand while the first
            // drone's connection is being made. The asserts after check that this still ends with
            // the first drone connected and no connection-failed toast.
            WaitUntil(() => !Ble.Current.IsConnected(new[] { "AT66_SWAP" }), "the second drone let go");
            Ble.Current.Connect(second);
            WaitUntil(() => StartedApp.Screen is ReadPage && Ble.Current.IsConnected(new[] { "AT66_PICK" }), "the first drone connected");
            // WaitIdle lets any pending toast be shown before the last toast is read.
            AndroidPlatform.WaitIdle();
            Assert.NotEqual(I18n.ConnFailed, ((ConsoleHud)CrossHud.Current).LastToast);
            StartedApp.Publish(EventName.Back);
            Assert.IsType<ScanPage>(StartedApp.Screen);
            // Both drones are disconnected and all three devices removed, because the radio is
            // shared with later tests.
            Ble.Current.Disconnect(drone);
            Ble.Current.Disconnect(second);
            SimulatedRadio.Instance.Remove(drone);
            SimulatedRadio.Instance.Remove(other);
            SimulatedRadio.Instance.Remove(second);
        }

        [Fact]
        public void ALostDroneIsConnectedAgainAndNoRememberedDroneStartsNoScan()
        {
            StartedApp.Home();
            var entrance = (EntrancePage)StartedApp.Screen;
            var drone = new SimulatedDrone("AT66-BACK");
            ControlTests.Connect(drone);
            // Connecting stores the drone's id as the last device id.
            WaitUntil(() => AppRecord.LastDeviceId == drone.Id.ToString(), "the drone remembered");

            // The link is dropped from the radio side, and the wait passes only when the app
            // connects the drone again by itself. StopReconnect then halts that before the drone
            // is removed.
            SimulatedRadio.Instance.LoseConnection(drone);
            WaitUntil(() => Ble.Current.IsConnected(new[] { "AT66-BACK" }), "the drone connected again");
            entrance.StopReconnect();
            Ble.Current.Disconnect(drone);
            SimulatedRadio.Instance.Remove(drone);

            // With no remembered id, AutoConnect must start no scan. StopScan runs first so that a
            // scan left from earlier does not count.
            AppRecord.LastDeviceId = "";
            entrance.StopScan();
            entrance.AutoConnect();
            Assert.Null(entrance.scanDisposable);
        }

        /// <summary>
        /// Runs the app in a separate AndroidHost process with the given preference folder and two
        /// simulated devices. It writes each command line and a final quit to standard input, then
        /// returns everything printed once the process exits.
        /// </summary>
        static string RunHost(string prefs, params string[] lines)
        {
            var host = new ProcessStartInfo("dotnet", "AndroidHost.dll")
            {
                WorkingDirectory = Path.GetDirectoryName(typeof(StartTests).Assembly.Location),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            host.Environment["OBREVEL_PREFS_DIR"] = prefs;
            host.Environment["OBREVEL_BLE_DEVICES"] = "AT66-HOST,SPEAKER";
            using var process = Process.Start(host);
            foreach (var line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.WriteLine("quit");
            var shown = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return shown;
        }

        [Fact]
        public void TheHostStartsTheAppATapChangesThePageAndTheNextStartReconnects()
        {
            // A fresh folder per run, shared by both starts below, so only this test's first start
            // decides what the second start remembers.
            var prefs = Path.Combine(Path.GetTempPath(), "obrevel-host-test-" + System.Guid.NewGuid());
            var shown = RunHost(prefs, "tap bleButton", "wait 200", "tap AT66-HOST", "wait 300", "back", "back");

            // The first screen dump, marked by ===, must be the entrance page.
            Assert.StartsWith("=== EntrancePage", shown.Substring(shown.IndexOf("===")));
            // Before the first tap, the Bluetooth icon is ble_02.png, as no drone is connected
            // yet.
            Assert.Contains("ble_02.png", shown.Substring(0, shown.IndexOf("> tap bleButton")));
            var afterTap = shown.Substring(shown.IndexOf("> tap bleButton"));
            Assert.Contains("=== ScanPage", afterTap);
            // AT66-HOST must appear as a whole row of the device list, ending the line.
            Assert.Contains("[ListView deviceList] AT66-HOST" + System.Environment.NewLine, afterTap);
            Assert.Contains("=== ReadPage", afterTap);
            // After the last back, the icon is ble_01.png, the connected icon.
            Assert.Contains("ble_01.png", shown.Substring(shown.LastIndexOf("> back")));

            var restarted = RunHost(prefs);
            // Started again over the same preferences with no commands, the app must show the
            // connected icon, so it reconnected to the drone remembered by the first run.
            Assert.Contains("[ImageButton bleButton] ble_01.png", restarted);
        }
    }
}
