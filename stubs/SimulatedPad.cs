// Stand-in for the command pad, on the simulated radio of Plugin.BLE.cs: a peripheral with the
// pad's serial service (FFE0) and write (FFE1) and notify (FFE2) characteristics; it keeps every
// command written to it and notifies what it reads (what a test or the host hands it).
using System;

namespace Plugin.BLE.Simulated
{
    public class SimulatedPad : SimulatedDevice
    {
        public SimulatedPad(string name)
            : base(name, new SimulatedService(BluetoothId("ffe0"), new SimulatedCharacteristic(WriteId), new SimulatedCharacteristic(NotifyId)))
        {
        }

        public static readonly Guid WriteId = BluetoothId("ffe1");
        public static readonly Guid NotifyId = BluetoothId("ffe2");

        /// A name the app takes for a command pad's.
        public static bool IsPadName(string name) => name.StartsWith("OrderCard", StringComparison.OrdinalIgnoreCase);

        public SimulatedCharacteristic Write => Characteristic(WriteId);
        public SimulatedCharacteristic Notify => Characteristic(NotifyId);
    }
}
