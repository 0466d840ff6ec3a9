/*
 * Tests the flying page of the started app with a simulated drone connected. Touches, taps and
 * direct calls change the page's sendData, and each change is checked against the flight packets
 * the drone receives. The drone field is static, so every test in the class shares one device. The
 * constructor connects it and opens the control page, and Dispose returns home. PacketTests checks
 * the packet encoding alone, and checks that connecting a device without the service does not take
 * the link away from the drone.
 */
using System;
using System.Linq;
using Android.Views;
using com.apex.device.at66;
using Common.Ble;
using Plugin.BLE.Simulated;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static OBREVEL.Tests.TestSupport;

namespace OBREVEL.Tests
{
    /// The flying page, from the started app with a simulated drone connected.
    public class ControlTests : IDisposable
    {
        /// <summary>
        /// Static, so one simulated drone serves every test; the class's per-test instances only
        /// reconnect it.
        /// </summary>
        static readonly SimulatedDrone drone = new SimulatedDrone("AT66-CTRL");
        readonly ControlPage page;

        public ControlTests()
        {
            StartedApp.Home();
            Connect(drone);
            StartedApp.Tap("controlButton");
            page = (ControlPage)StartedApp.Screen;
        }

        public void Dispose() => StartedApp.Home();

        /// Brings the drone into range and connects it, once the other devices are disconnected.
        internal static void Connect(SimulatedDrone drone)
        {
            // Devices other than the drone are disconnected first. Connecting is skipped when the
            // drone is already connected, and the method returns only once FlyControl writes
            // through the drone's characteristic.
            if (!SimulatedRadio.Instance.InRange.Contains(drone)) SimulatedRadio.Instance.Add(drone);
            foreach (var other in Ble.Current.OnConnectedDevices.Value.Where(d => d != drone).ToList()) Ble.Current.Disconnect(other);
            if (drone.State != Plugin.BLE.Abstractions.DeviceState.Connected) Ble.Current.Connect(drone);
            WaitUntil(() => FlyControl.Current.WriteChar?.Value == drone.Write, "the drone's write characteristic");
        }

        /// <summary>
        /// Reads a big-endian 16-bit value from two bytes: bytes 1 and 0 at the given index give
        /// 256.
        /// </summary>
        static int Value(byte[] frame, int at) => frame[at] << 8 | frame[at + 1];

        void Touch(MotionEventActions action, double x = 0, double y = 0)
        {
            AndroidPlatform.Invoke(() =>
            {
                var grid = page.FindByName<XGrid>("touchGrid");
                AndroidPlatform.RendererOf(grid).NativeView.DispatchTouchEvent(new MotionEvent(action, 0, (0, (float)x * 2, (float)y * 2)));
            });
            // Lets the UI thread finish handling the touch, so sendData can be read straight after
            // the call.
            AndroidPlatform.WaitIdle();
        }

        byte[] NextFlight() => NextFlight(drone);

        /// Waits for a flight packet sent after this call, and gives it.
        internal static byte[] NextFlight(SimulatedDrone drone)
        {
            // Waits until at least two packets have arrived since the call, and returns the last
            // one.
            var seen = drone.Flights.Length;
            WaitUntil(() => drone.Flights.Length > seen + 1, "a new flight packet");
            return drone.Flights.Last();
        }

