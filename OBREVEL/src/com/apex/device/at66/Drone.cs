using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using OBREVEL;
using Plugin.BLE.Abstractions.Contracts;

namespace com.apex.device.at66
{
    public enum SpeedLevel { Low, Medium, High }

    /// The drone's Bluetooth ids and what is known of the connected drone.
    public static class DronInfo
    {
        public static readonly Guid KServiceId = g.r.AppConfig.ServiceId;
        public static readonly Guid KWriteCharId = g.r.AppConfig.WriteCharId;
        public static readonly Guid KNotifyCharId = g.r.AppConfig.NotifyCharId;

        public static string Name { get; private set; }
        public static ICharacteristic WriteChar { get; private set; }
        public static bool Connected { get; private set; }

        public static void SetName(string name) => Name = name;
        public static void SetWriteChar(ICharacteristic c) => WriteChar = c;
        public static void SetConnected(bool connected) => Connected = connected;
    }

    /// Asks the drone for its firmware version. A command frame is the command header, the command
    /// and the checksum of both.
    public static class DronVersion
    {
        public const byte CommandHeader = 0xA5;
        public const byte VersionCommand = 0x01;

        public static string Name { get; private set; }
        public static ICharacteristic NotifyChar { get; private set; }

        public static void SetName(string name) => Name = name;
        public static void SetNotifyChar(ICharacteristic c) => NotifyChar = c;

        public static void SendVersionCmd()
        {
            var frame = new byte[] { CommandHeader, VersionCommand, 0 };
            frame[2] = FlyControl.Current.CheckSum(new[] { CommandHeader, VersionCommand });
            DronInfo.WriteChar?.WriteAsync(frame, CancellationToken.None);
        }
    }

    /// The flight packet: the four sticks (0..256, 128 in the middle), the two trims (0..126), the
    /// flags and the speed. The pages write it and FlyControl sends it to the drone every 50 ms.
    public class FlySendData
    {
        public const byte Header = 0x66;

        public int Rotation { get; set; } = 128;
        public int Throttle { get; set; } = 128;
        public int LeftRight { get; set; } = 128;
        public int FrontBack { get; set; } = 128;
        public int FrontBackTune { get; set; } = 63;
        public int LeftRightTune { get; set; } = 63;
        public bool IsTogglingTakeOff { get; set; }
        public bool IsHeadless { get; set; }
        public bool IsReturning { get; set; }
        public bool IsAdjustifying { get; set; }
        public bool IsEmergency { get; set; }
        public SpeedLevel Speed { get; set; } = SpeedLevel.Low;

        /// Low, Medium, High, then Low again.
        public void NextSpeed() => Speed = (SpeedLevel)(((int)Speed + 1) % 3);

        /// The four sticks back to the middle.
        public void ResetWing()
        {
            Rotation = Throttle = LeftRight = FrontBack = 128;
        }

        public Dictionary<string, int> toMap() => new Dictionary<string, int>
        {
            ["throttle"] = Throttle,
            ["rotation"] = Rotation,
            ["frontBack"] = FrontBack,
            ["leftRight"] = LeftRight,
            ["frontBackTune"] = FrontBackTune,
            ["leftRightTune"] = LeftRightTune,
            ["speed"] = (int)Speed,
        };

        public string ToJson() => JsonConvert.SerializeObject(toMap());

        /// The frame the drone gets: the header, the four sticks as two bytes each, high byte first
        /// (a full stick is 256), the two trims, one byte of flags (take-off, headless, return,
        /// adjust, emergency, a spare bit, then the speed in two bits) and the checksum of all
        /// that comes before it.
        public byte[] ToBytes()
        {
            var flags = new byte[8];
            flags[0] = Bit(IsTogglingTakeOff);
            flags[1] = Bit(IsHeadless);
            flags[2] = Bit(IsReturning);
            flags[3] = Bit(IsAdjustifying);
            flags[4] = Bit(IsEmergency);
            Util.ToBitBytes((int)Speed, 2).CopyTo(flags, 6);
            var frame = new byte[]
            {
                Header,
                High(Throttle), Low(Throttle), High(Rotation), Low(Rotation),
                High(FrontBack), Low(FrontBack), High(LeftRight), Low(LeftRight),
                (byte)FrontBackTune, (byte)LeftRightTune,
                Util.BitWeightSum(flags),
                0,
            };
            frame[12] = FlyControl.Current.CheckSum(frame[..12]);
            return frame;
        }

        static byte Bit(bool flag) => flag ? (byte)1 : (byte)0;
        static byte High(int value) => (byte)(value >> 8);
        static byte Low(int value) => (byte)value;
    }
}
