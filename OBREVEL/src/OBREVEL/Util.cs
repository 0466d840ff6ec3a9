/*
 * Small helpers for a Xamarin.Forms app: deferred callbacks through an F# async, platform checks,
 * vibration that logs failures instead of throwing, and text and bit helpers. ToBitBytes and
 * BitWeightSum are inverses for up to eight bits. ToBitBytes expands a value into 0/1 bytes, most
 * significant first. BitWeightSum folds such an array back into one byte.
 */
using System;
using System.Collections.Generic;
using Common;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xamarin.Essentials;
using Device = Xamarin.Forms.Device;

namespace OBREVEL
{
    public static class Util
    {
        public static void Delay(int time, FSharpFunc<Unit, Unit> fn)
        {
            // Builds an async that sleeps for time milliseconds and then runs fn, and starts it
            // without waiting. The call returns at once, and fn runs later on a thread-pool
            // thread, not the UI thread.
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            var computation = builder.Delay(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(unit =>
                builder.Bind(FSharpAsync.Sleep(time), FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(ignored =>
                {
                    fn.Invoke(null);
                    return builder.Zero();
                }))));

            // Passing null as the option gives None, so the computation runs under the default
            // cancellation token.
            FSharpAsync.Start(computation, null);
        }

        public static bool IsIos() => string.Equals(Device.RuntimePlatform, Device.iOS);

        public static bool IsAndroid() => string.Equals(Device.RuntimePlatform, Device.Android);

        public static void Vibrate(FSharpOption<int> duration = null)
        {
            try
            {
                // A null option means no duration was given, so the platform's default vibration
                // length is used.
                if (duration != null)
                {
                    Vibration.Vibrate(duration.Value);
                }
                else
                {
                    Vibration.Vibrate();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their message and then swallowed, so callers never
                // see a failure.
                DLog.TagD("===>", "Device",
                    PrintfModule
                        .PrintFormatToStringThen<FSharpFunc<string, string>>(
                            new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>(
                                "Vibrate error: %s"))
                        .Invoke(ex.Message));
            }
        }

        public static void CancelVibration()
        {
            try
            {
                Vibration.Cancel();
            }
            catch (Exception ex)
            {
                // This logs the same "Vibrate error" text as Vibrate, so cancel failures appear
                // under that label.
                DLog.TagD("===>", "Device",
                    PrintfModule
                        .PrintFormatToStringThen<FSharpFunc<string, string>>(
                            new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>(
                                "Vibrate error: %s"))
                        .Invoke(ex.Message));
            }
        }

        public static string JoinWith<T>(IEnumerable<T> @this, string seq) => string.Join(seq, @this);


        public static byte[] ToBitBytes(int x, int seg) => SeqModule.ToArray(BitSequence(x, seg));

        private static IEnumerable<byte> BitSequence(int value, int bitCount)
        {
            // Bits are emitted from bitCount-1 down to 0, so ToBitBytes(5, 4) yields 0,1,0,1.
            for (var i = bitCount - 1; i >= 0; i--)
            {
                yield return (byte)(value >> i & 1);
            }
        }

        /// <summary>
        /// Splits seconds into whole minutes and the remainder, each zero-padded to two digits, so
        /// 125 gives "02:05".
        /// </summary>
        public static string FormatMinutesSeconds(int a)
        {
            var mm = PrintfModule
                .PrintFormatToStringThen<FSharpFunc<int, FSharpFunc<int, string>>>(
                    new PrintfFormat<FSharpFunc<int, FSharpFunc<int, string>>, Unit, string, string,
                        Tuple<int, int>>(
                        "%02d:%02d"));
            return FSharpFunc<int, int>.InvokeFast(mm, a / 60, a % 60);
        }

        /// <summary>
        /// Walks i down to 0 and adds each element shifted left by its distance from the end,
        /// masked to 0–7. The byte sum wraps past 255. With [1,0,1], i=2 adds 1, i=1 adds 0 and i=0
        /// adds 4, for a total of 5. The boxed value is unboxed as byte, so T must be byte at run
        /// time.
        /// </summary>
        internal static byte AccumulateBitWeights<T>(T[] @this, int length, int i, byte total)
        {
            while (i >= 0)
            {
                var rhs = (byte)@this.GetValue(i) << (length - 1 - i & 7);
                total += (byte)rhs;
                i--;
            }

            return total;
        }

        public static byte BitWeightSum<T>(T[] a)
        {
            return AccumulateBitWeights(a, a.Length, a.Length - 1, 0);
        }

        public static string FormatText(string x, object[] args) => string.Format(x, args);


        /// <summary>
        /// On an empty list the index becomes -1, so there is no element to return.
        /// </summary>
        public static T LastElement<T>(IReadOnlyList<T> a) => a[a.Count - 1];

        public static long MillisSince1970()
        {
            // ToUnixTimeMilliseconds counts from the epoch in UTC, so the local offset of Now does
            // not change the result.
            return DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }
    }
}
