/*
 * Wraps Plugin.BLE adapter events and device checks in FSharpFunc closures and plain predicate
 * objects, and its static constructor creates the shared Ble instance. Five events each get the
 * same set of closures: adapter state change, device discovered, connected, disconnected and
 * connection lost. One closure adds an EventHandler to the event, one removes it, and a factory
 * turns a curried F# callback (sender, then arguments) into an EventHandler. A further closure per
 * event holds a Ble owner and forwards the arguments to its log, its callbacks or an error
 * subject. The remaining classes compare devices by Id, match device names against prefixes, or
 * compose curried string functions.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Common;
using Common.Ble;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System.Reactive.Subjects;

namespace BleAdapters
{
    internal static class BleWiring
    {
        /// <summary>
        /// Static int, zero until assigned. It is BleWiring's only static field, so accessing it is
        /// the member access here that runs the static constructor.
        /// </summary>
        internal static int StateCode;

        /// <summary>
        /// The static constructor runs once per app domain, before this type is first used. That
        /// first use therefore creates the shared Ble instance.
        /// </summary>
        static BleWiring()
        {
            // Creating one of the nested classes, such as TagLogger, does not run this
            // constructor. Nested types have their own type initialization, so Ble.Instance is set
            // only once BleWiring itself is touched.
            Ble.Instance = new Ble();
        }

        /// <summary>
        /// Logs each message through DLog.TagD with the fixed tags "===&gt;" and "Ble". As an
        /// FSharpFunc&lt;string, Unit&gt;, it can be passed wherever a string logging function is
        /// expected.
        /// </summary>
        internal sealed class TagLogger : FSharpFunc<string, Unit>
        {
            internal TagLogger()
            {
            }

            public override Unit Invoke(string message)
            {
                DLog.TagD("===>", "Ble", message);
                // Null is how the F# unit value is represented, so the Unit-returning closures in
                // this class return null after their side effect.
                return null;
            }
        }

        /// <summary>
        /// Adds a supplied handler to the StateChanged event of the IBluetoothLE captured at
        /// construction. With UnsubscribeStateChanged and StateChangedHandlerFactory, it gives the
        /// add, remove and create-handler functions for that one event.
        /// </summary>
        internal sealed class SubscribeStateChanged : FSharpFunc<EventHandler<BluetoothStateChangedArgs>, Unit>
        {
            public IBluetoothLE eventTarget;

            internal SubscribeStateChanged(IBluetoothLE eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<BluetoothStateChangedArgs> eventDelegate)
            {
                eventTarget.StateChanged += eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Delegate removal matches on target object and method. Only the EventHandler that the
        /// factory built for the add call will detach; a handler from a second factory call wraps a
        /// different dispatcher object and leaves the subscription in place.
        /// </summary>
        internal sealed class UnsubscribeStateChanged : FSharpFunc<EventHandler<BluetoothStateChangedArgs>, Unit>
        {
            public IBluetoothLE eventTarget;

            internal UnsubscribeStateChanged(IBluetoothLE eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<BluetoothStateChangedArgs> eventDelegate)
            {
                eventTarget.StateChanged -= eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Holds a curried callback so it can be exposed as an instance method with the (sender,
        /// args) signature that an EventHandler needs.
        /// </summary>
        internal sealed class StateChangedDispatcher
        {
            public FSharpFunc<object, FSharpFunc<BluetoothStateChangedArgs, Unit>> callback;

            public StateChangedDispatcher(FSharpFunc<object, FSharpFunc<BluetoothStateChangedArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, BluetoothStateChangedArgs args)
            {
                // InvokeFast applies the curried callback to both arguments at once. It takes a
                // direct two-argument path when the callback is an optimized closure, and
                // otherwise calls Invoke(sender) and then Invoke(args) on the result.
                FSharpFunc<object, BluetoothStateChangedArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        /// <summary>
        /// Binds each callback into a fresh StateChangedDispatcher, so every call returns a new,
        /// distinct EventHandler.
        /// </summary>
        internal sealed class StateChangedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<BluetoothStateChangedArgs, Unit>>, EventHandler<BluetoothStateChangedArgs>>
        {
            internal StateChangedHandlerFactory()
            {
            }

            public override EventHandler<BluetoothStateChangedArgs> Invoke(FSharpFunc<object, FSharpFunc<BluetoothStateChangedArgs, Unit>> callback)
            {
                return new EventHandler<BluetoothStateChangedArgs>(new StateChangedDispatcher(callback).Invoke);
            }
        }

        /// <summary>
        /// Logs the old and new adapter states through owner.log, then one line saying whether
        /// Bluetooth is powered. No constructor sets owner, so it must be assigned before Invoke.
        /// </summary>
        internal sealed class StateChangedLogger : FSharpFunc<BluetoothStateChangedArgs, Unit>
        {
            public Ble owner;

            public override Unit Invoke(BluetoothStateChangedArgs e)
            {
                // Both states are formatted into the message. The power on/off line that follows
                // is based only on NewState.
                owner.log.Invoke(string.Format("old state: {0}, new state: {1}", e.OldState.ToString(), e.NewState.ToString()));
                // Every NewState other than On, including transitional or unknown states, takes
                // the power-off branch. For example, Off to TurningOn logs "old state: Off, new
                // state: TurningOn" and then "bluetooth power off".
                if (e.NewState == BluetoothState.On)
                {
                    // The result of the final log call is returned directly as this closure's
                    // Unit.
                    return owner.log.Invoke("bluetooth power on");
                }
                return owner.log.Invoke("bluetooth power off");
            }
        }

        /// <summary>
        /// Add half of the DeviceDiscovered triple, completed by UnsubscribeDeviceDiscovered and
        /// DiscoveredHandlerFactory. It follows the same pattern as the state-changed closures.
        /// </summary>
        internal sealed class SubscribeDeviceDiscovered : FSharpFunc<EventHandler<DeviceEventArgs>, Unit>
        {
            public IAdapter eventTarget;

            internal SubscribeDeviceDiscovered(IAdapter eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<DeviceEventArgs> eventDelegate)
            {
                eventTarget.DeviceDiscovered += eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Detaches a DeviceDiscovered handler, which must be the same delegate instance that was
        /// subscribed.
        /// </summary>
        internal sealed class UnsubscribeDeviceDiscovered : FSharpFunc<EventHandler<DeviceEventArgs>, Unit>
        {
            public IAdapter eventTarget;

            internal UnsubscribeDeviceDiscovered(IAdapter eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<DeviceEventArgs> eventDelegate)
            {
                eventTarget.DeviceDiscovered -= eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Bridges a curried callback to DeviceDiscovered's (sender, args) signature. It behaves
        /// like StateChangedDispatcher apart from the argument type.
        /// </summary>
        internal sealed class DiscoveredEventDispatcher
        {
            public FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback;

            public DiscoveredEventDispatcher(FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, DeviceEventArgs args)
            {
                FSharpFunc<object, DeviceEventArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        internal sealed class DiscoveredHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>>, EventHandler<DeviceEventArgs>>
        {
            internal DiscoveredHandlerFactory()
            {
            }

            public override EventHandler<DeviceEventArgs> Invoke(FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback)
            {
                return new EventHandler<DeviceEventArgs>(new DiscoveredEventDispatcher(callback).Invoke);
            }
        }

        /// <summary>
        /// Passes each discovery event's arguments to owner.DiscoveryCallback and ignores the
        /// sender. The owner is fixed at construction.
        /// </summary>
        internal sealed class DiscoveryCallbackInvoker : FSharpFunc<DeviceEventArgs, Unit>
        {
            public Ble owner;

            internal DiscoveryCallbackInvoker(Ble owner)
            {
                this.owner = owner;
            }

            public override Unit Invoke(DeviceEventArgs args)
            {
                owner.DiscoveryCallback(args);
                return null;
            }
        }

        /// <summary>
        /// Same add/remove/factory pattern, here for the adapter's DeviceConnected event.
        /// </summary>
        internal sealed class SubscribeDeviceConnected : FSharpFunc<EventHandler<DeviceEventArgs>, Unit>
        {
            public IAdapter eventTarget;

            internal SubscribeDeviceConnected(IAdapter eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<DeviceEventArgs> eventDelegate)
            {
                eventTarget.DeviceConnected += eventDelegate;
                return null;
            }
        }

        internal sealed class UnsubscribeDeviceConnected : FSharpFunc<EventHandler<DeviceEventArgs>, Unit>
        {
            public IAdapter eventTarget;

            internal UnsubscribeDeviceConnected(IAdapter eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<DeviceEventArgs> eventDelegate)
            {
                eventTarget.DeviceConnected -= eventDelegate;
                return null;
            }
        }

        internal sealed class ConnectedEventDispatcher
        {
            public FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback;

            public ConnectedEventDispatcher(FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, DeviceEventArgs args)
            {
                FSharpFunc<object, DeviceEventArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        internal sealed class ConnectedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>>, EventHandler<DeviceEventArgs>>
        {
            internal ConnectedHandlerFactory()
            {
            }

            public override EventHandler<DeviceEventArgs> Invoke(FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback)
            {
                return new EventHandler<DeviceEventArgs>(new ConnectedEventDispatcher(callback).Invoke);
            }
        }

        /// <summary>
        /// Forwards connection events to owner.ConnectedCallback without logging, unlike the
        /// disconnect and connection-lost handlers.
        /// </summary>
        internal sealed class ConnectedCallbackInvoker : FSharpFunc<DeviceEventArgs, Unit>
        {
            public Ble owner;

            internal ConnectedCallbackInvoker(Ble owner)
            {
                this.owner = owner;
            }

            public override Unit Invoke(DeviceEventArgs args)
            {
                owner.ConnectedCallback(args);
                return null;
            }
        }

        /// <summary>
        /// Same add/remove/factory pattern, for the adapter's DeviceDisconnected event.
        /// </summary>
        internal sealed class SubscribeDeviceDisconnected : FSharpFunc<EventHandler<DeviceEventArgs>, Unit>
        {
            public IAdapter eventTarget;

            internal SubscribeDeviceDisconnected(IAdapter eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<DeviceEventArgs> eventDelegate)
            {
                eventTarget.DeviceDisconnected += eventDelegate;
                return null;
            }
        }

        internal sealed class UnsubscribeDeviceDisconnected : FSharpFunc<EventHandler<DeviceEventArgs>, Unit>
        {
            public IAdapter eventTarget;

            internal UnsubscribeDeviceDisconnected(IAdapter eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<DeviceEventArgs> eventDelegate)
            {
                eventTarget.DeviceDisconnected -= eventDelegate;
                return null;
            }
        }

        internal sealed class DisconnectedEventDispatcher
        {
            public FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback;

            public DisconnectedEventDispatcher(FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, DeviceEventArgs args)
            {
                FSharpFunc<object, DeviceEventArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        internal sealed class DisconnectedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>>, EventHandler<DeviceEventArgs>>
        {
            internal DisconnectedHandlerFactory()
            {
            }

            public override EventHandler<DeviceEventArgs> Invoke(FSharpFunc<object, FSharpFunc<DeviceEventArgs, Unit>> callback)
            {
                return new EventHandler<DeviceEventArgs>(new DisconnectedEventDispatcher(callback).Invoke);
            }
        }

        /// <summary>
        /// Logs a marker line, then hands the event to owner.DisconnectedCallback. owner is a
        /// public field with no constructor, so it must be assigned before Invoke.
        /// </summary>
        internal sealed class DisconnectedHandler : FSharpFunc<DeviceEventArgs, Unit>
        {
            public Ble owner;

            public override Unit Invoke(DeviceEventArgs e)
            {
                owner.log.Invoke("DeviceDisconnected!");
                owner.DisconnectedCallback(e);
                return null;
            }
        }

        /// <summary>
        /// Same pattern for DeviceConnectionLost, whose handlers receive DeviceErrorEventArgs
        /// instead of DeviceEventArgs.
        /// </summary>
        internal sealed class SubscribeConnectionLost : FSharpFunc<EventHandler<DeviceErrorEventArgs>, Unit>
        {
            public IAdapter eventTarget;

            internal SubscribeConnectionLost(IAdapter eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<DeviceErrorEventArgs> eventDelegate)
            {
                eventTarget.DeviceConnectionLost += eventDelegate;
                return null;
            }
        }

        internal sealed class UnsubscribeConnectionLost : FSharpFunc<EventHandler<DeviceErrorEventArgs>, Unit>
        {
            public IAdapter eventTarget;

            internal UnsubscribeConnectionLost(IAdapter eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler<DeviceErrorEventArgs> eventDelegate)
            {
                eventTarget.DeviceConnectionLost -= eventDelegate;
                return null;
            }
        }

        internal sealed class ConnectionLostEventDispatcher
        {
            public FSharpFunc<object, FSharpFunc<DeviceErrorEventArgs, Unit>> callback;

            public ConnectionLostEventDispatcher(FSharpFunc<object, FSharpFunc<DeviceErrorEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, DeviceErrorEventArgs args)
            {
                FSharpFunc<object, DeviceErrorEventArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        internal sealed class ConnectionLostHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<DeviceErrorEventArgs, Unit>>, EventHandler<DeviceErrorEventArgs>>
        {
            internal ConnectionLostHandlerFactory()
            {
            }

            public override EventHandler<DeviceErrorEventArgs> Invoke(FSharpFunc<object, FSharpFunc<DeviceErrorEventArgs, Unit>> callback)
            {
                return new EventHandler<DeviceErrorEventArgs>(new ConnectionLostEventDispatcher(callback).Invoke);
            }
        }

        /// <summary>
        /// Treats a lost connection as a disconnect and also reports it as an error:
        /// DisconnectedCallback runs first, then onConnectionError subscribers get the event. Both
        /// fields must be set before use.
        /// </summary>
        internal sealed class ConnectionLostHandler : FSharpFunc<DeviceErrorEventArgs, Unit>
        {
            public Ble owner;
            public Subject<DeviceErrorEventArgs> onConnectionError;

            public override Unit Invoke(DeviceErrorEventArgs e)
            {
                owner.log.Invoke("DeviceConnectionLost!");
                // DeviceErrorEventArgs derives from DeviceEventArgs in Plugin.BLE, so the same
                // disconnect callback accepts it.
                owner.DisconnectedCallback(e);
                // Subject.OnNext calls the current observers synchronously on this thread. Their
                // work therefore finishes before this handler returns to the adapter.
                onConnectionError.OnNext(e);
                return null;
            }
        }

        /// <summary>
        /// Predicate that keeps devices whose Id differs from the captured device's Id. It selects
        /// by identity, not by reference.
        /// </summary>
        internal sealed class DifferentDeviceFilter
        {
            public IDevice dev;

            public DifferentDeviceFilter(IDevice dev)
            {
                this.dev = dev;
            }

            internal bool Invoke(IDevice d)
            {
                // Ids are Guids, so two IDevice objects for the same peripheral compare equal here
                // even when they are different instances.
                return d.Id != dev.Id;
            }
        }

        /// <summary>
        /// Opposite test to DifferentDeviceFilter: true only for devices whose Id equals the
        /// captured device's Id.
        /// </summary>
        internal sealed class SameDeviceFilter
        {
            public IDevice dev;

            public SameDeviceFilter(IDevice dev)
            {
                this.dev = dev;
            }

            internal bool Invoke(IDevice d)
            {
                return d.Id == dev.Id;
            }
        }

        /// <summary>
        /// Case-insensitive prefix test on one device's name. Both the name and the prefix are
        /// upper-cased first, so a device named "Sensor A" matches prefix "sen" because "SENSOR A"
        /// starts with "SEN".
        /// </summary>
        internal sealed class NamePrefixMatcher
        {
            public IDevice Device;

            public NamePrefixMatcher(IDevice device)
            {
                this.Device = device;
            }

            internal bool Invoke(string prefix)
            {
                // ToUpper() and StartsWith(string) both use the current culture here.
                return Device.Name.ToUpper().StartsWith(prefix.ToUpper());
            }
        }

        /// <summary>
        /// True when the device name starts with at least one captured prefix. An empty array
        /// yields false, because Any over no elements is false. An empty string in the array
        /// matches every name.
        /// </summary>
        internal sealed class AnyPrefixMatcher
        {
            public string[] prefixes;

            public AnyPrefixMatcher(string[] prefixes)
            {
                this.prefixes = prefixes;
            }

            internal bool Invoke(IDevice d)
            {
                // Builds a NamePrefixMatcher for this device; Any stops at the first prefix that
                // matches.
                return prefixes.Any(new Func<string, bool>(new NamePrefixMatcher(d).Invoke));
            }
        }

        /// <summary>
        /// Same Id-equality test as SameDeviceFilter, with the device held in a field named device.
        /// </summary>
        internal sealed class DeviceMatchPredicate
        {
            public IDevice device;

            public DeviceMatchPredicate(IDevice device)
            {
                this.device = device;
            }

            internal bool Invoke(IDevice d)
            {
                return d.Id == device.Id;
            }
        }

        /// <summary>
        /// Wraps a string-to-string function and returns exactly what it returns.
        /// CurriedStringFunction uses it as the second stage.
        /// </summary>
        internal sealed class StringFunctionWrapper : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> SecondFunction;

            internal StringFunctionWrapper(FSharpFunc<string, string> secondFunction)
            {
                this.SecondFunction = secondFunction;
            }

            public override string Invoke(string value)
            {
                return SecondFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Applies a curried two-string function one argument at a time. Invoke(a) evaluates
        /// FirstFunction(a) at once and returns it wrapped, so calling Invoke(b) on that result
        /// yields FirstFunction(a)(b).
        /// </summary>
        internal sealed class CurriedStringFunction : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> FirstFunction;

            internal CurriedStringFunction(FSharpFunc<string, FSharpFunc<string, string>> firstFunction)
            {
                this.FirstFunction = firstFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                // The first stage runs at partial application, not when the second argument
                // arrives. Any side effects of FirstFunction therefore happen once per Invoke(a),
                // even if the wrapper is never called.
                FSharpFunc<string, string> next = FirstFunction.Invoke(value);
                return new StringFunctionWrapper(next);
            }
        }
    }
}
