using System.Diagnostics;
using System.IO;
using System.Linq;
using Common.Ble;
using Plugin.BLE.Simulated;
using Xamarin.Forms;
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
            StartedApp.Publish(EventName.Back);
            Assert.IsType<EntrancePage>(StartedApp.Screen);

            StartedApp.Publish(EventName.OpenScan);
            StartedApp.Publish(EventName.ScanToEntrance);
            Assert.IsType<EntrancePage>(StartedApp.Screen);

            StartedApp.Publish(EventName.LevelPassed);
            Assert.IsType<EntrancePage>(StartedApp.Screen);
        }

        [Fact]
        public void TheScanPageListsTheDroneOnceAndChoosingItConnects()
        {
            var drone = new SimulatedDevice("AT66_PICK");
            var other = new SimulatedDevice("SPEAKER_2");
            SimulatedRadio.Instance.Add(drone);
            SimulatedRadio.Instance.Add(other);
            StartedApp.Home();
            StartedApp.Publish(EventName.OpenScan);
            var list = AndroidPlatform.Invoke(() => StartedApp.Screen.FindByName<ListView>("deviceList"));
            System.Collections.Generic.List<string> names = null;
            WaitUntil(() => (names = AndroidPlatform.Invoke(() => ((ScanViewModel)list.BindingContext).ScannedDevices.Select(d => d.Name).ToList())).Contains("AT66_PICK"), "the drone listed");
            Assert.Single(names, "AT66_PICK");
            Assert.DoesNotContain("SPEAKER_2", names);

            var index = names.IndexOf("AT66_PICK");
            AndroidPlatform.Invoke(() => list.NotifyRowTapped(index, null));
            WaitUntil(() => StartedApp.Screen is ReadPage, "the read page");
            Assert.True(Ble.Current.IsConnected(new[] { "AT66_PICK" }));
            Ble.Current.Disconnect(drone);
            SimulatedRadio.Instance.Remove(drone);
            SimulatedRadio.Instance.Remove(other);
        }

        [Fact]
        public void TheHostStartsTheAppAndATapChangesThePage()
        {
            var host = new ProcessStartInfo("dotnet", "AndroidHost.dll")
            {
                WorkingDirectory = Path.GetDirectoryName(typeof(StartTests).Assembly.Location),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            host.Environment["OBREVEL_PREFS_DIR"] = Path.Combine(Path.GetTempPath(), "obrevel-host-test");
            host.Environment["OBREVEL_BLE_DEVICES"] = "AT66_HOST";
            using var process = Process.Start(host);
            process.StandardInput.WriteLine("tap bleButton");
            process.StandardInput.WriteLine("quit");
            var shown = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            var afterTap = shown.Substring(shown.IndexOf("> tap bleButton"));
            Assert.Contains("=== EntrancePage", shown);
            Assert.Contains("=== ScanPage", afterTap);
            Assert.Contains("AT66_HOST", afterTap);
        }
    }
}
