/*
 * Callback objects for the entrance page's Bluetooth auto-connect flow. Each one carries the page
 * or values it needs as public fields and exposes a single Invoke method. Navigation helpers
 * attach and detach Popped handlers and turn curried two-argument callbacks into .NET event
 * handlers. The pop handler stops reconnecting and disposes the page's subscription when an
 * entrance page leaves the stack. Device matchers look for the saved device Guid in scan results,
 * the found handler stops scanning and connects, and the error handler stops scanning and
 * schedules another auto-connect unless a device is already connected.
 */
namespace App.Entrance
{
  using OBREVEL;
  using Common;
  using Common.Ble;
  using BleConnectionStatus;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Xamarin.Forms;
  using Xamarin;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Microsoft.FSharp.Core;
  using Plugin.BLE.Abstractions.EventArgs;
  using Plugin.BLE.Abstractions.Contracts;
  using Plugin.BLE.Abstractions;
  using Plugin.Hud;
  using static Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions;

  internal static class EntranceHandlers
  {
    /// <summary>
    /// Adds the given delegate to the navigation page's Popped event and returns F# unit as null;
    /// PoppedRemover undoes this only when handed the same delegate instance.
    /// </summary>
    [Serializable]
    internal sealed class PoppedAdder : FSharpFunc<EventHandler<NavigationEventArgs>, Unit>
    {
      [DebuggerNonUserCode]
      internal PoppedAdder(NavigationPage nav)
      {
        this.nav = nav;
      }

      public NavigationPage nav;

      public override Unit Invoke(EventHandler<NavigationEventArgs> eventDelegate)
      {
        this.nav.Popped += eventDelegate;
        return null;
      }
    }

    /// <summary>
    /// Mirror of PoppedAdder: removes the delegate from the same navigation page's Popped event.
    /// </summary>
    [Serializable]
    internal sealed class PoppedRemover : FSharpFunc<EventHandler<NavigationEventArgs>, Unit>
    {
      [DebuggerNonUserCode]
      internal PoppedRemover(NavigationPage nav)
      {
        this.nav = nav;
      }

      public NavigationPage nav;

      public override Unit Invoke(EventHandler<NavigationEventArgs> eventDelegate)
      {
        this.nav.Popped -= eventDelegate;
        return null;
      }
    }

