// Stand-in for the drone, on the simulated radio of Plugin.BLE.cs: a peripheral with the drone's
// service (AE00), write (AE01) and notify (AE02) characteristics that answers as the drone does
// under the app's protocol, computed from the bytes written to it.
using System;
using System.Linq;

namespace Plugin.BLE.Simulated
{
    public class SimulatedDrone : SimulatedDevice
    {
        public static readonly Guid ServiceId = BluetoothId("ae00");
        public static readonly Guid WriteId = BluetoothId("ae01");
        public static readonly Guid NotifyId = BluetoothId("ae02");
        public const byte FlightHeader = 0x66, CommandHeader = 0xA5, VersionCommand = 0x01;

        public SimulatedDrone(string name)
            : base(name, new SimulatedService(ServiceId, new SimulatedCharacteristic(WriteId), new SimulatedCharacteristic(NotifyId)))
        {
            Write.OnWritten = Received;
        }

        /// A name the app takes for a drone's.
        public static bool IsDroneName(string name) =>
            new[] { "AT66", "APEX_UART" }.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

        public SimulatedCharacteristic Write => Characteristic(WriteId);
        public SimulatedCharacteristic Notify => Characteristic(NotifyId);
        public byte[] Version { get; set; } = { 1, 0 };

        /// The flight frames received, oldest first.
        public byte[][] Flights => Write.Written.Where(IsFlight).ToArray();

        public static bool IsFlight(byte[] frame) => frame.Length == 13 && frame[0] == FlightHeader && Xor(frame, 12) == frame[12];

        static byte Xor(byte[] bytes, int count) => bytes.Take(count).Aggregate((byte)0, (a, b) => (byte)(a ^ b));

        /// A flight frame as the drone reads it.
        public static string Describe(byte[] f) =>
            $"throttle {f[1] << 8 | f[2]}, rotation {f[3] << 8 | f[4]}, front/back {f[5] << 8 | f[6]}, left/right {f[7] << 8 | f[8]}, " +
            $"trims {f[9]}/{f[10]}, take-off {f[11] >> 7 & 1}, headless {f[11] >> 6 & 1}, return {f[11] >> 5 & 1}, " +
            $"adjust {f[11] >> 4 & 1}, emergency {f[11] >> 3 & 1}, speed {f[11] & 3}";

        void Received(byte[] frame)
        {
            if (frame.Length == 3 && frame[0] == CommandHeader && frame[1] == VersionCommand && Xor(frame, 2) == frame[2])
            {
                var answer = new byte[] { CommandHeader, VersionCommand, Version[0], Version[1], 0 };
                answer[4] = Xor(answer, 4);
                Notify.Notify(answer);
            }
        }
    }
}
