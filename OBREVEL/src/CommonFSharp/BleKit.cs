using System;
using com.apex.device.at66;
using OBREVEL;

namespace CommonFSharp
{
    public static class BleKit
    {
        /// Writes one packet to the drone at once, outside the periodic send.
        public static void write(Guid writeUuid, FlySendData data)
        {
            if (FlyControl.Current.WriteChar?.Value.Id == writeUuid) FlyControl.Current.Write(data.ToBytes());
        }
    }
}
