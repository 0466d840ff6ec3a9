/*
 * Keeps app settings in Xamarin.Essentials Preferences as static key-value pairs, and holds the
 * screen's safe-area insets in a static field that is never written to Preferences.
 */
using System;
using Xamarin.Essentials;

namespace OBREVEL
{
    [Serializable]
    public class AppRecord
    {
        internal static Xamarin.Forms.Thickness safeArea;

        public static string LastDeviceId {
            get => Preferences.Get("LAST_DEVICE_ID", "");
            set => Preferences.Set("LAST_DEVICE_ID", value);
        }

        public static int LevelPassed {
            get => Preferences.Get("PASSED_LEVEL_KEY", 0);
            set => Preferences.Set("PASSED_LEVEL_KEY", value);
        }

        ///历史最快速度
        public static int GetHistorySpeed(int level)
        {
            // Each level has its own key, so level 3 uses HISTORY_SPEED3. A level with no saved
            // speed reads as 0.
            var key = $"HISTORY_SPEED{level}";
            return Preferences.Get(key, 0);
        }

        public static void SetHistorySpeed(int level, int speed)
        {
            var key = $"HISTORY_SPEED{level}";
            Preferences.Set(key, speed);
        }

        public static void SetDroneNewName(string id, string newName)
        {
            // The drone id itself is the key, so a name sits beside the other settings and an
            // unknown id reads as an empty string.
            Preferences.Set(id, newName);
        }
        public static string GetDroneNewName(string id)
        {
            return Preferences.Get(id, "");
        }

        public static Xamarin.Forms.Thickness SafeAreaInsects {
            get => safeArea;
            set => safeArea = value;
        }
    }
}
