// Stand-in for Xamarin.Essentials: the served package's build for this platform has no
// implementation (the phone supplies it), so this holds the members the project calls.
// Preferences are kept in a file in the folder named by the setting OBREVEL_PREFS_DIR (default: the
// user's local application data folder, OBREVEL); permissions are granted; the sensors report what
// the host feeds them; screen-on and vibration are recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object gate = new object();

        public static string FilePath => Path.Combine(
            Environment.GetEnvironmentVariable("OBREVEL_PREFS_DIR") is string dir && dir != ""
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBREVEL"),
            "preferences.json");

        static Dictionary<string, string> Load() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

        static string Read(string key) { lock (gate) return Load().TryGetValue(key, out var value) ? value : null; }

        static void Write(string key, string value)
        {
            lock (gate)
            {
                var values = Load();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }

        public static string Get(string key, string defaultValue) => Read(key) ?? defaultValue;
        public static int Get(string key, int defaultValue) => int.TryParse(Read(key), out var value) ? value : defaultValue;
        public static void Set(string key, string value) => Write(key, value);
        public static void Set(string key, int value) => Write(key, value.ToString());
    }

    public static class FileSystem
    {
        /// The app's own data folder: the preferences' folder.
        public static string AppDataDirectory => Path.GetDirectoryName(Preferences.FilePath);
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission { }
        public class LocationWhenInUse : BasePermission { }

        /// <summary>
        /// Always Granted with no prompt, whereas Xamarin.Essentials asks the user and can give
        /// Denied.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(PermissionStatus.Granted);
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// Only a recorded flag, whereas Xamarin.Essentials keeps the phone's screen awake while it
        /// is true.
        /// </summary>
        public static bool KeepScreenOn { get; set; }
    }

    public static class Vibration
    {
        /// The length of the last vibration in milliseconds, 0 once cancelled.
        public static double LastDuration { get; private set; }
        public static void Vibrate() => Vibrate(500);
        public static void Vibrate(double duration)
        {
            LastDuration = duration;
            Console.WriteLine($"[vibrate] {duration} ms");
        }
        public static void Cancel() => LastDuration = 0;
    }

    public enum SensorSpeed { Default, UI, Game, Fastest }

    public class AccelerometerData
    {
        public AccelerometerData(Vector3 acceleration) => Acceleration = acceleration;
        public Vector3 Acceleration { get; }
    }

    public class AccelerometerChangedEventArgs : EventArgs
    {
        public AccelerometerChangedEventArgs(AccelerometerData reading) => Reading = reading;
        public AccelerometerData Reading { get; }
    }

    public class GyroscopeData
    {
        public GyroscopeData(Vector3 angularVelocity) => AngularVelocity = angularVelocity;
        public Vector3 AngularVelocity { get; }
    }

    public class GyroscopeChangedEventArgs : EventArgs
    {
        public GyroscopeChangedEventArgs(GyroscopeData reading) => Reading = reading;
        public GyroscopeData Reading { get; }
    }

    public class OrientationSensorData
    {
        public OrientationSensorData(Quaternion orientation) => Orientation = orientation;
        public Quaternion Orientation { get; }
    }

    public class OrientationSensorChangedEventArgs : EventArgs
    {
        public OrientationSensorChangedEventArgs(OrientationSensorData reading) => Reading = reading;
        public OrientationSensorData Reading { get; }
    }

    public static class Accelerometer
    {
        public static bool IsMonitoring { get; private set; }
        public static event EventHandler<AccelerometerChangedEventArgs> ReadingChanged;
        /// <summary>
        /// The speed is ignored and a second Start is accepted, whereas Xamarin.Essentials throws
        /// when the sensor is already started; readings arrive only through Feed.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;
        public static void Stop() => IsMonitoring = false;
        /// The host tilts the phone: a reading reaches the app while the sensor is monitoring.
        public static void Feed(Vector3 acceleration)
        {
            if (IsMonitoring) ReadingChanged?.Invoke(null, new AccelerometerChangedEventArgs(new AccelerometerData(acceleration)));
        }
    }

    public static class Gyroscope
    {
        public static bool IsMonitoring { get; private set; }
        public static event EventHandler<GyroscopeChangedEventArgs> ReadingChanged;
        /// <summary>
        /// As with the accelerometer, a second Start is accepted here, unlike Xamarin.Essentials,
        /// which throws.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;
        public static void Stop() => IsMonitoring = false;
        public static void Feed(Vector3 angularVelocity)
        {
            if (IsMonitoring) ReadingChanged?.Invoke(null, new GyroscopeChangedEventArgs(new GyroscopeData(angularVelocity)));
        }
    }

    public static class OrientationSensor
    {
        public static bool IsMonitoring { get; private set; }
        public static event EventHandler<OrientationSensorChangedEventArgs> ReadingChanged;
        /// <summary>
        /// As with the accelerometer, a second Start is accepted here, unlike Xamarin.Essentials,
        /// which throws.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;
        public static void Stop() => IsMonitoring = false;
        public static void Feed(Quaternion orientation)
        {
            if (IsMonitoring) ReadingChanged?.Invoke(null, new OrientationSensorChangedEventArgs(new OrientationSensorData(orientation)));
        }
    }
}
