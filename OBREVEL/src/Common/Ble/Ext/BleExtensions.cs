/*
 * Wraps Plugin.BLE's async service and characteristic lookups as blocking calls and adds option
 * helpers that treat null as F#'s None, so a lookup chains as Find, then Map, then IfSome or
 * IsSome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;

namespace Common.Ble.Ext
{
    /// Plugin.BLE's lookups in the option style of the F# code around them.
    public static class BleExtensions
    {
        public static IEnumerable<IService> GetServices(this IDevice device) => device.GetServicesAsync().Result;

        public static IEnumerable<ICharacteristic> GetCharacteristics(this IService service) => service.GetCharacteristicsAsync().Result;

        /// <summary>
        /// Returns Some of the first item the predicate accepts and stops there; an empty source or
        /// no match gives null, which is None.
        /// </summary>
        public static FSharpOption<T> Find<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            foreach (var item in source)
                if (predicate(item)) return FSharpOption<T>.Some(item);
            return null;
        }

        /// <summary>
        /// Acts as a bind: the binder returns an option itself, so a None anywhere in a chain stays
        /// None.
        /// </summary>
        public static FSharpOption<U> Map<T, U>(this FSharpOption<T> option, Func<T, FSharpOption<U>> binder) =>
            option == null ? null : binder(option.Value);

        public static void IfSome<T>(this FSharpOption<T> option, Action<T> action)
        {
            if (option != null) action(option.Value);
        }

        public static bool IsSome<T>(this FSharpOption<T> option) => option != null;
    }
}
