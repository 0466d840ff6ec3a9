using System;
using System.Linq;
using Microsoft.FSharp.Core;

namespace OBREVEL
{
    /// The device names and ids the app looks for; g.r.AppConfig holds the values.
    public static class AppConfig
    {
        public static readonly string[] BLE_DEVICE_PREFIXES = g.r.AppConfig.DroneNames;
        public static readonly string[] BLE_PAD_PREFIXES = g.r.AppConfig.PadNames;
        public static readonly FSharpFunc<string, bool> isDevicePrefixMatched = g.r.AppConfig.IsDroneName;

        /// A 16-bit Bluetooth id on the Bluetooth base UUID: "AE00" gives 0000ae00-0000-1000-8000-00805f9b34fb.
        public static Guid MakeGuid(string shortId) => Guid.Parse($"0000{shortId}-0000-1000-8000-00805f9b34fb");

        static bool StartsWithAny(string name, string[] prefixes) =>
            !string.IsNullOrEmpty(name) && prefixes.Any(p => name.ToUpper().StartsWith(p.ToUpper()));

        /// Whether a device name is a drone's.
        public sealed class DroneNameMatcher : FSharpFunc<string, bool>
        {
            public override bool Invoke(string name) => StartsWithAny(name, g.r.AppConfig.DroneNames);
        }

        /// Whether a device name is a command pad's.
        public sealed class PadNameMatcher : FSharpFunc<string, bool>
        {
            public override bool Invoke(string name) => StartsWithAny(name, g.r.AppConfig.PadNames);
        }
    }
}
