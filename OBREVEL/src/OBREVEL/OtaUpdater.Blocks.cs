using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Plugin.BLE.Abstractions.EventArgs;

namespace OBREVEL
{
    /// <summary>
    /// The firmware update over Bluetooth. The image goes in blocks sized to the MTU, each framed as
    /// the command header, the data command, the block's index (two bytes), the data's length, the
    /// data and its 16-bit sum; the drone answers each block with its index. A last end frame
    /// carries the number of blocks, and the drone answers it with the 16-bit sum of the whole image
    /// it put together.
    /// </summary>
    public partial class OtaUpdater
    {
        const byte CommandHeader = 0xA5, DataCommand = 0x02, EndCommand = 0x04;
        /// <summary>The data asked for in one block, before the MTU cuts it.</summary>
        const byte BlockSize = 240;

        internal FlyControl control = FlyControl.Current;
        internal volatile bool active;
        internal volatile int notifyValue = -1;
        EventHandler<CharacteristicUpdatedEventArgs> notifyHandler;

        public static OtaUpdater Current => self;

        /// <summary>
        /// Updates the drone with the image, off the caller's thread: UPDATE_START, then progress
        /// for each block, then UPDATE_SUCCESS, or UPDATE_FAIL.
        /// </summary>
        public void Start(byte[] firmware)
        {
            RxPublisher.Publish(EventName.UPDATE_START.ToString());
            // The periodic flight send would write between the blocks.
            control.StopSend();
            StartListen();
            Task.Run(() => WriteBytesAsync(firmware));
        }

        void StartListen()
        {
            StopListen();
            notifyValue = -1;
            active = true;
            var notify = control.NotifyChar;
            if (notify == null) return;
            notifyHandler = (sender, args) => HandleResponse(args.Characteristic.Value);
            notify.Value.ValueUpdated += notifyHandler;
        }

        public void StopListen()
        {
            active = false;
            if (notifyHandler != null && control.NotifyChar != null)
            {
                control.NotifyChar.Value.ValueUpdated -= notifyHandler;
            }
            notifyHandler = null;
        }

        void StartWrite(byte[] bytes)
        {
            var blocks = bytes.Chunk(RequestMtu(BlockSize)).ToList();
            var totalSteps = blocks.Count + 1;
            var step = 0;
            for (var index = 0; index < blocks.Count; index++)
            {
                WriteBytes(totalSteps, 100f, 1.0, ref step, Frame(DataCommand, index, blocks[index]), index);
            }
            WriteBytes(totalSteps, 100f, 1.0, ref step, Frame(EndCommand, blocks.Count, new byte[0]), Sum16(bytes));
            StopListen();
            RxPublisher.Publish(EventName.UPDATE_SUCCESS.ToString());
        }

        static int Sum16(byte[] bytes) => bytes.Sum(b => b) & 0xFFFF;

        static byte[] Frame(byte command, int index, byte[] data)
        {
            var sum = Sum16(data);
            return new byte[] { CommandHeader, command, (byte)(index >> 8), (byte)index, (byte)data.Length }
                .Concat(data).Concat(new[] { (byte)(sum >> 8), (byte)sum }).ToArray();
        }
    }

    /// <summary>The drone did not answer a block as the update needs.</summary>
    public class UpdateError : Exception
    {
        public UpdateError(string message) : base(message) { }
    }
}
