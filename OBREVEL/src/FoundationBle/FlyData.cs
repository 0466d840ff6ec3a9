using System;
using System.Linq;
using OBREVEL;
using Xamarin.Essentials;

namespace FoundationBle
{
    public static class FlyState
    {
        public enum Level { Level1 = 1, Level2 = 2, Level3 = 3, Level4 = 4 }

        /// For each level, in seconds: a run within the first earns three stars, within the second
        /// two, within the third one.
        public static readonly ushort[][] stageStarTolerances =
        {
            new ushort[] { 10, 20, 40 },
            new ushort[] { 20, 40, 80 },
            new ushort[] { 10, 20, 40 },
            new ushort[] { 15, 30, 60 },
        };
    }

    /// The game's results, kept in the preferences.
    public static class FlyData
    {
        public static class Store
        {
            /// The level's best time in milliseconds, 0 before it is passed: the history AppRecord keeps.
            public static int getLevelScore(FlyState.Level level) => AppRecord.GetHistorySpeed((int)level);

            /// The stars earned, one digit 1 a star: 11 is two stars, 0 none.
            public static int getLevelStarLockState(FlyState.Level level) => Preferences.Get($"LEVEL_STARS{(int)level}", 0);

            /// A run of the level passed in `time` milliseconds: the best time and the most stars
            /// stay, and the next level opens.
            public static void passLevel(FlyState.Level level, int time)
            {
                var best = getLevelScore(level);
                if (best == 0 || time < best) AppRecord.SetHistorySpeed((int)level, time);
                var stars = FlyState.stageStarTolerances[(int)level - 1].Count(seconds => time <= seconds * 1000);
                var earned = stars == 0 ? 0 : int.Parse(new string('1', stars));
                if (earned > getLevelStarLockState(level)) Preferences.Set($"LEVEL_STARS{(int)level}", earned);
                AppRecord.LevelPassed = Math.Max(AppRecord.LevelPassed, (int)level);
            }
        }
    }
}