        [Fact]
        public void ARightStickTouchFliesTheDroneAndReleaseCentresIt()
        {
            var pad = page.rightPad;
            var centre = AndroidPlatform.Invoke(() => new Point(pad.X + pad.Width / 2, pad.Y + pad.Height / 2));

            // A touch below and to the left of the pad's centre pushes both axes below 128 by more
            // than the 25 units moved.
            Touch(MotionEventActions.Down, centre.X - 25, centre.Y + 25);
            Assert.True(page.sendData.LeftRight < 128 - 25 && page.sendData.FrontBack < 128 - 25);
            Touch(MotionEventActions.Move, centre.X + 25, centre.Y - 25);

            Assert.True(page.sendData.LeftRight > 128 + 25 && page.sendData.FrontBack > 128 + 25);
            var frame = NextFlight();
            Assert.Equal(page.sendData.FrontBack, Value(frame, 5));
            Assert.Equal(page.sendData.LeftRight, Value(frame, 7));

            // Releasing the stick returns both axes to 128 in the next packet.
            Touch(MotionEventActions.Up);
            frame = NextFlight();
            Assert.Equal((128, 128), (Value(frame, 5), Value(frame, 7)));

            // The touch area's renderer lets go of a grid that is taken away.
            AndroidPlatform.Invoke(() =>
            {
                var renderer = new Droid.XGridRenderer(AndroidPlatform.Activity);
                // Setting an element and then null checks that the renderer detaches without
                // error.
                renderer.SetElement(new XGrid());
                renderer.SetElement(null);
            });
        }

        [Fact]
        public void HeadlessTurnsOffAgainAndTheBleButtonScansOnlyWithNoDroneConnected()
        {
            StartedApp.Tap("headlessButton");
            // A second tap turns headless off again, both on the button and in sendData.
            StartedApp.Tap("headlessButton");
            Assert.False(page.headlessButton.IsSelected || page.sendData.IsHeadless);

            // While a drone is connected, the BLE button leaves the page as it is; only after the
            // disconnect does it open ScanPage.
            StartedApp.Tap("bleButton");
            Assert.IsType<ControlPage>(StartedApp.Screen);
            Ble.Current.Disconnect(drone);
            WaitUntil(() => !FlyControl.Current.IsDeviceConnected, "the drone disconnected");
            StartedApp.Tap("bleButton");
            Assert.IsType<ScanPage>(StartedApp.Screen);
        }

        [Fact]
        public void TakeOffReachesTheDroneAtOnceAndIsNotRepeated()
        {
            var before = drone.Write.Written.Count;
            StartedApp.Tap("takeOffButton");
            // Bit 0x80 of byte 11 marks take-off; the packets after the tap are searched for it.
            WaitUntil(() => drone.Write.Written.Skip(before).Any(f => (f[11] & 0x80) != 0), "the take-off packet");

            var after = NextFlight();
            // The packet after that has the bit clear and the flag is reset, so take-off is sent
            // once per tap.
            Assert.Equal(0, after[11] & 0x80);
            Assert.False(page.sendData.IsTogglingTakeOff);
        }

        [Fact]
        public void SpeedCyclesAndTrimsStopAtTheirBounds()
        {
            var speeds = Enumerable.Range(0, 3).Select(_ =>
            {
                StartedApp.Tap("speedButton");
                return (page.sendData.Speed, ((FileImageSource)page.speedButton.Source).File);
            }).ToList();
            // Three taps step the speed through Medium, High and Low, and the button image follows
            // each step.
            Assert.Equal(new[] { SpeedLevel.Medium, SpeedLevel.High, SpeedLevel.Low }, speeds.Select(s => s.Speed));
            Assert.Equal(new[] { "speed_m.png", "speed_h.png", "speed_l.png" }, speeds.Select(s => s.File));

            page.ChangeFBTune(62);
            page.ChangeLRTune(-62);
            // After shifts of 62 and -62, three taps carry the trims to 126 and 0 and hold them
            // there. The seek bars show the same numbers, and byte 9 of the next packet carries
            // the front/back trim.
            for (var i = 0; i < 3; i++) StartedApp.Tap("fbTuneUp");
            Assert.Equal((126, 126.0), (page.sendData.FrontBackTune, page.fbSeekBarView.Num));
            for (var i = 0; i < 3; i++) StartedApp.Tap("lrTuneDown");
            Assert.Equal((0, 0.0), (page.sendData.LeftRightTune, page.lrSeekBarView.Num));
            Assert.Equal(126, NextFlight()[9]);
            // The opposite shifts bring the trims back: 126 - 63 and 0 + 63 are both 63.
            page.ChangeFBTune(-63);
            page.ChangeLRTune(63);
        }

