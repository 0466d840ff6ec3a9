/*
 * Checks the location permission each time the page appears, then starts a BLE scan through the
 * view model. When a listed device is tapped, it connects to it; if the view model already holds a
 * device in DevList, the user is asked first, and on confirm that device is disconnected. Once a
 * connection starts, the Ble.Current scan stream is watched for a connected device matching
 * scanPrefixes. The first match stops the scan and pushes a ReadPage that shares the same view
 * model. If the stream completes with no match, a failure toast is shown.
 */
using Common;
using Common.Ble;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Hud;
using Plugin.Hud.Abstractions;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;

namespace OBREVEL
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanPage : ContentPage
    {
        /// <summary>
        /// This constructor leaves viewModel and scanPrefixes null; the two-argument constructor
        /// chains here and then fills both fields.
        /// </summary>
        public ScanPage()
        {
            InitializeComponent();
        }

        internal ScanViewModel viewModel;
        internal string[] scanPrefixes;

        /// With no view model or prefixes given, a new view model and the drone prefixes.
        public ScanPage(ScanViewModel viewModel, string[] scanPrefixes) : this()
        {
            this.viewModel = viewModel ?? new ScanViewModel();
            this.scanPrefixes = scanPrefixes ?? AppConfig.BLE_DEVICE_PREFIXES;
            BindingContext = this.viewModel;
        }

        void OnDeviceTapped(object sender, ItemTappedEventArgs e)
        {
            // The cast assumes every list item is a ScannedDeviceInfo.
            ConnectDevice(((ScannedDeviceInfo)e.Item).Device);
        }

        /// <summary>
        /// The converter returns null, which is how F# represents unit to C#.
        /// </summary>
        FSharpFunc<string, Microsoft.FSharp.Core.Unit> log =
            FSharpFunc<string, Microsoft.FSharp.Core.Unit>.FromConverter(
                (string s) => { DLog.TagD("===>", "ScanPage", s); return null; });

        protected override void OnAppearing()
        {
            log.Invoke("prompt location ......");
            // StartImmediate begins the async on the calling thread, which here is the UI thread.
            FSharpAsync.StartImmediate(checkLocationAsync(null), null);
        }

        FSharpAsync<Microsoft.FSharp.Core.Unit> checkLocationAsync(Microsoft.FSharp.Core.Unit unitVar)
        {
            // Blocking on .Result makes the status known before the branch below.
            var perm = Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>().Result;
            log.Invoke($"current permission { perm.ToString() }");

            if (perm.HasFlag(PermissionStatus.Granted))
            {
                log.Invoke("location enabled ok, start scan …………………………");
                StartScan();

                // The work has already run synchronously, so an empty completed async is returned.
                return DefaultAsyncBuilder.Zero();
            }

            log.Invoke("location permission not granted");

            // The permission request is marshalled to the main thread, and its continuation starts
            // the scan whatever the user answered.
            Device.InvokeOnMainThreadAsync(() =>
            {
                Permissions.RequestAsync<Permissions.LocationWhenInUse>()
                    .ContinueWith<Microsoft.FSharp.Core.Unit>(t =>
                    {
                        log.Invoke($"user permission: { t.Result.ToString() }");
                        StartScan();
                        return null;
                    });
            });

            return DefaultAsyncBuilder.Zero();
        }

        internal void ConnectDevice(IDevice dev)
        {
            viewModel.StartScan(null);
            // A null DevList means no device is held, so the connection starts without a prompt.
            if (viewModel.DevList == null)
            {
                StartConnect(dev);
                return;
            }

            var askAndReconnect =
                FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpAsync<Microsoft.FSharp.Core.Unit>>.FromConverter((_) => 
                {
                    // Waits on the main-thread alert with .Result: Start below runs this on a pool thread.
                    var task = Device.InvokeOnMainThreadAsync(() => DisplayAlert(I18n.AlreadyConnTitle, I18n.AlreadyConnMsg, I18n.Confirm, I18n.Cancel));
                    // On cancel, nothing is disconnected and no connection is started.
                    if (task.Result)
                    {
                        CrossHud.Current.Show(I18n.Connecting, -1f, MaskType.Gradient, true, null, null, null, null);
                        Ble.Current.Disconnect(viewModel.DevList.Value);
                        // This one-second pause separates the disconnect from the new connection
                        // attempt.
                        Task.Delay(new TimeSpan(0, 0, 1)).Wait();
                        Device.InvokeOnMainThreadAsync(() => StartConnect(dev));
                        return DefaultAsyncBuilder.Zero();
                    }
                    else
                    {
                        return DefaultAsyncBuilder.Zero();
                    }
                });
            // Delay keeps askAndReconnect off the UI thread: Start runs it on a pool thread, where the prompt is
            // awaited and, on confirm, the old device is disconnected and a one-second pause has run.
            FSharpAsync.Start(DefaultAsyncBuilder.Delay(askAndReconnect), null);
        }

        void StartConnect(IDevice dev)
        {
            CrossHud.Current.Show(I18n.ConnectingDetail, -1f, MaskType.Gradient, true, null, null, null, null);

            // SelectedDevice is set before StartConnectAsync, so the connection targets the tapped
            // device. Its outcome is observed through the scan stream below.
            viewModel.SelectedDevice = dev;
            viewModel.StartConnectAsync();

            var ble = Ble.Current;
            var connected = false;
            // Each scan event checks for a connected device matching scanPrefixes and navigates on
            // the first match only; the completion handler treats a scan that ends with no match as
            // a failed connect.
            ble.Scan()
                .Where(_ => ble.GetConnected(scanPrefixes) != null)
                .Take(1)
                .Subscribe(_ =>
                {
                    // This flag stops the completion handler from reporting a failure after a
                    // successful match.
                    connected = true;
                    log.Invoke($"device connected {ble.GetConnected(scanPrefixes).Value.Name}");
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CrossHud.Current.Dismiss();
                        Nav();
                    });
                },
                () =>
                {
                    if (connected) return;
                    CrossHud.Current.Dismiss();
                    CrossHud.Current.ShowToast(I18n.ConnFailed, MaskType.Black, ToastPosition.Bottom, TimeSpan.FromSeconds(1.5), null, null);
                });
        }

        void Nav()
        {
            // Scanning is stopped before ReadPage is pushed. That page receives this same view
            // model, wrapped in a new NavigationPage.
            this.viewModel.StopScan();
            CrossHud.Current.Dismiss();
            Device.BeginInvokeOnMainThread(() =>
              this.Navigation.PushAsync(new NavigationPage(new ReadPage(this.viewModel))));
        }

        void StartScan()
        {
            // StartScan can be reached from a permission continuation that runs off the UI thread,
            // so the call is posted to the main thread.
            Device.BeginInvokeOnMainThread(() => viewModel.StartScan(null));
        }
    }
}