    /// <summary>
    /// Bridges a curried F# callback (sender first, then args) to the two-parameter EventHandler
    /// shape; InvokeFast applies both arguments in one call instead of building the intermediate
    /// partial function.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class CallbackAdapter
    {
      public CallbackAdapter(FSharpFunc<object, FSharpFunc<NavigationEventArgs, Unit>> callback)
      {
        this.callback = callback;
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<object, FSharpFunc<NavigationEventArgs, Unit>> callback;

      internal void Invoke(object sender, NavigationEventArgs args)
      {
        FSharpFunc<object, NavigationEventArgs>.InvokeFast<Unit>(callback, sender, args);
      }
    }

    /// <summary>
    /// Each call wraps the callback in a new CallbackAdapter, so two calls with the same callback
    /// yield different delegates; the delegate that was added is the one that must be passed to
    /// PoppedRemover.
    /// </summary>
    [Serializable]
    internal sealed class EventHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<NavigationEventArgs, Unit>>, EventHandler<NavigationEventArgs>>
    {
      [DebuggerNonUserCode]
      internal EventHandlerFactory()
      {
      }

      public override EventHandler<NavigationEventArgs> Invoke(FSharpFunc<object, FSharpFunc<NavigationEventArgs, Unit>> callback)
      {
        return new EventHandler<NavigationEventArgs>(new CallbackAdapter(callback).Invoke);
      }
    }

    /// <summary>
    /// Page supplies the logger and popDisposable, while StopReconnect goes through PageRef;
    /// CheckThis throws if that reference is read before it has been initialized.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class EntrancePopHandler
    {
      public EntrancePopHandler()
      {
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public EntrancePage Page;

      public FSharpRef<EntrancePage> PageRef;

      internal void Invoke(NavigationEventArgs e)
      {
        this.Page.log.Invoke(PrintfModule.PrintFormatToStringThen<FSharpFunc<Page, string>>(new PrintfFormat<FSharpFunc<Page, string>, Unit, string, string, Page>("entrance popped %O")).Invoke(e.Page));
        // Any popped EntrancePage triggers cleanup, not only the one held here; other popped pages
        // are only logged.
        if (e.Page is EntrancePage)
        {
          CheckThis<EntrancePage>(this.PageRef.contents).StopReconnect();
          if (this.Page.popDisposable != null)
          {
            this.Page.popDisposable.Value.Dispose();
            this.Page.popDisposable = null;
          }
        }
        else
          return;
      }
    }

    /// <summary>
    /// The tick value is ignored; every tick simply retries AutoConnect.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class AutoConnectTimerHandler
    {
      public EntrancePage Page;

      internal void Invoke(long t)
      {
        this.Page.AutoConnect();
      }
    }

    /// <summary>
    /// Matches a device whose Id equals the saved Guid; DeviceIdPredicate performs the same
    /// comparison for use with List.Find.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class DeviceIdMatcher
    {
      public DeviceIdMatcher(Guid lastGuid)
      {
        this.lastGuid = lastGuid;
      }

      internal bool Invoke(IDevice d)
      {
        if (d.Id.Equals(this.lastGuid))
          return true;
        else
          return false;
      }

      public Guid lastGuid;
    }

    /// <summary>
    /// True when at least one device in the list has the saved Guid; an empty list gives false.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class ListContainsIdMatcher
    {
      public ListContainsIdMatcher(Guid lastGuid)
      {
        this.lastGuid = lastGuid;
      }

      internal bool Invoke(List<IDevice> l)
      {
        return System.Linq.Enumerable.Any<IDevice>(l, new Func<IDevice, bool>(new DeviceIdMatcher(this.lastGuid).Invoke));
      }

      public Guid lastGuid;
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class DeviceIdPredicate
    {
      public DeviceIdPredicate(Guid lastGuid)
      {
        this.lastGuid = lastGuid;
      }

      internal bool Invoke(IDevice d)
      {
        if (d.Id.Equals(this.lastGuid))
          return true;
        else
          return false;
      }

      public Guid lastGuid;
    }

    /// <summary>
    /// List.Find returns null when no device matches; with several matches, the first in list order
    /// is returned.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class DeviceFinder
    {
      public DeviceFinder(Guid lastGuid)
      {
        this.lastGuid = lastGuid;
      }

      internal IDevice Invoke(List<IDevice> l)
      {
        return l.Find(new Predicate<IDevice>(new DeviceIdPredicate(this.lastGuid).Invoke));
      }

      public Guid lastGuid;
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class DeviceFoundHandler
    {
      public DeviceFoundHandler()
      {
      }

      public EntrancePage Page;

      public Ble BleService;

      /// <summary>
      /// Stops scanning first, then logs and connects to the found device.
      /// </summary>
      internal void Invoke(IDevice d)
      {
        this.Page.StopScan();
        this.Page.log.Invoke("found device!");
        this.BleService.Connect(d);
      }
    }

    /// <summary>
    /// Wraps AutoConnect as a Unit to Unit function so it can be passed to Util.Delay.
    /// </summary>
    [Serializable]
    internal sealed class AutoConnectThunk : FSharpFunc<Unit, Unit>
    {
      internal AutoConnectThunk(EntrancePage page)
      {
        this.Page = page;
      }

      public EntrancePage Page;

      public override Unit Invoke(Unit unit)
      {
        this.Page.AutoConnect();
        return null;
      }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class AutoConnectErrorHandler
    {
      public AutoConnectErrorHandler()
      {
      }

      public EntrancePage Page;

      /// <summary>
      /// Logs the message and stops scanning. If a device is already connected, no retry is made;
      /// otherwise AutoConnect is scheduled again after a delay of 1000 through Util.Delay.
      /// </summary>
      internal void Invoke(Exception e)
      {
        this.Page.log.Invoke(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("auto connect error: %s")).Invoke(e.Message));
        this.Page.StopScan();
        if (FlyControl.Current.IsDeviceConnected)
          return;

        OBREVEL.Util.Delay(1000, new AutoConnectThunk(this.Page));
      }
    }

    /// <summary>
    /// Logging function that tags each message with the marker "===&gt;" and the tag given at
    /// construction.
    /// </summary>
    [Serializable]
    internal sealed class LogTagFunc : FSharpFunc<string, Unit>
    {
      [DebuggerNonUserCode]
      internal LogTagFunc(string tag)
      {
        this.Tag = tag;
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string Tag;

      public override Unit Invoke(string message)
      {
        DLog.TagD("===>", this.Tag, message);
        return null;
      }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class DeviceLostHandler
    {
      public DeviceLostHandler()
      {
      }

      public FSharpRef<EntrancePage> PageRef;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public EntrancePage Page;

      /// <summary>
      /// Logs the loss and starts reconnecting on the page held by PageRef, which CheckThis
      /// requires to be initialized.
      /// </summary>
      internal void Invoke(DeviceErrorEventArgs args)
      {
        this.Page.log.Invoke("OnDeviceLost");
        CheckThis<EntrancePage>(this.PageRef.contents).StartReconnect();
      }
    }
  }
}
