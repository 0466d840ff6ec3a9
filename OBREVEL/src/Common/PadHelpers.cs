using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Common
{
    public static class HexExtensions
    {
        /// {0xA5, 0x01} gives "a501".
        public static string ToHexStr(this byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

        /// "a501" or "A5 01" gives {0xA5, 0x01}; anything but pairs of hex digits throws FormatException.
        public static byte[] FromHexStr(this string hex) => Convert.FromHexString(hex.Replace(" ", ""));
    }

    /// What the command pad reports: its notifications, as hex.
    public static class PadParser
    {
        public static void ParseAppPadData(string hex)
        {
            DLog.TagD("===>", "PadParser", $"pad data: {string.Join(" ", hex.FromHexStr().Select(b => b.ToString("x2")))}");
        }
    }
}

namespace Common.Models
{
    using Common;

    /// A command for the pad, as the pad page's TRIAL sends it: {"name": ..., "values": "hex bytes"}.
    public static class CmdPadSendData
    {
        /// The command's bytes; JSON without a "values" string of hex throws.
        public static byte[] ParseWriteCmd(string json)
        {
            var values = JObject.Parse(json)["values"] ?? throw new FormatException("the command has no values");
            return values.Value<string>().FromHexStr();
        }
    }
}

namespace Common.Helpers
{
    public static class Async
    {
        /// Lets a started task run on; its failure is logged.
        public static void Start(Task task)
        {
            task.ContinueWith(t => DLog.TagD("===>", "Async", $"task failed: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
