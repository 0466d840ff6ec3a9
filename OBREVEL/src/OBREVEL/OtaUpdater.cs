/*
 * Runs the over-the-air update write loop over BLE: each chunk goes to the control characteristic,
 * progress is published, and the calling thread then blocks until a notification reports the
 * expected value. HandleResponse stores the last two bytes of each notification in the shared
 * notifyValue field, and WaitForNotify spins on it, resetting it to -1 once matched. An exception
 * from StartWrite becomes an UPDATE_FAIL event followed by StopListen. RequestMtu shrinks the
 * chunk length to fit the negotiated MTU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Ble;

namespace OBREVEL
{
    public partial class OtaUpdater
    {
        internal static OtaUpdater self = new OtaUpdater();

        private readonly Action<string> log = s => DLog.TagD("===>", "OtaUpdater", s);

        private void HandleUpdateFailure(Exception exn)
        {
            RxPublisher.Publish(EventName.UPDATE_FAIL.ToString());
            StopListen();
        }

        private void WriteBytes(int totalSteps, float vRate, double rate, ref int step, IEnumerable<byte> bytes, int needValue)
        {
            if (control.WriteChar != null && active)
            {
                // The returned task is not awaited; WaitForNotify is what paces the next write.
                control.WriteChar.Value.WriteAsync(bytes.ToArray(), default(CancellationToken));
                log(string.Join(", ", bytes.Select(b => string.Format("{0:X2}", b))));
                ReportProgress(totalSteps, vRate, rate, ref step);
                WaitForNotify(needValue);
            }
            else
            {
                log("Device is lost");
            }
        }

        private void WaitForNotify(int target)
        {
            const long minDelay = 25;
            long start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            log(string.Format("notifyValue {0} -> target {1}", notifyValue, target));
            // Busy-waits on the field HandleResponse sets; after 3000 ms without a match an
            // UpdateError is thrown.
            while (notifyValue != target)
            {
                if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - start > 3000L)
                {
                    throw new UpdateError("out error");
                }
            }
            // Reset so a value left over from this response cannot satisfy the next wait.
            notifyValue = -1;
            long elapsed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - start;
            // Keeps at least 25 ms per write cycle: a match after 10 ms sleeps another 15 ms.
            if (elapsed < minDelay)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(minDelay - elapsed));
            }
        }

        private static void ReportProgress(int totalSteps, float vRate, double rate, ref int step)
        {
            step = step + 1;
            // Example: step 5 of 10 with rate 0.5 gives 0.25; with vRate 100 the tuple published
            // is (25, 0.25).
            float progress = (float)((double)step / totalSteps * rate);
            RxPublisher.Publish(EventName.UPDATE_PROGRESS.ToString(), Tuple.Create((int)(progress * vRate), progress));
        }

        private void HandleResponse(byte[] bs)
        {
            log(string.Format("response: {0}", bs.ToHexStr()));
            int valueLength = bs.Length;
            if (valueLength > 1)
            {
                // Big-endian value from the last two bytes, e.g. ... 0x01 0x02 gives 258;
                // responses shorter than two bytes leave notifyValue unchanged.
                int v = bs[valueLength - 2] << 8 | bs[valueLength - 1];
                log(string.Format("v: {0}, {1}", v, string.Format("{0:X4}", v)));
                notifyValue = v;
            }
        }

        private Task WriteBytesAsync(byte[] bytes)
        {
            try
            {
                StartWrite(bytes);
            }
            catch (Exception exn)
            {
                HandleUpdateFailure(exn);
            }
            return Task.CompletedTask;
        }

        private byte RequestMtu(byte len)
        {
            int requested = len + 3 + 7;
            // Blocks on the MTU request of the first connected device.
            int mtu = Ble.Current.OnConnectedDevices.Value[0].RequestMtuAsync(requested).Result;
            log(string.Format("set mtu result: {0}", mtu));
            if (mtu == -1)
            {
                // A result of -1 falls back to a 12-byte chunk.
                return 12;
            }
            if (mtu < requested)
            {
                // Example: requested 130 but MTU 50 gives 50 - 10 = 40, rounded down to 36, a
                // multiple of 12.
                byte r = (byte)((mtu - 3 - 7) & 0xFF);
                return (byte)(r / 12 * 12);
            }
            return len;
        }
    }
}
