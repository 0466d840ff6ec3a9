/*
 * Keeps the scan page's list and refresh state in step with the Bluetooth layer. StartScan
 * subscribes to discoveries before it starts a scan filtered by the drone prefixes, and it hands a
 * copy of each batch to AddDevices on the UI thread. StopScan drops the subscription, stops the
 * scan and clears the refresh flag. Setting IsRefreshing raises its own change and the refresh
 * command's can-execute change together. StartConnectAsync connects whatever SelectedDevice holds,
 * so a device must be chosen first.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Common.Ble;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace OBREVEL
{
    /// The scan page's state: the devices found, the refresh state and the device chosen.
    public partial class ScanViewModel : INotifyPropertyChanged
    {
        internal Action<string> log = TagLogger("ScanViewModel");
        internal Func<IDevice, bool> scanFilter;
        internal readonly ObservableCollection<ScannedDeviceInfo> scannedDevices = new ObservableCollection<ScannedDeviceInfo>();
        IDisposable discoveries;
        bool isRefreshing;

        public ScanViewModel()
        {
            RefreshCommand = new ScanCommand(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand RefreshCommand { get; }

        public ObservableCollection<ScannedDeviceInfo> ScannedDevices => scannedDevices;

        public bool IsRefreshing
        {
            get => isRefreshing;
            set
            {
                isRefreshing = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRefreshing)));
                ((ScanCommand)RefreshCommand).RaiseCanExecuteChanged();
            }
        }

        /// The drone connected now, if any.
        public FSharpOption<IDevice> DevList => Ble.Current.GetConnected(AppConfig.BLE_DEVICE_PREFIXES);

        public IDevice SelectedDevice { get; set; }

        /// <summary>
        /// A device passes when the configured drone-name test accepts its name.
        /// </summary>
        internal bool defaultScanFilter(IDevice device) => AppConfig.isDevicePrefixMatched.Invoke(device.Name);

        public void StartScan(FSharpOption<int> timeout)
        {
            IsRefreshing = true;
            // A repeated start drops the earlier subscription first, so two subscriptions cannot
            // add the same batch twice.
            discoveries?.Dispose();
            // Ble hands on its live list, which the scan goes on changing: a copy is added.
            discoveries = Ble.Current.OnDiscoveries.Subscribe(
                ds => { var found = ds.ToList(); Device.BeginInvokeOnMainThread(() => AddDevices(found)); },
                OnScanError);
            Ble.Current.StartScan(timeout, FSharpOption<string[]>.Some(AppConfig.BLE_DEVICE_PREFIXES));
        }

        public void StopScan()
        {
            discoveries?.Dispose();
            discoveries = null;
            Ble.Current.StopScan();
            IsRefreshing = false;
        }

        /// <summary>
        /// Starts the connect and returns a completed task at once, without awaiting the
        /// connection's outcome; a null SelectedDevice throws at the log line.
        /// </summary>
        public Task StartConnectAsync()
        {
            log($"connect {SelectedDevice.Name}");
            Ble.Current.Connect(SelectedDevice);
            return Task.CompletedTask;
        }
    }

    /// A device in the scan list.
    public class ScannedDeviceInfo
    {
        public ScannedDeviceInfo(IDevice device) => Device = device;

        public IDevice Device { get; }
        public string Name => Device.Name;
        public string Id { get; set; }
        public int Signal { get; set; }
    }

    /// The page opened once a device is connected: it shows that device.
    public class ReadPage : ContentPage
    {
        public ReadPage(ScanViewModel viewModel)
        {
            Title = I18n.CurrentDrone;
            // Reads SelectedDevice once, when the page is built, so the label does not follow
            // later changes.
            Content = new Label { Text = $"{I18n.Connected}: {viewModel.SelectedDevice.Name}" };
        }
    }
}
