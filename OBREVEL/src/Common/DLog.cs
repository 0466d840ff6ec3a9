using System;

namespace Common
{
    /// The app's debug log: one tagged line a message, on standard error so that it stays apart from
    /// what the screen shows.
    public static class DLog
    {
        public static void TagD(string marker, string tag, string msg) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {marker} {tag}: {msg}");
    }
}
