/*
 * F# function objects that report BLE connection state: one writes messages to the debug log under
 * a fixed tag, the other looks up the connected device and updates the plane-info view model's BLE
 * image.
 */
using System.Collections.Generic;
using OBREVEL;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;

namespace BleConnectionStatus
{
    internal static class ConnectionStateReporter
    {
        internal sealed class ScanTagLogger : FSharpFunc<string, Unit>
        {
            public string Tag;

            internal ScanTagLogger(string tag)
            {
                Tag = tag;
            }

            public override Unit Invoke(string message)
            {
                Common.DLog.TagD("===>", Tag, message);
                // F# represents unit as null, so null is the return value.
                return null;
            }
        }

        internal sealed class ConnectedDeviceHandler : FSharpFunc<List<IDevice>, Unit>
        {
            public PlaneInfoViewModel viewModel;
            public FSharpFunc<string, Unit> log;

            /// <summary>
            /// The passed list is never read; viewModel and log must be set before this is invoked.
            /// </summary>
            public override Unit Invoke(List<IDevice> ds)
            {
                FSharpOption<IDevice> device = Common.Ble.Ble.Current.GetConnected(AppConfig.BLE_DEVICE_PREFIXES);
                // F# represents None as null, so the image shows whether a device matching the
                // configured prefixes is connected.
                viewModel.changeBleImage(device != null);
                string shown = device == null ? "<null>" : device.ToString();
                return log.Invoke("on device: " + shown);
            }
        }
    }
}
