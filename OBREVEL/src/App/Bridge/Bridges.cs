/*
 * Adapts F# function values to .NET callbacks for event routing, choosing a device from a BLE
 * scan, remembering the last connected device, and hooking an AppDomain's unhandled-exception
 * event. The exception types compose: the factory wraps a curried F# callback of sender then args
 * in a forwarder and returns it as an UnhandledExceptionEventHandler. The subscriber adds that
 * handler to the AppDomain it was built with, and the unsubscriber removes it. Removal needs the
 * delegate from that same factory call, because a new call wraps a new forwarder and yields a
 * delegate that does not match.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;

namespace App.Bridge {
    internal static class Bridges {
        internal static class RouteEventAction {
            internal static void Invoke(Common.RxEvent routeEvent) {
                OBREVEL.Router.route(routeEvent);
            }
        }

        internal static class DevicePrefixFilter {
            /// <summary>
            /// Keeps a scanned device only when its name passes the configured prefix check; the
            /// name goes in unchanged, so what happens to an unnamed device depends on that check.
            /// </summary>
            internal static bool Invoke(IDevice d) {
                return OBREVEL.AppConfig.isDevicePrefixMatched.Invoke(d.Name);
            }
        }

        internal static class HasDevices {
            internal static bool Invoke(List<IDevice> ds) {
                return ds.Count > 0;
            }
        }

        internal static class FirstDevice {
            /// <summary>
            /// Assumes a non-empty list, so it belongs after HasDevices; on an empty list the
            /// indexer throws ArgumentOutOfRangeException.
            /// </summary>
            internal static IDevice Invoke(List<IDevice> ds) {
                return ds[0];
            }
        }

        internal sealed class LastDeviceSaver {
            public string TAG;
            public LastDeviceSaver(string TAG) {
                this.TAG = TAG;
            }
            internal void Invoke(IDevice d) {
                // Each call overwrites the stored id, so only the most recent connection is
                // remembered.
                Preferences.Set("LAST_DEVICE_ID", d.Id.ToString());
                Common.DLog.TagD("===>", TAG, String.Format("record connected id: {0}", d.Id.ToString()));
            }
        }

        internal sealed class UnhandledExceptionSubscriber : FSharpFunc<UnhandledExceptionEventHandler, Unit> {
            public AppDomain eventTarget;
            internal UnhandledExceptionSubscriber(AppDomain eventTarget) {
                this.eventTarget = eventTarget;
            }
            public override Unit Invoke(UnhandledExceptionEventHandler eventDelegate) {
                eventTarget.UnhandledException += eventDelegate;
                // F# represents its unit value as null, so returning null completes the call.
                return null;
            }
        }

        internal sealed class UnhandledExceptionUnsubscriber : FSharpFunc<UnhandledExceptionEventHandler, Unit> {
            public AppDomain eventTarget;
            internal UnhandledExceptionUnsubscriber(AppDomain eventTarget) {
                this.eventTarget = eventTarget;
            }
            public override Unit Invoke(UnhandledExceptionEventHandler eventDelegate) {
                eventTarget.UnhandledException -= eventDelegate;
                return null;
            }
        }

        internal sealed class UnhandledExceptionForwarder {
            public FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>> callback;
            public UnhandledExceptionForwarder(FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>> callback) {
                this.callback = callback;
            }
            internal void Invoke(object sender, UnhandledExceptionEventArgs args) {
                // InvokeFast applies the curried callback to both arguments in one step, instead
                // of applying it to sender and then applying the returned function to args.
                FSharpFunc<object, UnhandledExceptionEventArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        internal sealed class UnhandledExceptionHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>>, UnhandledExceptionEventHandler> {
            internal UnhandledExceptionHandlerFactory() {
            }
            public override UnhandledExceptionEventHandler Invoke(FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>> callback) {
                return new UnhandledExceptionEventHandler(new UnhandledExceptionForwarder(callback).Invoke);
            }
        }

        internal sealed class UnhandledExceptionLogger : FSharpFunc<UnhandledExceptionEventArgs, Unit> {
            public string TAG;
            internal UnhandledExceptionLogger(string TAG) {
                this.TAG = TAG;
            }
            public override Unit Invoke(UnhandledExceptionEventArgs evt) {
                // Only the message is logged, so the stack trace and any inner exceptions are not
                // recorded.
                Common.DLog.TagD("===>", TAG, ((Exception)evt.ExceptionObject).Message);
                return null;
            }
        }
    }
}
