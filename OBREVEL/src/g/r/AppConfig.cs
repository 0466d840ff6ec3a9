using System;
using Microsoft.FSharp.Core;

namespace g.r
{
    /// <summary>
    /// Shared constants for finding and talking to the device.
    /// </summary>
    internal static class AppConfig
    {
        /// <summary>
        /// Device names to look for when scanning.
        /// </summary>
        internal static readonly string[] SupportedNames = new string[]
        {
            "APEX_UART",
            "AT66"
        };

        internal static readonly string[] FeatureNames = new string[]
        {
            "OrderCard"
        };

        internal static readonly FSharpFunc<string, bool> NameValidator = new OBREVEL.AppConfig.nx();
        internal static readonly FSharpFunc<string, bool> ValueValidator = new OBREVEL.AppConfig.ny();

        /// <summary>
        /// Service identifiers built from short hex codes by MakeGuid.
        /// </summary>
        internal static readonly Guid ServiceIdA = OBREVEL.AppConfig.MakeGuid("AE00");

        internal static readonly Guid ServiceIdB = OBREVEL.AppConfig.MakeGuid("AE01");

        internal static readonly Guid ServiceIdC = OBREVEL.AppConfig.MakeGuid("AE02");

        internal static int Counter;
    }
}
