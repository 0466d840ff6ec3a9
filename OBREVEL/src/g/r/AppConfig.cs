/*
 * Fixed identification values for the device link. It holds name lists for drones and pads,
 * matcher functions built from OBREVEL.AppConfig, and a service GUID with its write and notify
 * characteristic GUIDs.
 */
using System;
using Microsoft.FSharp.Core;

namespace g.r
{
    internal static class AppConfig
    {
        internal static readonly string[] DroneNames = new string[]
        {
            "APEX_UART",
            "AT66"
        };

        internal static readonly string[] PadNames = new string[]
        {
            "OrderCard"
        };

        internal static readonly FSharpFunc<string, bool> IsDroneName = new OBREVEL.AppConfig.DroneNameMatcher();
        internal static readonly FSharpFunc<string, bool> IsPadName = new OBREVEL.AppConfig.PadNameMatcher();

        /// <summary>
        /// The drone's service and its write and notify characteristics, built from short hex codes by MakeGuid.
        /// </summary>
        internal static readonly Guid ServiceId = OBREVEL.AppConfig.MakeGuid("AE00");

        internal static readonly Guid WriteCharId = OBREVEL.AppConfig.MakeGuid("AE01");

        internal static readonly Guid NotifyCharId = OBREVEL.AppConfig.MakeGuid("AE02");

        /// <summary>
        /// Counter is a mutable static shared by all code that uses it, with no synchronization
        /// here.
        /// </summary>
        internal static int Counter;
    }
}
