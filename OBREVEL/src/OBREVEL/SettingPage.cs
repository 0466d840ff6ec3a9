/*
 * Runs the settings page: while it is shown, it follows connected-device changes and progress
 * events, handing each to SettingPageCallbacks, and drops both subscriptions when it hides.
 * Renaming prompts for a name and passes it on. The firmware check runs on a worker task.
 * ShowUpdateModal then shows the offered version and starts the update workflow, and StartUpdate
 * downloads the named image inside an F# async and hands the bytes to FirmwareStartAction.
 * SettingViewModel carries the connection text for binding, and BleHelper picks the name shown for
 * the connected drone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Reactive.Disposables;
using App.Firmware;
using Common;
using Common.Ble;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Hud;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OBREVEL
{
    /// Settings: which drone is connected, its name, and the firmware check and update.
    public class SettingPage : ContentPage
    {
        /// Where firmware.json and the images it names are served: the setting
        /// OBREVEL_FIRMWARE_SERVER, or the app's own server.
        internal static string FirmwareServer =>
            Environment.GetEnvironmentVariable("OBREVEL_FIRMWARE_SERVER") ?? "https://firmware.example/app/firmware/at66/";

        internal FSharpFunc<string, Unit> log = new SettingPageCallbacks.TagLogger("SettingPage");
        internal SettingViewModel viewModel = new SettingViewModel();
        internal Label versionLabel;
        /// <summary>
        /// Holds only the subscriptions made by the latest OnAppearing; it is null until the page
        /// first appears.
        /// </summary>
        CompositeDisposable disposeBag;

        public SettingPage()
        {
            // The XAML must be loaded before FindByName, or versionLabel would be null.
            this.LoadFromXaml(typeof(SettingPage));
            versionLabel = this.FindByName<Label>("versionLabel");
            // XAML bindings such as Connection resolve against this view model.
            BindingContext = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var ble = Ble.Current;
            // A new bag is made on each appearing, so each showing subscribes afresh after the
            // previous bag was disposed.
            disposeBag = new CompositeDisposable
            {
                ble.OnConnectedDevices.Subscribe(
                    devices => SettingPageCallbacks.ConnectionUpdateHandler(this, ble, devices),
                    e => SettingPageCallbacks.ConnectionErrorLogger(this, e)),
                RxPublisher.OnEvent.Subscribe(e => Device.BeginInvokeOnMainThread(() => SettingPageCallbacks.ProgressEventHandler(this, e))),
            };
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The null check covers a disappearing that comes before any appearing.
            disposeBag?.Dispose();
        }

        public void Back(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.Back);

        public void OnRenameClicked(object o, EventArgs e)
        {
            SettingPageCallbacks.PromptAndContinue(this, I18n.RenameDroneTitle, I18n.RenameDroneMsg,
                FuncConvert.FromAction<string>(name => SettingPageCallbacks.DeviceNameHandler(this, name)));
        }

        /// Asks the server for its firmware off the UI thread, which the answer's prompt needs.
        public void OnUpdateClicked(object o, EventArgs e)
        {
            CrossHud.Current.Show(I18n.FirmwareCheckingMsg);
            System.Threading.Tasks.Task.Run(() => SettingPageCallbacks.FirmwareCheckCommand(this));
        }

        /// Shows the firmware the server offers and asks whether to install it.
        internal void ShowUpdateModal(string version, string name)
        {
            // The label change is marshalled to the main thread so it works whichever thread calls
            // this method.
            Device.BeginInvokeOnMainThread(() => versionLabel.Text = $"{I18n.AppVersion} {version} ({name})");
            SettingPageCallbacks.StartUpdateWorkflow(this, name);
        }

        /// Downloads the image from the firmware server and updates the drone with it.
        internal void StartUpdate(string name)
        {
            SettingPageCallbacks.ScreenAwakeSetter();
            CrossHud.Current.Show(I18n.FirmwareDownloadMsg);
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Delay makes the download happen only when the async is started, not while
            // StartUpdate builds it.
            var update = builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ =>
            {
                byte[] image;
                try
                {
                    // The name is appended directly, so a server set through the environment must
                    // end in "/" like the default does.
                    image = new WebClient().DownloadData(FirmwareServer + name);
                }
                catch (Exception error)
                {
                    log.Invoke($"download err: {error.Message}");
                    RxPublisher.Publish(EventName.UPDATE_DOWNLOAD_FAIL.ToString());
                    // Zero ends the async normally, so a failed download is reported only through
                    // the event, and FirmwareStartAction is skipped.
                    return builder.Zero();
                }
                SettingPageCallbacks.FirmwareStartAction(image);
                return builder.Zero();
            }));
            // Passing null gives Start no cancellation token of its own.
            FSharpAsync.Start(SettingPageCallbacks.TryWithContinuation(this, update), null);
        }
    }

    /// The settings page's connection label.
    public class SettingViewModel : INotifyPropertyChanged
    {
        public string Connection { get; private set; } = I18n.Unconnected;

        public event PropertyChangedEventHandler PropertyChanged;

        public void UpdateConnection(string text)
        {
            // Marshalled so the bound label sees Connection change on the UI thread, whatever
            // thread reports the connection.
            Device.BeginInvokeOnMainThread(() =>
            {
                Connection = text;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Connection)));
            });
        }
    }

    public static class BleHelper
    {
        /// The devices connected now.
        public static List<IDevice> ConnectedDevices(Ble ble) => ble.OnConnectedDevices.Value;

        /// How the connected drone is shown: the name given to it here, else its own.
        public static string DroneDisplayName(Ble ble)
        {
            // The device matching the prefixes is preferred. Without one, the first connected
            // device is used, so at least one must be connected.
            var device = ble.GetConnected(AppConfig.BLE_DEVICE_PREFIXES)?.Value ?? ConnectedDevices(ble)[0];
            var newName = AppRecord.GetDroneNewName(device.Id.ToString());
            // An empty stored name counts as no name given, and the device's own name is shown.
            return newName == "" ? device.Name : newName;
        }
    }
}
