/*
 * Connects device hardware to the app through three helpers. GSensor passes accelerometer,
 * gyroscope and orientation readings from Xamarin.Essentials into Rx subjects that keep the latest
 * value. SeekBarView stacks a bar and a thumb in an AbsoluteLayout and moves the thumb whenever
 * Min, Max or Num is set. FlyControl is booted once. It then handles each list of connected BLE
 * devices by picking the write and notify characteristics and listening for notifications. Once
 * StartSend is called, it writes the current send data every 50 milliseconds.
 */
using com.apex.device.at66;
using Common;
using Common.Ble;
using Common.Ble.Ext;
using CommonFSharp;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Linq;
using System.Numerics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace OBREVEL
{
    [Serializable]
    public class GSensor
    {
        internal Action<string> log;
        internal SensorSpeed sensorSpeed;
        internal BehaviorSubject<Vector3> onAcceleration;
        internal BehaviorSubject<Vector3> onGyro;
        internal BehaviorSubject<Quaternion> onOrientation;
        /// <summary>
        /// One instance is built when the class is first used and is returned by Current, so its
        /// event handlers are attached only once through this path.
        /// </summary>
        internal static GSensor sharedInstance = new GSensor();

        public GSensor()
        {
            log = s => DLog.TagD("===>", "GSensor", s);
            sensorSpeed = SensorSpeed.Game;
            // Each subject starts with a neutral value, a zero vector or the identity rotation, so
            // a subscriber gets a value at once, before any sensor runs.
            onAcceleration = new BehaviorSubject<Vector3>(Vector3.Zero);
            onGyro = new BehaviorSubject<Vector3>(Vector3.Zero);
            onOrientation = new BehaviorSubject<Quaternion>(Quaternion.Identity);
            // These handlers stay attached for the life of the instance. Start and Stop only
            // switch the sensors on and off.
            Accelerometer.ReadingChanged += (s, e) => onAcceleration.OnNext(e.Reading.Acceleration);
            Gyroscope.ReadingChanged += (s, e) => onGyro.OnNext(e.Reading.AngularVelocity);
            OrientationSensor.ReadingChanged += (s, e) => onOrientation.OnNext(e.Reading.Orientation);
        }

        public static GSensor Current {
            get => sharedInstance;
        }

        public BehaviorSubject<Vector3> OnAcceleration => onAcceleration;

        public BehaviorSubject<Vector3> OnGyro => onGyro;

        public BehaviorSubject<Quaternion> OnOrientation => onOrientation;

        public bool IsMonitoring {
            // Only the orientation sensor is checked, so once it runs, all three sensors count as
            // running.
            get => OrientationSensor.IsMonitoring;
        }

        public void Start()
        {
            if (IsMonitoring)
            {
                return;
            }

            try
            {
                // The three starts share one try block. If one throws, the sensors after it are
                // not started, and the error is only logged, not rethrown.
                OrientationSensor.Start(sensorSpeed);
                Accelerometer.Start(sensorSpeed);
                Gyroscope.Start(sensorSpeed);
            } catch (Exception e)
            {
                log(e.Message);

            }
        }

        public void Stop()
        {
            try
            {
                // Stop has no running check. An exception from one sensor skips the stops after it
                // and is only logged.
                OrientationSensor.Stop();


                Accelerometer.Stop();

                Gyroscope.Stop();
            }
            catch (Exception e)
            {
                log(e.Message);
            }
        }

        public void Toggle()
        {
            if (IsMonitoring)
            {
                Stop();
            }
            else
            {
                Start();
            }
        }
    }
    [Serializable]
    public class SeekBarView : ContentView
    {
        internal AbsoluteLayout container;
        internal Action<string> log;
        internal static BindableProperty BarProperty;
        internal static BindableProperty ThumbProperty;
        internal static BindableProperty OrientationProperty;
        internal static BindableProperty MaxProperty;
        internal static BindableProperty MinProperty;
        internal static BindableProperty NumProperty;

        static SeekBarView()
        {
            // The defaults are horizontal orientation and a range of 0 to 100 with Num at 0.
            BarProperty = BindableProperty.Create(nameof(Bar), typeof(View), typeof(SeekBarView));
            ThumbProperty = BindableProperty.Create(nameof(Thumb), typeof(View), typeof(SeekBarView));
            OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(SeekBarOrientation), typeof(SeekBarView), SeekBarOrientation.Horizontal);
            MaxProperty = BindableProperty.Create(nameof(Max), typeof(double), typeof(SeekBarView), 100.0);
            MinProperty = BindableProperty.Create(nameof(Min), typeof(double), typeof(SeekBarView), 0.0);
            NumProperty = BindableProperty.Create(nameof(Num), typeof(double), typeof(SeekBarView), 0.0);
        }

        public SeekBarView()
        {
            log = s => DLog.TagD("===>", "SeekBarView", s);
            container = new AbsoluteLayout();
            Content = container;
        }

        public Xamarin.Forms.View Bar {
            get => (View)GetValue(BarProperty); set => SetValue(BarProperty, value);
        }
        public Xamarin.Forms.View Thumb {
            get => (View)GetValue(ThumbProperty); set => SetValue(ThumbProperty, value);
        }
        public SeekBarOrientation Orientation {
            get => (SeekBarOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value);
        }
        public double Max {
            get => (double)GetValue(MaxProperty);
            set
            {
                // Only setting Max, Min or Num through these properties moves the thumb. The Bar,
                // Thumb and Orientation setters do not call UpdateDisplay.
                SetValue(MaxProperty, value); UpdateDisplay();
            }
        }
        public double Min {
            get => (double)GetValue(MinProperty);
            set
            {
                SetValue(MinProperty, value); UpdateDisplay();
            }
        }
        public double Num {
            get => (double)GetValue(NumProperty);
            set
            {
                SetValue(NumProperty, value); UpdateDisplay();
            }
        }

        /// <summary>
        /// Pos is the fraction of the range that Num covers. For example, Min 0, Max 100 and Num 25
        /// give 0.25. If Max equals Min, the divisor is zero and the result is not a finite number.
        /// </summary>
        public double Pos { get => (Num - Min) / (Max - Min); }

        public void UpdateDisplay()
        {
            if (Orientation == SeekBarOrientation.Horizontal)
            {
                Bar.SetFill(false, true);
                Thumb.SetFill(false, true);
                // The travel is the width less the thumb's width, so the thumb stays inside the
                // bar. For example, Width 200, Thumb.Width 20 and Pos 0.25 give a travel of 180
                // and a TranslationX of 45.
                var targetWidth = (Width - Thumb.Width);
                Thumb.TranslationX = targetWidth * Pos;
            }
            else
            {
                Bar.SetFill(true, false);
                Thumb.SetFill(true, false);
                var targetHeight = (Height - Thumb.Height);
                // The vertical axis is inverted. With Height 200, Thumb.Height 20 and Pos 0.25,
                // the travel is 180 and TranslationY is 180 - 45 = 135, so the minimum sits at the
                // bottom and the maximum at the top.
                Thumb.TranslationY = targetHeight - targetHeight * Pos;
            }
        }

        protected override void OnParentSet()
        {
            // This runs each time the view gets a parent and rebuilds the container from the
            // current Bar and Thumb.
            log($"on parent set: {Parent}, bar: {Bar}, w: {Width:F6}");
            // The bar is added before the thumb, so the thumb is drawn above it; a bar moved to a
            // new parent is not added twice.
            container.Children.Clear();
            container.Children.Add((View)GetValue(BarProperty));
            container.Children.Add(Thumb);
        }

        protected override Xamarin.Forms.SizeRequest OnMeasure(double w, double h)
        {
            log("this.OnMeasure");
            return base.OnMeasure(w, h);
        }
    }
    [Serializable]
    public class FlyControl
    {
        internal Action<string> log;
        internal FlySendData sendData;
        /// <summary>
        /// An FSharpOption holds null for None, which is why these fields are checked with != null
        /// or ?. below.
        /// </summary>
        internal FSharpOption<IDisposable> sendDisposable;
        internal Subject<byte[]> onReceived;
        internal FSharpOption<IService> service;
        internal FSharpOption<ICharacteristic> writeChar;
        internal FSharpOption<ICharacteristic> notifyChar;
        internal FSharpOption<IDisposable> notifyDisposable;
        /// <summary>
        /// Boot sets this flag so that Init runs at most once through Boot.
        /// </summary>
        internal bool inited;
        internal static FlyControl instance = new FlyControl();
        internal bool deviceConnected;
        internal Subject<byte[]> receivedSubject;
        internal FSharpOption<IDisposable> rssiDisposable;

        public FlyControl()
        {
            log = s => DLog.TagD("===>", "FlyControl", s);
            // StartSend serializes this shared object on each tick.
            sendData = Common.CommonModule.SendData.Value;
            receivedSubject = onReceived = new Subject<byte[]>();
        }

        public bool IsDeviceConnected => deviceConnected;

        public static FlyControl Current {
            get => instance;
        }

        public FlySendData SendData => sendData;

        public void Boot()
        {
            if (inited)
            {
                return;
            }

            inited = true;

            Init();
        }

        public Subject<byte[]> OnReceived => receivedSubject;

        public void Init()
        {
            // The handler runs on every new list of connected devices. deviceConnected is
            // refreshed before the list is walked, whether or not any entry passes the name check.
            Common.Ble.Ble.Current.OnConnectedDevices.Subscribe((xs) =>
            {
                log($"all devices after connected, count: {xs.Count}");
                deviceConnected = Common.Ble.Ble.Current.GetConnected(AppConfig.BLE_DEVICE_PREFIXES) != null;
                xs.ForEach((x) =>
                {
                    log($"name: {x.Name}");
                    // Only names with exactly one hyphen go on, and the part after it is used. For
                    // example, "A-B" gives "B".
                    if (string.IsNullOrEmpty(x.Name))
                    {
                        return;
                    }
                    var sp = x.Name.Split('-');
                    if (sp.Length != 2)
                    {
                        return;
                    }
                    DronInfo.SetName(sp[1]);
                    DronVersion.SetName(sp[1]);
                    // The service lookup yields an option. Map and IfSome act only when a service
                    // with the expected id exists, and each characteristic is stored only if it is
                    // found.
                    var service = x.GetServices().Find((arg) => arg.Id == DronInfo.KServiceId);
                    log($"service: ${service}");

                    service.Map((arg) => arg.GetCharacteristics().Find((c) => c.Id == DronInfo.KWriteCharId))
                        .IfSome((c) =>
                        {
                            writeChar = FSharpOption<ICharacteristic>.Some(c);
                            DronInfo.SetWriteChar(c);
                            log($"get write: {c.Id}, {c.Id}");
                        });
                    service.Map((arg) => arg.GetCharacteristics().Find((c) => c.Id == DronInfo.KNotifyCharId))
                        .IfSome((c) =>
                        {
                            notifyChar = FSharpOption<ICharacteristic>.Some(c);
                            // notifyChar must be assigned before StartListen runs, because
                            // StartListen reads it.
                            StartListen();
                            DronVersion.SetNotifyChar(c);
                            log($"get notify: {c.Id}, {c.Id}");
                        });
                    // These two calls run for every device that passed the name check, even when
                    // neither characteristic was found.
                    DronInfo.SetConnected(true);

                    DronVersion.SendVersionCmd();
                });
            });
        }

        public void StartSend()
        {
            // Stopping first disposes any earlier timer, so two timers do not write at the same
            // time.
            StopSend();

            log("StartSend data!");

            // The timer fires every 50 ms, about 20 times a second. Ticks that come before a write
            // characteristic is known send nothing.
            sendDisposable = FSharpOption<IDisposable>.Some(Observable.Interval(TimeSpan.FromMilliseconds(50)).Subscribe((t) =>
            {
                if (writeChar?.IsSome() == true)
                {
                    var bytes = sendData.ToBytes();
                    writeChar.Value.WriteAsync(bytes, CancellationToken.None);
                }
            }));
        }

        public void StopSend()
        {
            if (sendDisposable != null)
            {
                sendDisposable.Value.Dispose();
            }

            log("StopSend data!");
        }

        public void StartListen()
        {
            log($"start listen: {notifyChar}");
            // Nothing happens until Init has found a notify characteristic.
            if (notifyChar != null)
            {
                // The earlier handler is detached first, so one notification is not handled twice.
                if (notifyDisposable != null)
                {
                    notifyDisposable.Value.Dispose();
                }

                var characteristic = notifyChar.Value;
                EventHandler<CharacteristicUpdatedEventArgs> handler = (sender, args) => OnValueUpdated(args);
                characteristic.ValueUpdated += handler;
                // The disposable removes this exact delegate, which is why the handler is kept in
                // a local.
                notifyDisposable = FSharpOption<IDisposable>.Some(System.Reactive.Disposables.Disposable.Create(() => characteristic.ValueUpdated -= handler));
                Task _ = characteristic.StartUpdatesAsync();
            }
        }

        public void OnValueUpdated(CharacteristicUpdatedEventArgs args)
        {
            // Incoming values are only logged. Nothing is pushed to OnReceived here.
            log($"char: {args.Characteristic.Id.ToString()}, value: {args.Characteristic.Value}");
        }

        public void StopListen()
        {
            if (notifyDisposable != null)
            {
                // The field is cleared after disposing, so a later StopListen or StartListen does
                // not dispose it again.
                notifyDisposable.Value.Dispose();
                notifyDisposable = null;
            }
        }

        public FSharpOption<ICharacteristic> WriteChar => writeChar;

        public FSharpOption<ICharacteristic> NotifyChar => notifyChar;

        public void Write(byte[] bytes)
        {
            // Nothing is written before a write characteristic is found, and the write is not
            // awaited.
            if (writeChar != null)
            {
                writeChar.Value.WriteAsync(bytes, CancellationToken.None);
            }
        }

        public Guid WriteUuid => DronInfo.KWriteCharId;

        /// The connected drone, or null.
        public IDevice Device => Common.Ble.Ble.Current.GetConnected(AppConfig.BLE_DEVICE_PREFIXES)?.Value;

        /// Reads the drone's signal strength once a second while it is connected.
        public void BeginDetectRssi()
        {
            // Any running timer is stopped first, so only one timer logs at a time.
            StopDetectRssi();
            // When no device is connected, Device is null and the logged value is empty.
            rssiDisposable = FSharpOption<IDisposable>.Some(Observable.Interval(TimeSpan.FromSeconds(1)).Subscribe(t => log($"rssi: {Device?.Rssi}")));
        }

        public void StopDetectRssi()
        {
            if (rssiDisposable != null)
            {
                rssiDisposable.Value.Dispose();
                rssiDisposable = null;
            }
        }

        public byte CheckSum(byte[] bytes)
        {
            // The checksum is the XOR of all bytes, starting from 0. For {0x01, 0x02, 0x03},
            // 0x01^0x02 = 0x03 and then 0x03^0x03 = 0. An empty array gives 0, and a null array
            // throws.
            return bytes.Aggregate((byte)0, (acc, b) => (byte)(acc ^ b));
        }
    }
}
