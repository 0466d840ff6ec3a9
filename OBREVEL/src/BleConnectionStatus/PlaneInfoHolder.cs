/*
 * A static constructor creates the shared PlaneInfo instance, and a function object writes
 * messages to the debug log under a fixed tag.
 */
using OBREVEL;
using Microsoft.FSharp.Core;

namespace BleConnectionStatus
{
    internal static class PlaneInfoHolder
    {
        static PlaneInfoHolder()
        {
            PlaneInfo.sharedInstance = new PlaneInfo();
        }

        internal sealed class PlaneTagLogger : FSharpFunc<string, Unit>
        {
            public string Tag;

            internal PlaneTagLogger(string tag)
            {
                Tag = tag;
            }

            public override Unit Invoke(string message)
            {
                Common.DLog.TagD("===>", Tag, message);
                // Returning null yields F# unit.
                return null;
            }
        }
    }
}
