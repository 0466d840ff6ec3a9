using System;
using System.Numerics;
using com.apex.device.at66;
using Microsoft.FSharp.Core;
using Xamarin.Forms;

namespace Common
{
    /// The values the pages reach as Common.X: the shared log, the one flight packet, the tilt
    /// mapping and the hop to the UI thread.
    public static class CommonModule
    {
        public static readonly FSharpFunc<string, Unit> log = FuncConvert.FromAction<string>(msg => DLog.TagD("===>", "App", msg));

        /// The one packet every page writes and FlyControl sends.
        public static readonly Lazy<FlySendData> SendData = new Lazy<FlySendData>(() => new FlySendData());

        /// Tilt to a stick value around 128, as the right stick gives it: the phone's top tipped
        /// away from the player (negative y, in g) flies forward; one g is full deflection.
        public static int GSensorFrontBackValue(Vector3 acceleration) => 128 - (int)(128 * Math.Clamp(acceleration.Y, -1f, 1f));

        /// Tilt to the right (positive x, in g) flies right.
        public static int GSensorLeftRightValue(Vector3 acceleration) => 128 + (int)(128 * Math.Clamp(acceleration.X, -1f, 1f));

        public static void RunOnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);
    }
}

namespace Common
{
    public static class Util
    {
        /// A number with two decimals: 12 gives "12.00", 12.345 gives "12.35".
        public static string Format2Float(double value) => value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }
}
