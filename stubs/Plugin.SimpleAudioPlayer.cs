// Stand-in for Plugin.SimpleAudioPlayer (not served here): a player that reports playing.
using System;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool IsPlaying { get; }
        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer Current { get; } = new ReportingPlayer();
    }

    public class ReportingPlayer : ISimpleAudioPlayer
    {
        public bool IsPlaying { get; private set; }
        public void Play()
        {
            // Stays true for good; the real player clears it when playback ends.
            IsPlaying = true;
            Console.WriteLine("[audio] playing");
        }
    }
}
