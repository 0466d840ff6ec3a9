using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using App.PadScan;
using Common;
using Common.Ble;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Hud;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OBREVEL
{
    /// The command pad scanner, over the page: lists the devices found whose names match the
    /// prefixes and connects the one chosen, asking first when another is connected.
    public class PadScanPage : PopupPage
    {
        /// How long a connect may take, in seconds.
        const int ConnectSeconds = 10;

        internal string[] scanPrefixes;
        internal FSharpRef<PadScanPage> @this;
        internal ListView padList;
        readonly ObservableCollection<IDevice> pads = new ObservableCollection<IDevice>();
        IDisposable discoveries;

        public PadScanPage(FSharpOption<string[]> scanPrefixes)
        {
            this.LoadFromXaml(typeof(PadScanPage));
            this.scanPrefixes = Operators.DefaultArg(scanPrefixes, AppConfig.BLE_PAD_PREFIXES);
            @this = new FSharpRef<PadScanPage>(this);
            padList = this.FindByName<ListView>("padList");
            padList.ItemsSource = pads;
        }

        internal void log(string message)
        {
            DLog.TagD("===>", "PadScanPage", message);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var matcher = new BleAdapters.BleWiring.AnyPrefixMatcher(scanPrefixes);
            // Ble hands on its live list, which the scan goes on changing: a copy is taken.
            discoveries = Ble.Current.OnDiscoveries.Select(ds => ds.ToList()).Subscribe(ds => Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var d in ds.Where(d => !string.IsNullOrEmpty(d.Name) && matcher.Invoke(d) && !pads.Contains(d))) pads.Add(d);
            }));
            Ble.Current.StartScan(null, FSharpOption<string[]>.Some(scanPrefixes));
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            discoveries?.Dispose();
            Ble.Current.StopScan();
        }

        void OnPadTapped(object sender, ItemTappedEventArgs e)
        {
            var pad = (IDevice)e.Item;
            var ble = Ble.Current;
            var current = ble.GetConnected(scanPrefixes);
            if (current == null)
            {
                Connect(pad);
                return;
            }
            // The prompt waits for its answer, so Delay keeps it off the UI thread that shows it: Start
            // runs it on a pool thread.
            FSharpAsync.Start(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new PadScanHandlers.ConnectContinuation(this, ble, current, pad)), null);
        }

        void OnCloseClicked(object sender, EventArgs e)
        {
            Dismiss();
        }

        /// Connects the pad: a toast and the scanner closes once it is connected, or a toast of the
        /// failure and the scanner stays.
        internal void Connect(IDevice device)
        {
            var ble = Ble.Current;
            log($"connect {device.Name}");
            Device.BeginInvokeOnMainThread(() => CrossHud.Current.Show(I18n.Connecting));
            ble.OnConnectedDevices
                .Where(new PadScanHandlers.ConnectedCheck(this, ble).Invoke)
                .Take(1)
                .Timeout(TimeSpan.FromSeconds(ConnectSeconds))
                .Subscribe(ds => Device.BeginInvokeOnMainThread(() => new PadScanHandlers.DevicesScannedHandler(this, ble).Invoke(ds)),
                           e => Device.BeginInvokeOnMainThread(() => new PadScanHandlers.ConnectErrorHandler(this).Invoke(e)));
            ble.Connect(device);
        }

        internal void Dismiss()
        {
            Device.BeginInvokeOnMainThread(() => PopupNavigation.Instance.PopAsync());
        }
    }
}
