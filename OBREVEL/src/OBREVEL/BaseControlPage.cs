/*
 * A generic page that loads the XAML of `T`, takes two control pads, two trim seek bars and five
 * mode buttons from it, and turns their input into values in the `FlySendData` packet taken from
 * `Common.CommonModule.SendData`. Raw touches are routed to the left or right pad by their X
 * position. The pads' move events become channel values centred on 128. Stick and trim values rely
 * on the periodic send that starts in `OnAppearing`, while the take-off, headless and return
 * buttons also write the packet straight over BLE. While the gravity sensor is switched on, its
 * readings overwrite the right-hand channels. The constructor must load the XAML and find the
 * named elements before `initUI`, `initListener` and `initSensor` run, because those use the
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using com.apex.device.at66;
using Rg.Plugins.Popup.Services;
using Microsoft.FSharp.Control;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Plugin.Hud;
using CommonFSharp;

namespace OBREVEL
{
    /// <summary>
    /// `T` picks the XAML that the constructor loads, so a derived page passes itself, as `GamePage
    /// : BaseControlPage&lt;GamePage&gt;` does.
    /// </summary>
    [Serializable]
    public class BaseControlPage<T> : ContentPage
    {
        [field: NonSerialized]
        internal FSharpFunc<string, Unit> log = Common.CommonModule.log;

        [field: NonSerialized]
        internal CompositeDisposable disposeBag = new CompositeDisposable();

        /// <summary>
        /// Holds points by touch id: they are added on move, removed on down and up, and the map is
        /// emptied on end.
        /// </summary>
        [field: NonSerialized]
        internal FSharpMap<string, Point> touchMap = MapModule.Empty<string, Point>();

        /// <summary>
        /// The last touch routed to each side; they are set in down and move, and cleared in
        /// `OnTouchEnd`.
        /// </summary>
        [field: NonSerialized]
        internal FSharpOption<IdPoint> leftTouch = null;

        [field: NonSerialized]
        internal FSharpOption<IdPoint> rightTouch = null;

        [field: NonSerialized]
        internal ControlPadView leftPad = null;

        [field: NonSerialized]
        internal ControlPadView rightPad = null;

        [field: NonSerialized]
        internal SeekBarView fbSeekBarView = null;

        [field: NonSerialized]
        internal SeekBarView lrSeekBarView = null;

        [field: NonSerialized]
        internal CircleBgButton sensorButton = null;

        [field: NonSerialized]
        internal CircleBgButton takeOffButton = null;

        [field: NonSerialized]
        internal CircleBgButton headlessButton = null;

        [field: NonSerialized]
        internal CircleBgButton turnBackButton = null;

        [field: NonSerialized]
        internal CircleBgButton speedButton = null;

        [field: NonSerialized]
        internal bool gSensorEnabled = false;

        [field: NonSerialized]
        internal FSharpOption<IDisposable> gSensorDisposable = null;

        [field: NonSerialized]
        internal FSharpOption<IDisposable> connDisposable = null;

        [field: NonSerialized]
        internal FlySendData sendData = Common.CommonModule.SendData.Value;

        /// <summary>
        /// These refer to the same views as `leftPad` and `rightPad`; they are exposed through the
        /// `LeftPad` and `RightPad` properties.
        /// </summary>
        [field: NonSerialized]
        internal ControlPadView LeftPadView = null;

        [field: NonSerialized]
        internal ControlPadView RightPadView = null;

        /// <summary>
        /// Backing field for `AutoStopSend`; it defaults to false, but the constructor sets it to
        /// true.
        /// </summary>
        [field: NonSerialized]
        internal bool AutoStopSendValue = false;

        /// Loads the page's XAML (the page type's own), takes its named elements and starts it.
        public BaseControlPage()
        {
            // Must come first: `FindByName` finds nothing until the XAML is loaded.
            this.LoadFromXaml(typeof(T));
            leftPad = LeftPadView = this.FindByName<ControlPadView>("leftPad");
            rightPad = RightPadView = this.FindByName<ControlPadView>("rightPad");
            fbSeekBarView = this.FindByName<SeekBarView>("fbSeekBarView");
            lrSeekBarView = this.FindByName<SeekBarView>("lrSeekBarView");
            sensorButton = this.FindByName<CircleBgButton>("sensorButton");
            takeOffButton = this.FindByName<CircleBgButton>("takeOffButton");
            headlessButton = this.FindByName<CircleBgButton>("headlessButton");
            turnBackButton = this.FindByName<CircleBgButton>("turnBackButton");
            speedButton = this.FindByName<CircleBgButton>("speedButton");
            // The seek bars start from the packet's current trims, so the display matches what is
            // being sent.
            fbSeekBarView.Num = sendData.FrontBackTune;
            lrSeekBarView.Num = sendData.LeftRightTune;
            AutoStopSend = true;
            initUI();
            initListener();
            initSensor();
        }

        public void Back(Object o, EventArgs e)
        {
            Common.RxPublisher.Publish(EventName.Back.ToString());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Periodic sending restarts each time the page is shown.
            FlyControl.Current.StartSend();
        }

        protected override void OnDisappearing()
        {
            // With `AutoStopSend` false, sending goes on after the page is hidden; `GamePage`
            // copies the flag to the next level's page.
            if(AutoStopSend)
            {
                FlyControl.Current.StopSend();
            }

            base.OnDisappearing();
        }

        public void OnTouchDown(Object sender, XTouchEventArgs args)
        {
            // On iOS the 110 threshold is used as is; elsewhere it is multiplied by the scaling
            // factor, so a factor of 2 moves the boundary to x = 220.
            double scale = string.Equals(Device.RuntimePlatform,"iOS") ? 1d : Device.Info.ScalingFactor;
            // Drops the new touches' ids from `touchMap` before they are routed.
            MapModule.Iterate(FuncConvert.FromAction<string, Point>((id, point) => { this.touchMap = MapModule.Remove(id, this.touchMap); }), args.Touches);
            // Each new point goes to the pad on its side.
            MapModule
                .Iterate(FuncConvert.FromAction<string, Point>((id, point) =>
                {
                    // left
                    if (point.X < 110 * scale)
                    {
                        // Points with X below `110 * scale` drive the left pad and all others
                        // drive the right; with a scale of 2, x = 150 goes left.
                        this.leftTouch = FSharpOption<IdPoint>.Some(new IdPoint(id, point.X, point.Y));
                        this.leftPad.OnDown(point.X, point.Y);

                        return;
                    }

                    // right
                    this.rightTouch = FSharpOption<IdPoint>.Some(new IdPoint(id, point.X, point.Y));
                    this.rightPad.OnDown(point.X, point.Y);

                }), args.Touches);
        }

        public void OnTouchMove(Object sender, XTouchEventArgs args)
        {
            double scale = string.Equals(Device.RuntimePlatform, "iOS") ? 1d : Device.Info.ScalingFactor;

            MapModule
                .Iterate(FuncConvert.FromAction<string, Point>((id, point) =>
                {
                    // `MapModule.Add` replaces an existing entry for the same id.
                    this.touchMap = MapModule.Add(id, point, this.touchMap);

                    // left
                    if (point.X < 110 * scale)
                    {
                        this.leftTouch = FSharpOption<IdPoint>.Some(new IdPoint(id, point.X, point.Y));

                        // The side is decided again on every move, so a finger that crosses the
                        // boundary drives the other pad from then on.
                        this.leftPad.OnMove(point.X, point.Y);
                        return;
                    }

                    // right
                    this.rightTouch = FSharpOption<IdPoint>.Some(new IdPoint(id, point.X, point.Y));
                    this.rightPad.OnMove(point.X, point.Y);
                }),
                args.Touches);
        }

        public void OnTouchUp(Object sender, XTouchEventArgs args)
        {
            // Only forgets the ids; the pads are reset in `OnTouchEnd`.
            MapModule.Iterate(FuncConvert.FromAction<string, Point>((id, point) => { this.touchMap = MapModule.Remove(id, this.touchMap); }), args.Touches);
        }

        public void ResetLeftPad()
        {
            // 128 is the centre of a channel, the same value a zero pad ratio gives in
            // `OnLeftPadMove`.
            this.sendData.Rotation = 128;
            this.sendData.Throttle = 128;

            this.leftPad.Reset();
        }

        public void ResetRightPad()
        {
            this.sendData.LeftRight = 128;
            this.sendData.FrontBack = 128;
            this.rightPad.Reset();
        }

        public void OnTouchEnd(Object sender, XTouchEventArgs args)
        {
            // Clears all touch state at once and resets both pads.
            this.touchMap = MapModule.Empty<string, Point>();

            this.leftTouch = null;
            this.rightTouch = null;

            this.leftPad.Reset();
            this.rightPad.Reset();
        }

        public void OnLeftPadMove(Object sender, ControlPadEventArgs args)
        {
            double xr = args.RatioX;
            double yr = args.RatioY;

            // Dead zone: a ratio whose magnitude is below 0.1 counts as 0, so small offsets near
            // the centre send exactly 128.
            double x = Math.Abs(xr) < 0.1 ? 0 : xr;
            double y = Math.Abs(yr) < 0.1 ? 0 : yr;

            // Y is inverted. With RatioX 0.5 and RatioY 0.5, rotation is 128+64=192 and throttle
            // is 128-64=64. Ratios of ±1 reach 0 and 256. The cast truncates toward zero, so 0.33
            // gives 42.
            this.sendData.Rotation = 128 + (int)(128 * x);
            this.sendData.Throttle = 128 - (int)(128 * y);
        }

        public void OnRightPadMove(Object sender, ControlPadEventArgs args)
        {
            double xr = args.RatioX;
            double yr = args.RatioY;

            double x = Math.Abs(xr) < 0.1 ? 0 : xr;
            double y = Math.Abs(yr) < 0.1 ? 0 : yr;

            // Same mapping as the left pad. `initSensor` also writes these two channels, and
            // `ResetRightPad` sets them back to 128.
            this.sendData.LeftRight = 128 + (int)(128 * x);
            this.sendData.FrontBack = 128 - (int)(128 * y);
        }

        public void IncreaseFBTune(Object o, EventArgs e)
        {
            ChangeFBTune(1);
        }

        public void DecreaseFBTune(Object o, EventArgs e)
        {
            ChangeFBTune(-1);
        }

        public void ChangeFBTune(double offset)
        {
            // Clamps the trim to 0..126: 126+1 stays at 126, and 0-1 stays at 0.
            double newNum = Math.Max(0, Math.Min(this.fbSeekBarView.Num + offset, 126));

            this.fbSeekBarView.Num = newNum;
            // The cast drops any fraction the seek bar value has.
            this.sendData.FrontBackTune = (int)newNum;
        }

        public void IncreaseLRTune(Object o, EventArgs e)
        {
            ChangeLRTune(1);
        }

        public void DecreaseLRTune(Object o, EventArgs e)
        {
            ChangeLRTune(-1);
        }

        public void ChangeLRTune(double offset)
        {
            double newNum = Math.Max(0, Math.Min(this.lrSeekBarView.Num + offset, 126));

            this.lrSeekBarView.Num = newNum;
            this.sendData.LeftRightTune = (int)newNum;
        }

        internal void initSensor()
        {
            GSensor instance = GSensor.Current;

            // Rx `Throttle` passes a reading only after 25 ms with no newer one. `Where` checks
            // `gSensorEnabled` on each reading, so the subscription lives for the page while the
            // flag gates it.
            gSensorDisposable = FSharpOption<IDisposable>.Some(
               instance.OnAcceleration
                .Throttle(TimeSpan.FromMilliseconds(25))
                .Where(vector => this.gSensorEnabled)
                .Subscribe(vector =>
                {
                    // On disconnect, the sensor mode is switched off in the flag and the button,
                    // so later readings are dropped by the `Where` filter.
                    if (!FlyControl.Current.IsDeviceConnected)
                    {
                        this.gSensorEnabled = false; // stop send
                        this.sensorButton.IsSelected = false;

                        return;
                    }

                    // send here
                    var frontBack = Common.CommonModule.GSensorFrontBackValue(vector);
                    var leftRight = Common.CommonModule.GSensorLeftRightValue(vector);

                    this.sendData.FrontBack = frontBack;
                    this.sendData.LeftRight = leftRight;
                }));

        }

        public void GSensorClicked(Object o, EventArgs e)
        {
            log.Invoke("this.GSensorClicked");

            GSensor instance = GSensor.Current;

            // The toggle is based on the page's flag, but the new state is read back from
            // `IsMonitoring`, so if `Start` does not begin monitoring, the button stays
            // unselected.
            if (this.gSensorEnabled)
            {
                instance.Stop();
            }
            else
            {
                instance.Start();
            }

            var flag = instance.IsMonitoring;

            this.sensorButton.IsSelected = flag;
            this.gSensorEnabled = flag;

            // Turning the sensor on centres the right channels at once. Turning it off centres
            // them 100 ms later through `Util.Delay`.
            if (flag)
            {
                this.ResetRightPad();
            }
            else
            {
                Util.Delay(100, FuncConvert.FromAction(() =>
                {
                    this.ResetRightPad();
                }));
            }
        }

        public void TakeOffClicked(Object o, EventArgs e)
        {
            // The button stays selected until the background write has finished.
            this.takeOffButton.IsSelected = true;

            // The take-off flag travels in the packet and is written once straight over BLE,
            // outside the periodic send, then cleared so the periodic send does not repeat it.
            this.sendData.IsTogglingTakeOff = true;
            log.Invoke("take off start");

            FSharpAsync
                .Start(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unit =>
                {
                    BleKit.write(FlyControl.Current.WriteUuid, this.sendData);
                    this.sendData.IsTogglingTakeOff = false;

                    Common.CommonModule.RunOnMainThread(() =>
                   {
                       log.Invoke("take off end");
                       this.takeOffButton.IsSelected = false;
                   });

                    return FSharpAsync.AwaitTask(Task.CompletedTask);
                })), null);
        }

        public void HeadlessClicked(Object o, EventArgs e)
        {
            // Unlike take-off and return, the headless flag stays in the packet after the write,
            // so periodic sends keep carrying it.
            this.headlessButton.IsSelected = !this.headlessButton.IsSelected;

            this.sendData.IsHeadless = this.headlessButton.IsSelected;

            FSharpAsync
                .Start(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unit =>
                {
                    BleKit.write(FlyControl.Current.WriteUuid, this.sendData);

                    return FSharpAsync.AwaitTask(Task.CompletedTask);
                })), null);
        }

        public void TurnBackClicked(Object o, EventArgs e)
        {
            this.turnBackButton.IsSelected = true;

            // A one-shot flag handled like take-off: it is written once in the background, then
            // cleared, and the button is deselected on the main thread.
            this.sendData.IsReturning = true;

            FSharpAsync
                .Start(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unit =>
                {
                    BleKit.write(FlyControl.Current.WriteUuid, this.sendData);
                    this.sendData.IsReturning = false;

                    Common.CommonModule.RunOnMainThread(() =>
                    {
                        this.turnBackButton.IsSelected = false;
                    });

                    return FSharpAsync.AwaitTask(Task.CompletedTask);
                })), null);
        }

        public void SpeedClicked(Object o, EventArgs e)
        {
            this.sendData.NextSpeed();

            this.DisplaySpeed();
        }

        public void DisplaySpeed() { displaySpeed(); }

        internal void displaySpeed()
        {
            // Any speed level other than Low, Medium or High falls back to the low image.
            var speedSource = sendData.Speed == SpeedLevel.Low ? "speed_l.png" : sendData.Speed == SpeedLevel.Medium ? "speed_m.png" : sendData.Speed == SpeedLevel.High ? "speed_h.png":"speed_l.png" ;
            this.speedButton.Source = ImageSource.FromFile(speedSource);
        }

        public ControlPadView LeftPad { get { return this.LeftPadView; } }
        public ControlPadView RightPad { get { return this.RightPadView; } }

        internal void initUI()
        {
            // Button states start from the packet, so a packet carried over from earlier shows its
            // speed and headless mode.
            this.DisplaySpeed();
            this.headlessButton.IsSelected = this.sendData.IsHeadless;
        }

        internal void initListener()
        {
            // device change callback

            Common.Ble.Ble instance = Common.Ble.Ble.Current;

            // The subscription is kept in `disposeBag`. RSSI detection runs while the current
            // device is in the connected list and stops otherwise; any exception from this check
            // is swallowed.
            this.disposeBag.Add(instance.OnConnectedDevices
                .Subscribe(list =>
                {
                    try
                    {
                        if(list.Contains(FlyControl.Current.Device))
                        {
                            FlyControl.Current.BeginDetectRssi();
                        }
                        else
                        {
                            FlyControl.Current.StopDetectRssi();
                        }
                    }
                    catch (Exception e)
                    {
                        // no thing
                    }
                }));
        }

        public void OnBleClicked(Object o, EventArgs e)
        {
            // The scan screen is opened only when no device is connected.
            if(!FlyControl.Current.IsDeviceConnected)
            {
                Common.RxPublisher.Publish(EventName.OpenScan.ToString());
            }
        }

        public bool AutoStopSend
        {
            get { return this.AutoStopSendValue; }
            set { this.AutoStopSendValue = value; }
        }
    }
}
