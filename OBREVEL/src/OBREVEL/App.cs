/*
 * Sets up the app at start. It puts the entrance page inside a navigation page and calls Boot on
 * the drone and pad controls. It then wires the Bluetooth layer's connected-device stream to the
 * device saver and the icon handler, routes every bus event, and hooks the domain's unhandled
 * exceptions to a logger.
 */
using System;
using System.Reactive.Linq;
using App.Bridge;
using BleConnectionStatus;
using Common;
using Microsoft.FSharp.Core;
using Xamarin.Forms;

namespace OBREVEL
{
    public class App : Application
    {
        public App()
        {
            // Set before anything touches g.r.Router, which captures this navigation once.
            MainPage = new NavigationPage(new EntrancePage());
            var ble = Common.Ble.Ble.Current;
            FlyControl.Current.Boot();
            CommandPadControl.Current.Boot();
            // The drone connected is remembered, and the Bluetooth and battery icons follow it.
            ble.OnConnectedDevices.Where(Bridges.HasDevices.Invoke).Select(Bridges.FirstDevice.Invoke)
                .Where(Bridges.DevicePrefixFilter.Invoke).Subscribe(new Bridges.LastDeviceSaver("App").Invoke);
            var icons = new ConnectionStateReporter.ConnectedDeviceHandler
            {
                viewModel = PlaneInfoViewModel.Current,
                log = new ConnectionStateReporter.ScanTagLogger("ConnectionState"),
            };
            // Connected-device updates may arrive off the UI thread, so the icon handler, which
            // holds the view model, runs on the main thread.
            ble.OnConnectedDevices.Subscribe(ds => Device.BeginInvokeOnMainThread(() => icons.Invoke(ds)));
            // Every event published on the bus goes through the route action.
            RxPublisher.OnEvent.Subscribe(Bridges.RouteEventAction.Invoke);
            new Bridges.UnhandledExceptionSubscriber(AppDomain.CurrentDomain).Invoke(
                new Bridges.UnhandledExceptionHandlerFactory().Invoke(
                    FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>>.FromConverter(
                        sender => new Bridges.UnhandledExceptionLogger("App"))));
        }
    }
}
