using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using App.Entrance;
using Common.Ble;
using Microsoft.FSharp.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OBREVEL
{
    /// The first page: one button for each place the app goes, and the Bluetooth icon. It connects
    /// the remembered drone by itself on start, and again after a lost connection.
    public class EntrancePage : ContentPage
    {
        /// How long one auto-connect scan looks for the remembered drone, in seconds.
        const int AutoConnectSeconds = 5;

        internal FSharpFunc<string, Unit> log = new EntranceHandlers.LogTagFunc("EntrancePage");
        internal FSharpOption<IDisposable> popDisposable;
        internal FSharpOption<IDisposable> scanDisposable;
        internal FSharpOption<IDisposable> reconnectDisposable;
        readonly FSharpRef<EntrancePage> self;

        public EntrancePage()
        {
            this.LoadFromXaml(typeof(EntrancePage));
            self = new FSharpRef<EntrancePage>(this);
            Ble.Current.OnConnectionError.Subscribe(new EntranceHandlers.DeviceLostHandler { Page = this, PageRef = self }.Invoke);
            AutoConnect();
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent is NavigationPage nav && popDisposable == null)
            {
                var handler = new EntranceHandlers.EventHandlerFactory().Invoke(
                    FSharpFunc<object, FSharpFunc<NavigationEventArgs, Unit>>.FromConverter(sender =>
                        FuncConvert.FromAction<NavigationEventArgs>(new EntranceHandlers.EntrancePopHandler { Page = this, PageRef = self }.Invoke)));
                new EntranceHandlers.PoppedAdder(nav).Invoke(handler);
                popDisposable = FSharpOption<IDisposable>.Some(Disposable.Create(() => new EntranceHandlers.PoppedRemover(nav).Invoke(handler)));
            }
        }

        /// Scans for the remembered drone and connects it once found; with none remembered, or a
        /// drone connected already, does nothing.
        internal void AutoConnect()
        {
            var lastId = AppRecord.LastDeviceId;
            if (string.IsNullOrEmpty(lastId) || FlyControl.Current.IsDeviceConnected) return;
            var lastGuid = Guid.Parse(lastId);
            var ble = Ble.Current;
            StopScan();
            log.Invoke($"auto connect {lastGuid}");
            // Started first: it empties the list of the last scan, which the subscription then sees.
            ble.StartScan(FSharpOption<int>.Some(AutoConnectSeconds), null);
            scanDisposable = FSharpOption<IDisposable>.Some(ble.OnDiscoveries
                .Where(new EntranceHandlers.ListContainsIdMatcher(lastGuid).Invoke)
                .Select(new EntranceHandlers.DeviceFinder(lastGuid).Invoke)
                .Take(1)
                .Timeout(TimeSpan.FromSeconds(AutoConnectSeconds))
                .Subscribe(new EntranceHandlers.DeviceFoundHandler { Page = this, BleService = ble }.Invoke,
                           new EntranceHandlers.AutoConnectErrorHandler { Page = this }.Invoke));
        }

        internal void StopScan()
        {
            if (scanDisposable != null)
            {
                scanDisposable.Value.Dispose();
                scanDisposable = null;
            }
            Ble.Current.StopScan();
        }

        /// Tries to connect the remembered drone now and every few seconds after, until stopped.
        internal void StartReconnect()
        {
            StopReconnect();
            reconnectDisposable = FSharpOption<IDisposable>.Some(Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(AutoConnectSeconds + 1))
                .Subscribe(new EntranceHandlers.AutoConnectTimerHandler { Page = this }.Invoke));
        }

        internal void StopReconnect()
        {
            if (reconnectDisposable != null)
            {
                reconnectDisposable.Value.Dispose();
                reconnectDisposable = null;
            }
        }

        public void OnControlClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EntranceToControl);

        public void OnGameClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EntranceToGameLevel);

        public void OnProgramClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EntranceToProgram);

        public void OnCommandPadClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EntranceToCommandPad);

        public void OnSettingClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EnterSetting);

        public void OnBleClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.OpenScan);
    }
}
