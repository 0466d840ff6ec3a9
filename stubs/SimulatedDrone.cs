// Stand-in for the drone, on the simulated radio of Plugin.BLE.cs: a peripheral with the drone's
// service (AE00), write (AE01) and notify (AE02) characteristics that answers as the drone does
// under the app's protocol, computed from the bytes written to it: the version command, and the
// firmware update's blocks, which it puts together into the image it keeps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.BLE.Simulated
{
    public class SimulatedDrone : SimulatedDevice
    {
        public static readonly Guid ServiceId = BluetoothId("ae00");
        public static readonly Guid WriteId = BluetoothId("ae01");
        public static readonly Guid NotifyId = BluetoothId("ae02");
        public const byte FlightHeader = 0x66, CommandHeader = 0xA5, VersionCommand = 0x01, DataCommand = 0x02, EndCommand = 0x04;

        readonly Dictionary<int, byte[]> blocks = new Dictionary<int, byte[]>();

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
        /// The firmware image the last update put together, once its end frame came.
        public byte[] Image { get; private set; }
        /// Whether the drone answers the update's frames (a test turns it off).
        public bool Acknowledges { get; set; } = true;
        /// The update's frames received.
        public int UpdateFrames { get; private set; }

        /// The flight frames received, oldest first.
        public byte[][] Flights => Write.Written.Where(IsFlight).ToArray();

        public static bool IsFlight(byte[] frame) => frame.Length == 13 && frame[0] == FlightHeader && Xor(frame, 12) == frame[12];

        static byte Xor(byte[] bytes, int count) => bytes.Take(count).Aggregate((byte)0, (a, b) => (byte)(a ^ b));

        /// A flight frame as the drone reads it.
        public static string Describe(byte[] f) =>
            $"throttle {f[1] << 8 | f[2]}, rotation {f[3] << 8 | f[4]}, front/back {f[5] << 8 | f[6]}, left/right {f[7] << 8 | f[8]}, " +
            $"trims {f[9]}/{f[10]}, take-off {f[11] >> 7 & 1}, headless {f[11] >> 6 & 1}, return {f[11] >> 5 & 1}, " +
            $"adjust {f[11] >> 4 & 1}, emergency {f[11] >> 3 & 1}, speed {f[11] & 3}";

        static int Sum16(IEnumerable<byte> bytes) => bytes.Sum(b => b) & 0xFFFF;

        void Received(byte[] frame)
        {
            // An update frame: header, command, index (2 bytes), length, data, 16-bit sum of the data.
            if (frame.Length >= 7 && frame[0] == CommandHeader && (frame[1] == DataCommand || frame[1] == EndCommand)
                && frame.Length == 7 + frame[4] && Sum16(frame.Skip(5).Take(frame[4])) == (frame[^2] << 8 | frame[^1]))
            {
                UpdateFrames++;
                var index = frame[2] << 8 | frame[3];
                int answer;
                if (frame[1] == DataCommand)
                {
                    if (index == 0) blocks.Clear();
                    blocks[index] = frame.Skip(5).Take(frame[4]).ToArray();
                    answer = index;
                }
                else
                {
                    Image = Enumerable.Range(0, index).SelectMany(i => blocks.TryGetValue(i, out var b) ? b : new byte[0]).ToArray();
                    answer = Sum16(Image);
                }
                if (Acknowledges) Notify.Notify(new byte[] { CommandHeader, frame[1], (byte)(answer >> 8), (byte)answer });
                return;
            }
            if (frame.Length == 3 && frame[0] == CommandHeader && frame[1] == VersionCommand && Xor(frame, 2) == frame[2])
            {
                var answer = new byte[] { CommandHeader, VersionCommand, Version[0], Version[1], 0 };
                answer[4] = Xor(answer, 4);
                Notify.Notify(answer);
            }
        }
    }
}
