/*
 * Supports BLE scanning for the view model: a command starts scans only while no refresh is
 * running, and discovered devices are filtered and deduplicated by id before being added to
 * scannedDevices. Once the list holds any device IsRefreshing is cleared, and a scan error stops
 * the scan and logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using Plugin.BLE.Abstractions.Contracts;

namespace OBREVEL
{
    public partial class ScanViewModel
    {
        /// <summary>
        /// Command bound to the scan action; CanExecute reads the owner's IsRefreshing each time it
        /// is queried.
        /// </summary>
        private sealed class ScanCommand : ICommand
        {
            private readonly ScanViewModel owner;

            public ScanCommand(ScanViewModel owner)
            {
                this.owner = owner;
            }

            public bool CanExecute(object parameter)
            {
                return !owner.IsRefreshing;
            }

            public void Execute(object parameter)
            {
                owner.StartScan(null);
            }

            /// <summary>
            /// Raised whenever IsRefreshing changes, so bound controls re-query CanExecute.
            /// </summary>
            public event EventHandler CanExecuteChanged;

            internal void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        private static Action<string> TagLogger(string tag)
        {
            return s => DLog.TagD("===>", tag, s);
        }

        private static Func<ScannedDeviceInfo, bool> DeviceIdMatcher(IDevice device)
        {
            // Compares against the device Guid's string form, the same form AddDevices stores in
            // Id.
            return scanned => string.Equals(scanned.Id, device.Id.ToString());
        }

        private void AddDevices(List<IDevice> ds)
        {
            foreach (var d in ds)
            {
                // A set scanFilter replaces defaultScanFilter entirely.
                var filter = scanFilter ?? new Func<IDevice, bool>(defaultScanFilter);
                // Each added device is visible to the id check at once, so duplicates within the
                // same batch are skipped too.
                if (filter(d) && !scannedDevices.Any(DeviceIdMatcher(d)))
                {
                    var scanDevice = new ScannedDeviceInfo(d);
                    scanDevice.Id = d.Id.ToString();
                    scanDevice.Signal = d.Rssi;
                    scannedDevices.Add(scanDevice);
                }
            }
            // Cleared when the list is non-empty, even if this batch added nothing.
            if (scannedDevices.Count > 0)
            {
                IsRefreshing = false;
            }
        }

        private void OnScanError(Exception e)
        {
            StopScan();
            log(string.Format("discovery error: {0}", e.Message));
        }
    }
}
