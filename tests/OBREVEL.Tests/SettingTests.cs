/*
 * Exercises the settings page of the started app with a shared simulated drone, covering renaming
 * the drone and checking for and writing firmware fetched over HTTP. The firmware address comes
 * from the OBREVEL_FIRMWARE_SERVER environment variable. The constructor sets it to a Python
 * http.server that is started once, lazily, on a free loopback port over the stubs/firmware
 * folder. Dialogs are answered through AndroidPlatform after waiting for an alert with a given
 * title.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Plugin.BLE.Simulated;
using Plugin.Hud;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xamarin.Essentials;
using Xunit;
using static OBREVEL.Tests.TestSupport;

namespace OBREVEL.Tests
{
    /// The settings page from the started app, with the drone connected and the firmware server
    /// of stubs/firmware served on this machine.
    public class SettingTests : IDisposable
    {
        static readonly SimulatedDrone drone = new SimulatedDrone("AT66-SET");
        static readonly string firmwareDir = FindFirmware();
        /// <summary>
        /// Lazy, so the server process starts only on the first test construction and is then
        /// reused by every test here.
        /// </summary>
        static readonly Lazy<string> server = new Lazy<string>(StartServer);
        readonly SettingPage page;

        public SettingTests()
        {
            // Set again in every constructor because one test points it at a closed port.
            Environment.SetEnvironmentVariable("OBREVEL_FIRMWARE_SERVER", server.Value);
            StartedApp.Home();
            ControlTests.Connect(drone);
            StartedApp.Tap("settingButton");
            page = (SettingPage)StartedApp.Screen;
        }

        public void Dispose() => StartedApp.Home();

        /// <summary>
        /// Walks up from the test assembly's folder until it reaches the one holding OBREVEL.sln.
        /// </summary>
        static string FindFirmware()
        {
            var dir = Path.GetDirectoryName(typeof(SettingTests).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "OBREVEL.sln"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "firmware");
        }

        static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped at once so the
            // server can bind it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string StartServer()
        {
            var port = FreePort();
            var python = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory {firmwareDir}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // The Python process is killed when the test process exits, since nothing else stops
            // it.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => python.Kill();
            // Polls until a TCP connect succeeds, so the first firmware request does not race the
            // server start.
            WaitUntil(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, "the firmware server");
            return $"http://127.0.0.1:{port}/";
        }

        static AlertArguments Alert(string title)
        {
            // Waits ten seconds, twice the default, before taking the first alert with that title.
            WaitUntil(() => AndroidPlatform.Dialogs.OfType<AlertArguments>().Any(a => a.Title == title), title, 10);
            return AndroidPlatform.Dialogs.OfType<AlertArguments>().First(a => a.Title == title);
        }

        [Fact]
        public void RenamingTheDroneKeepsTheNameAndShowsIt()
        {
            WaitUntil(() => page.viewModel.Connection == "AT66-SET", "the drone's label");
            StartedApp.Tap("renameButton");
            WaitUntil(() => AndroidPlatform.Dialogs.OfType<PromptArguments>().Any(), "the prompt");
            // Dialogs.Single also requires the prompt to be the only dialog open.
            AndroidPlatform.Answer(AndroidPlatform.Dialogs.Single(), "Falcon");
            WaitUntil(() => page.viewModel.Connection == "Falcon", "the new label");
            // The name is stored in preferences under the drone's id. It is set back to empty so
            // later tests see the label AT66-SET again.
            Assert.Equal("Falcon", Preferences.Get(drone.Id.ToString(), ""));
            Preferences.Set(drone.Id.ToString(), "");
        }

        [Fact]
        public void TheServedFirmwareIsOfferedAndWrittenBlockByBlock()
        {
            var progress = new System.Collections.Generic.List<int>();
            using var _ = Common.RxPublisher.OnEvent.Subscribe(e =>
            {
                // Item1 of each progress message is collected under a lock, because the
                // subscription callback and the asserts below may run on different threads.
                if (e.name == EventName.UPDATE_PROGRESS.ToString()) lock (progress) progress.Add(((Tuple<int, float>)e.message.Value).Item1);
            });
            StartedApp.Tap("updateButton");
            AndroidPlatform.Answer(Alert(I18n.AskUpdateTitle), "yes");
            // By the time the confirmation is answered, the version label already names the served
            // file.
            Assert.Equal("Version 1.1 (at66-fw-1.1.bin)", page.versionLabel.Text);

            AndroidPlatform.Answer(Alert(I18n.FirmwareUpdateSuccessTitle), "yes");
            // The drone's image must equal the served file byte for byte, progress must reach 100,
            // and there must be one progress event per update frame the drone received.
            Assert.Equal(File.ReadAllBytes(Path.Combine(firmwareDir, "at66-fw-1.1.bin")), drone.Image);
            lock (progress) Assert.Equal(100, progress.Max());
            Assert.Equal(progress.Count, drone.UpdateFrames);
        }

        [Fact]
        public void ADroneThatStopsAnsweringFailsTheUpdate()
        {
            // With acknowledgements off, the update must end in the failure alert. The finally
            // block turns them back on because the drone is static and shared.
            drone.Acknowledges = false;
            try
            {
                StartedApp.Tap("updateButton");
                AndroidPlatform.Answer(Alert(I18n.AskUpdateTitle), "yes");
                AndroidPlatform.Answer(Alert(I18n.FirmwareUpdateFailedTitle), "yes");
            }
            finally
            {
                drone.Acknowledges = true;
            }
        }

        [Fact]
        public void AServerThatIsDownEndsTheCheckWithAToast()
        {
            // A port found free and left unbound, so the check cannot connect; the next
            // constructor restores the real server address.
            Environment.SetEnvironmentVariable("OBREVEL_FIRMWARE_SERVER", $"http://127.0.0.1:{FreePort()}/");
            StartedApp.Tap("updateButton");
            var hud = (ConsoleHud)CrossHud.Current;
            WaitUntil(() => hud.LastToast == I18n.FirmwareCheckingFailMsg, "the failure toast");
            // The failure ends in the toast alone, with no dialog left open.
            Assert.Empty(AndroidPlatform.Dialogs);
        }
    }
}
