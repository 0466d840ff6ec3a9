/*
 * Tracks Bluetooth LE devices through Plugin.BLE. The constructor subscribes to the manager's
 * state events and to the adapter's discovery, connect, disconnect and connection-lost events, and
 * each handler calls back into this object. Discovered devices gather in one list, deduplicated by
 * Id, and are pushed to subjects and events. Connects and disconnects publish a fresh copy of the
 * connected list through a BehaviorSubject. StartScan, StopScan, Connect and Disconnect start
 * adapter work without awaiting it, so their results arrive later through those callbacks.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using BleAdapters;
using Plugin.BLE;

namespace Common.Ble
{
    /// Wraps Plugin.BLE APIs for BLE devices
    [Serializable]
    public class Ble
    {
        internal FSharpFunc<string, Unit> log;
        internal IBluetoothLE manager;
        internal IAdapter adapter;
        /// <summary>
        /// Devices found in the current scan. The same list object is published on
        /// DiscoveriesSubject and is changed in place, so subscribers keep a live reference to it
        /// rather than a snapshot.
        /// </summary>
        internal List<IDevice> scanned;
        /// <summary>
        /// The constructor assigns this same subject to DeviceLostSubject, so a disconnect reaches
        /// OnDeviceLost.
        /// </summary>
        internal Subject<IDevice> disconnectedSubject;
        internal FSharpEvent<FSharpOption<IDevice>> deviceChangeEvent;
        internal FSharpEvent<IDevice> newDeviceFoundEvent;
        internal static Ble Instance;
        internal BehaviorSubject<List<IDevice>> ConnectedDevicesSubject;
        internal Subject<IDevice> DeviceLostSubject;
        internal Subject<DeviceErrorEventArgs> ConnectionErrorSubject;
        internal BehaviorSubject<List<IDevice>> DiscoveriesSubject;
        internal Subject<IDevice> NewDeviceSubject;
        internal IAdapter CurrentAdapter;

        /// <summary>
        /// Returns null if BleWiring has not set Instance.
        /// </summary>
        public static Ble Current => Ble.Instance;

        /// The shared instance is made by BleWiring's static constructor, which this runs first.
        static Ble()
        {
            RuntimeHelpers.RunClassConstructor(typeof(BleWiring).TypeHandle);
        }

        /// <summary>
        /// Each handler is built around this instance. That means the adapter events feed its
        /// callbacks for as long as the adapter keeps those subscriptions.
        /// </summary>
        public Ble()
        {
            log = new BleWiring.TagLogger();
            manager = CrossBluetoothLE.Current;
            CurrentAdapter = adapter = manager.Adapter;
            scanned = new List<IDevice>();
            DeviceLostSubject = disconnectedSubject = new Subject<IDevice>();
            deviceChangeEvent = new FSharpEvent<FSharpOption<IDevice>>();
            newDeviceFoundEvent = new FSharpEvent<IDevice>();
            ConnectedDevicesSubject = new BehaviorSubject<List<IDevice>>(new List<IDevice>());
            ConnectionErrorSubject = new Subject<DeviceErrorEventArgs>();
            // Seeded with the scanned list itself, so a new subscriber gets the current
            // discoveries at once.
            DiscoveriesSubject = new BehaviorSubject<List<IDevice>>(scanned);
            NewDeviceSubject = new Subject<IDevice>();
            new BleWiring.SubscribeStateChanged(manager).Invoke(new BleWiring.StateChangedHandlerFactory().Invoke(
                SenderIgnored(new BleWiring.StateChangedLogger { owner = this })));
            new BleWiring.SubscribeDeviceDiscovered(adapter).Invoke(new BleWiring.DiscoveredHandlerFactory().Invoke(
                SenderIgnored(new BleWiring.DiscoveryCallbackInvoker(this))));
            new BleWiring.SubscribeDeviceConnected(adapter).Invoke(new BleWiring.ConnectedHandlerFactory().Invoke(
                SenderIgnored(new BleWiring.ConnectedCallbackInvoker(this))));
            new BleWiring.SubscribeDeviceDisconnected(adapter).Invoke(new BleWiring.DisconnectedHandlerFactory().Invoke(
                SenderIgnored(new BleWiring.DisconnectedHandler { owner = this })));
            new BleWiring.SubscribeConnectionLost(adapter).Invoke(new BleWiring.ConnectionLostHandlerFactory().Invoke(
                SenderIgnored(new BleWiring.ConnectionLostHandler { owner = this, onConnectionError = ConnectionErrorSubject })));
        }

        /// <summary>
        /// Returns a curried function that ignores its first argument, the event sender, and
        /// returns the callback to be applied to the event args.
        /// </summary>
        static FSharpFunc<object, FSharpFunc<T, Unit>> SenderIgnored<T>(FSharpFunc<T, Unit> callback) =>
            FSharpFunc<object, FSharpFunc<T, Unit>>.FromConverter(sender => callback);

        public event FSharpHandler<FSharpOption<IDevice>> DeviceChanged
        {
            add => deviceChangeEvent.Publish.AddHandler(value);
            remove => deviceChangeEvent.Publish.RemoveHandler(value);
        }
        public event FSharpHandler<IDevice> NewDeviceFound
        {
            add => newDeviceFoundEvent.Publish.AddHandler(value);
            remove => newDeviceFoundEvent.Publish.RemoveHandler(value);
        }

        /// <summary>
        /// True only while the manager reports On; states such as Off or Unauthorized give false.
        /// </summary>
        public bool Enabled => manager.State == BluetoothState.On;
        public BehaviorSubject<List<IDevice>> OnConnectedDevices => ConnectedDevicesSubject;
        public void AddConnectedDevice(IDevice dev)
        {
            var devices = this.OnConnectedDevices.Value;
            // Publishes only when no connected device has the same Id. It appends to a new list,
            // so earlier published lists stay unchanged.
            if(devices.All(d => d.Id != dev.Id)) this.OnConnectedDevices.OnNext(devices.Append(dev).ToList());
        }
        public void RemoveConnectedDevice(IDevice dev)
        {
            var devices = this.OnConnectedDevices.Value;
            // The Id check passes on a matching Id, but Remove uses the list's own equality, so
            // nothing is published unless that succeeds. Like AddConnectedDevice, it removes from
            // a copy, so subscribers that kept the previous list never see it change.
            var rest = devices.ToList();
            if(devices.Any(d => d.Id == dev.Id))
                if(rest.Remove(dev))
                    this.OnConnectedDevices.OnNext(rest);
        }
        public FSharpOption<IDevice> GetConnected(string[] prefixes)
        {
            // Keeps devices with a non-empty name that contains any prefix; the match is
            // case-sensitive. For prefixes ["AB"], names "AB-1", null and "xab" keep only "AB-1".
            // With an empty prefix array nothing matches.
            var deviceList = this.OnConnectedDevices.Value.Where(d => prefixes.Any(p => !string.IsNullOrEmpty(d.Name) && d.Name.Contains(p))).ToList();
            if(deviceList.Count > 0)
            {
                return FSharpOption<IDevice>.Some(deviceList[0]);
            }
            // Null is how F# represents None for an option.
            return null;
        }
        public Subject<IDevice> OnDeviceLost => DeviceLostSubject;
        public Subject<DeviceErrorEventArgs> OnConnectionError => ConnectionErrorSubject;
        public BehaviorSubject<List<IDevice>> OnDiscoveries => DiscoveriesSubject;
        public Subject<IDevice> OnNewDevice => NewDeviceSubject;
        public bool IsConnected(string[] prefixes)
        {
            var d = this.GetConnected(prefixes);
            // A device still in the connected list can be in another state, so the state is
            // checked as well as the name.
            if(d != null) return d.Value.State == DeviceState.Connected;
            return false;
        }
        public bool IsScanning => adapter.IsScanning;
        public IAdapter Adapter => CurrentAdapter;

        internal void DiscoveryCallback(DeviceEventArgs e)
        {
            var x = this;
            var device = e.Device;
            // Repeated advertisements from a known Id return here, so each device is announced
            // once per scan.
            if(this.scanned.Any(d => d.Id == device.Id)) return;
            this.log.Invoke($"discover device id: {device.Id}, name: {device.Name}");
            this.scanned.Add(device);
            // The same list is pushed again after it changes in place; subscribers get one
            // reference each time.
            x.OnDiscoveries.OnNext(this.scanned);
            x.OnNewDevice.OnNext(device);
            this.newDeviceFoundEvent.Trigger(device);
        }
        internal void ConnectedCallback(DeviceEventArgs e)
        {
            var device = e.Device;
            FSharpOption<IDevice> dev = FSharpOption<IDevice>.Some(device);
            log.Invoke($"connect callback {dev.Value.Name}");
            // Adding the device before the event fires means DeviceChanged handlers see it in
            // OnConnectedDevices.
            this.AddConnectedDevice(dev.Value);
            this.deviceChangeEvent.Trigger(dev);
        }
        internal void DisconnectedCallback(DeviceEventArgs e)
        {
            var x = this;
            var device = e.Device;
            x.RemoveConnectedDevice(device);
            this.disconnectedSubject.OnNext(device);
            // Null is None here, and it tells DeviceChanged handlers that no device is current.
            this.deviceChangeEvent.Trigger(null);
        }
        public void StartScan([OptionalArgument] FSharpOption<int> timeout, [OptionalArgument] FSharpOption<string[]> prefixes)
        {
            // The timeout is given in seconds and stored in milliseconds. With no value it is 30
            // seconds, so 30000; a value of 5 gives 5000.
            this.adapter.ScanTimeout = Operators.DefaultArg(timeout, 30) * 1000;
            this.scanned.Clear();
            // A connected device matching the prefixes is listed first, so it stays visible even
            // if it does not advertise during the scan.
            var connectedDevice = this.GetConnected(Operators.DefaultArg(prefixes, new string[0]));
            if(null != connectedDevice)
            {
                this.scanned.Add(connectedDevice.Value);
            }
            log.Invoke($"current device: {connectedDevice}");
            this.OnDiscoveries.OnNext(this.scanned);
            log.Invoke("StartScanningForDevicesAsync……");
            // The returned task is dropped, so a scanning failure is not seen here.
            Task _ = adapter.StartScanningForDevicesAsync();
        }
        /// <summary>
        /// Follows the last connect started: the connected list now and as it changes, until it holds
        /// a device that was not connected when that connect started; then nothing more. It ends
        /// only if none joins within the scan time.
        /// </summary>
        public IObservable<List<IDevice>> Scan() => Observable.Create<List<IDevice>>(o =>
        {
            // This reads the snapshot when a subscriber arrives, not when Scan is called.
            var before = connectedAtConnect;
            var joined = false;
            var timeout = Observable.Timer(TimeSpan.FromMilliseconds(adapter.ScanTimeout)).Subscribe(_ => { if (!joined) o.OnCompleted(); });
            // Subscribing to the BehaviorSubject first emits the current list. The list that first
            // contains a device missing from the snapshot is still emitted; later lists are not.
            // Membership is tested with IDevice equality, not Id.
            var follow = this.OnConnectedDevices.Subscribe(ds => { if (joined) return; joined = ds.Except(before).Any(); o.OnNext(ds); });
            return new System.Reactive.Disposables.CompositeDisposable(timeout, follow);
        });
        public void StopScan()
        {
            Task _ = adapter.StopScanningForDevicesAsync();
        }
        List<IDevice> connectedAtConnect = new List<IDevice>();
        public void Connect(IDevice device)
        {
            // Connected lists are replaced, never changed in place, so this snapshot stays fixed
            // while the connect runs.
            connectedAtConnect = this.OnConnectedDevices.Value;
            Task _ = adapter.ConnectToDeviceAsync(device);
        }

        public void Disconnect(IDevice device)
        {
            Task _ = adapter.DisconnectDeviceAsync(device);
            // The device leaves the list right away. When the disconnect callback comes later, its
            // removal finds no match and publishes nothing.
            this.RemoveConnectedDevice(device);
        }
    }
}
