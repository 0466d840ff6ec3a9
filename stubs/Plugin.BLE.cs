// Stand-in for Plugin.BLE (not served here): the Plugin.BLE.Abstractions contracts the project calls
// and CrossBluetoothLE.Current over a simulated radio. The peripherals in range are named by the
// setting OBREVEL_BLE_DEVICES (comma separated names) and added or removed by tests. A peripheral
// advertises its name and services, connects and disconnects through the adapter's events, keeps
// what is written to it and can notify.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Simulated;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current => SimulatedRadio.Instance;
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }

    public enum DeviceState { Disconnected, Connecting, Connected, Limited }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        int ScanTimeout { get; set; }
        bool IsScanning { get; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        DeviceState State { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService
    {
        Guid Id { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
        public BluetoothState OldState { get; }
        public BluetoothState NewState { get; }
    }

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) => Characteristic = characteristic;
        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Simulated
{
    /// The radio: the phone's Bluetooth and its one adapter, with the peripherals in range.
    public class SimulatedRadio : IBluetoothLE, IAdapter
    {
        public static readonly SimulatedRadio Instance = new SimulatedRadio();

        readonly List<SimulatedDevice> inRange = new List<SimulatedDevice>();
        CancellationTokenSource scanStop = new CancellationTokenSource();

        SimulatedRadio()
        {
            var names = Environment.GetEnvironmentVariable("OBREVEL_BLE_DEVICES") ?? "";
            foreach (var name in names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Add(SimulatedDevice.Create(name));
        }

        /// <summary>
        /// Always On, and StateChanged is never raised, whereas Plugin.BLE reports the adapter's
        /// real state and raises StateChanged when it changes.
        /// </summary>
        public BluetoothState State => BluetoothState.On;
        public IAdapter Adapter => this;
        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        public int ScanTimeout { get; set; } = 10000;
        public bool IsScanning { get; private set; }
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public IReadOnlyList<SimulatedDevice> InRange { get { lock (inRange) return inRange.ToList(); } }

        /// Brings a peripheral into range; a running scan discovers it.
        public void Add(SimulatedDevice device)
        {
            lock (inRange) inRange.Add(device);
            if (IsScanning) DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
        }

        /// Takes a peripheral out of range; a connected one loses its connection.
        public void Remove(SimulatedDevice device)
        {
            lock (inRange) inRange.Remove(device);
            if (device.State == DeviceState.Connected) LoseConnection(device);
        }

        public SimulatedDevice Find(string name) => InRange.FirstOrDefault(d => d.Name == name);

        /// The link drops without the app asking (out of range, powered off).
        public void LoseConnection(SimulatedDevice device)
        {
            device.State = DeviceState.Disconnected;
            DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device, ErrorMessage = "connection lost" });
        }

        public async Task StartScanningForDevicesAsync()
        {
            var scan = scanStop = new CancellationTokenSource();
            IsScanning = true;
            await Task.Delay(5).ConfigureAwait(false);
            foreach (var device in InRange)
                if (!scan.IsCancellationRequested) DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
            try { await Task.Delay(ScanTimeout, scan.Token).ConfigureAwait(false); }
            catch (TaskCanceledException) { }
            // A scan started since is still running.
            if (scanStop == scan) IsScanning = false;
        }

        public Task StopScanningForDevicesAsync()
        {
            scanStop.Cancel();
            IsScanning = false;
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device)
        {
            var peripheral = (SimulatedDevice)device;
            peripheral.State = DeviceState.Connecting;
            await Task.Delay(5).ConfigureAwait(false);
            if (!InRange.Contains(peripheral))
            {
                peripheral.State = DeviceState.Disconnected;
                // A plain Exception is thrown here, where Plugin.BLE signals a failed connection
                // with its DeviceConnectionException.
                throw new Exception($"failed to connect to {peripheral.Name}: not in range");
            }
            peripheral.State = DeviceState.Connected;
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = peripheral });
        }

        public async Task DisconnectDeviceAsync(IDevice device)
        {
            var peripheral = (SimulatedDevice)device;
            if (peripheral.State == DeviceState.Disconnected) return;
            await Task.Delay(5).ConfigureAwait(false);
            peripheral.State = DeviceState.Disconnected;
            DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = peripheral });
        }
    }

    public class SimulatedDevice : IDevice
    {
        public SimulatedDevice(string name, params SimulatedService[] services)
        {
            Name = name;
            // The same name gives the same id in every run, as a real peripheral keeps its address.
            Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
            Services = services;
        }

        /// A peripheral of the given name; the kinds of device the project talks to get their services.
        public static SimulatedDevice Create(string name) =>
            SimulatedDrone.IsDroneName(name) ? new SimulatedDrone(name) : SimulatedPad.IsPadName(name) ? new SimulatedPad(name) : new SimulatedDevice(name);

        public Guid Id { get; }
        public string Name { get; }
        /// <summary>
        /// Fixed at -60 unless a test sets it, whereas Plugin.BLE reports the signal strength
        /// measured when the device is seen.
        /// </summary>
        public int Rssi { get; set; } = -60;
        public DeviceState State { get; internal set; }
        public int Mtu { get; private set; } = 23;
        public IReadOnlyList<SimulatedService> Services { get; }

        public Task<IReadOnlyList<IService>> GetServicesAsync() => Task.FromResult<IReadOnlyList<IService>>(Services);

        public Task<int> RequestMtuAsync(int requestValue)
        {
            // Any request is granted up to 247 with no exchange with the peripheral, whereas
            // Plugin.BLE returns what the platform negotiates.
            Mtu = Math.Min(requestValue, 247);
            return Task.FromResult(Mtu);
        }

        public SimulatedCharacteristic Characteristic(Guid id) => Services.SelectMany(s => s.Characteristics).First(c => c.Id == id);

        public override string ToString() => Name;

        /// A 16-bit Bluetooth id on the Bluetooth base UUID.
        protected static Guid BluetoothId(string shortId) => Guid.Parse($"0000{shortId}-0000-1000-8000-00805f9b34fb");
    }

    public class SimulatedService : IService
    {
        public SimulatedService(Guid id, params SimulatedCharacteristic[] characteristics)
        {
            Id = id;
            Characteristics = characteristics;
        }
        public Guid Id { get; }
        public IReadOnlyList<SimulatedCharacteristic> Characteristics { get; }
        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() => Task.FromResult<IReadOnlyList<ICharacteristic>>(Characteristics);
    }

    public class SimulatedCharacteristic : ICharacteristic
    {
        readonly List<byte[]> written = new List<byte[]>();

        public SimulatedCharacteristic(Guid id) => Id = id;

        public Guid Id { get; }
        public byte[] Value { get; private set; } = new byte[0];
        public bool Notifying { get; private set; }
        /// What the peripheral does with each write it receives.
        public Action<byte[]> OnWritten;
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        /// Every value written to this characteristic, oldest first.
        public IReadOnlyList<byte[]> Written { get { lock (written) return written.ToList(); } }

        public Task StartUpdatesAsync()
        {
            // Only a flag is set, with no write to the peripheral and whatever the connection
            // state, where Plugin.BLE enables notifications on the peripheral itself.
            Notifying = true;
            return Task.CompletedTask;
        }

        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            // The token is ignored and the write always succeeds, even with the peripheral
            // disconnected or out of range, whereas Plugin.BLE fails a write that does not reach
            // it.
            lock (written) written.Add(data.ToArray());
            Value = data.ToArray();
            OnWritten?.Invoke(data);
            return Task.FromResult(true);
        }

        /// The peripheral sends a notification; it reaches the app once it has started updates.
        public void Notify(byte[] value)
        {
            Value = value;
            if (Notifying) ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }
    }
}