        [Fact]
        public void TheStickIsHeldToItsCircleAndItsCentreIsADeadZone()
        {
            var pad = page.leftPad;
            AndroidPlatform.Invoke(() =>
            {
                // A centre 300 units to the right is held to the circle: the ratio is 1 and the
                // distance stops at 50.
                pad.MoveCenterTo(FSharpSome(300), FSharpSome(0));
                Assert.Equal((1.0, 0.0, 50.0), (pad.PadRatio, pad.PadRatioY, pad.PadDistance));
                Assert.Equal(pad.Width / 2, pad.RockerCenterRel.X, 6);

                // A 4-unit pull gives a ratio of -4/50 = -0.08 and leaves the throttle at 128,
                // inside the dead zone. A 25-unit pull gives -0.5, and the throttle becomes 128 +
                // 64 = 192.
                pad.MoveCenterTo(FSharpSome(0), FSharpSome(-4));
                Assert.Equal(-0.08, pad.PadRatioY, 6);
                Assert.Equal(128, page.sendData.Throttle);
                pad.MoveCenterTo(FSharpSome(0), FSharpSome(-25));
                Assert.Equal(192, page.sendData.Throttle);
                pad.Reset();
            });
        }

        static Microsoft.FSharp.Core.FSharpOption<double> FSharpSome(double v) => Microsoft.FSharp.Core.FSharpOption<double>.Some(v);
    }

    public class PacketTests
    {
        [Fact]
        public void ToBytesCarriesFullDeflectionAndEveryFlag()
        {
            // Every field is set to an extreme or to true, so each position and flag in the frame
            // can be checked.
            var data = new FlySendData
            {
                Throttle = 256, Rotation = 0, FrontBack = 256, LeftRight = 0, FrontBackTune = 126, LeftRightTune = 0,
                IsTogglingTakeOff = true, IsHeadless = true, IsReturning = true, IsAdjustifying = true, IsEmergency = true,
                Speed = SpeedLevel.High,
            };
            var frame = data.ToBytes();
            Assert.True(SimulatedDrone.IsFlight(frame));
            // A throttle of 256 is written as bytes 1, 0 at index 1, and front/back 256 as 1, 0 at
            // index 5. The trims 126 and 0 sit at 9 and 10, and byte 11 holds all the flags
            // together with the speed.
            Assert.Equal(new byte[] { 0x66, 1, 0, 0, 0, 1, 0, 0, 0, 126, 0, 0b1111_1010 }, frame[..12]);
            Assert.Equal("throttle 256, rotation 0, front/back 256, left/right 0, trims 126/0, take-off 1, headless 1, return 1, adjust 1, emergency 1, speed 2",
                SimulatedDrone.Describe(frame));
        }

        [Fact]
        public void InitOnADeviceWithoutTheServiceLeavesTheDroneLinkAsItWas()
        {
            StartedApp.Start();
            var drone = new SimulatedDrone("AT66-KEEP");
            ControlTests.Connect(drone);
            // Version commands are the 3-byte writes that start with CommandHeader. Counting them
            // before and after shows when the stranger has been looked at.
            bool IsVersionCommand(byte[] f) => f.Length == 3 && f[0] == SimulatedDrone.CommandHeader;
            var versions = drone.Write.Written.Count(IsVersionCommand);

            var stranger = new SimulatedDevice("AT66-NOSERVICE");
            SimulatedRadio.Instance.Add(stranger);
            Ble.Current.Connect(stranger);
            // Init looks at each connected device in turn and asks for the version after each.
            WaitUntil(() => drone.Write.Written.Count(IsVersionCommand) >= versions + 2, "both devices looked at");

            // The drone's write and notify characteristics stay in place after the device without
            // the service has been looked at.
            Assert.Same(drone.Write, FlyControl.Current.WriteChar.Value);
            Assert.Same(drone.Notify, FlyControl.Current.NotifyChar.Value);
            Ble.Current.Disconnect(stranger);
            SimulatedRadio.Instance.Remove(stranger);
        }
    }
}
