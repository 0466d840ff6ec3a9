/*
 * Callbacks for a pad scan page that connects to a Bluetooth device through the shared Ble
 * service. One checks whether the service reports a connected device matching the page's scan
 * prefixes. Another logs that device, replaces the HUD with a short success toast and closes the
 * page; a connect failure instead shows a failure toast and leaves the page open. When another
 * device is chosen, a continuation asks the user on the main thread and, on confirmation,
 * disconnects the current device before connecting the new one.
 */
namespace App.PadScan
{
  using OBREVEL;
  using Common;
  using Common.Ble;
  using BleConnectionStatus;
  using System;
  using System.Collections.Generic;
  using System.Threading.Tasks;
  using Xamarin.Forms;
  using Xamarin;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Control;
  using Plugin.BLE.Abstractions.EventArgs;
  using Plugin.BLE.Abstractions.Contracts;
  using Plugin.BLE.Abstractions;
  using Plugin.Hud;
  using static Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions;
  using static Microsoft.FSharp.Core.ExtraTopLevelOperators;

  internal static class PadScanHandlers
  {

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class ConnectedCheck
    {
      public ConnectedCheck(PadScanPage page, Ble bleService)
      {
        this.Page = page;
        this.BleService = bleService;
      }

      public PadScanPage Page;

      public Ble BleService;

      /// <summary>
      /// The scanned list is ignored; the result depends only on whether GetConnected returns Some,
      /// since F# None is represented as null.
      /// </summary>
      internal bool Invoke(List<IDevice> d)
      {
        return this.BleService.GetConnected(this.Page.scanPrefixes) != null;
      }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class DevicesScannedHandler
    {
      public DevicesScannedHandler(PadScanPage page, Ble bleService)
      {
        this.Page = page;
        this.BleService = bleService;
      }

      public PadScanPage Page;

      public Ble BleService;

      internal void Invoke(List<IDevice> devices)
      {
        // Expects GetConnected to return a device here, because its name is read through Value for
        // the log.
        FSharpOption<IDevice> connected = this.BleService.GetConnected(this.Page.scanPrefixes);
        this.Page.log(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("device connected %s")).Invoke(connected.Value.Name));
        // The HUD is dismissed before the toast, so the 1.5-second Connected message replaces
        // whatever HUD was showing.
        CrossHud.Current.Dismiss();
        CrossHud.Current.ShowToast(I18n.Connected, (Plugin.Hud.Abstractions.MaskType)1, (Plugin.Hud.Abstractions.ToastPosition)1, new TimeSpan?(TimeSpan.FromSeconds(1.5)), null, null);
        CheckThis<PadScanPage>(this.Page.@this.contents).Dismiss();
      }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class ConnectErrorHandler
    {
      public ConnectErrorHandler(PadScanPage page)
      {
        this.Page = page;
      }

      public PadScanPage Page;

      /// <summary>
      /// Logs the error and swaps the HUD for a 1.5-second failure toast; the page is not
      /// dismissed.
      /// </summary>
      internal void Invoke(Exception err)
      {
        this.Page.log(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("connect error: %s")).Invoke(err.Message));
        CrossHud.Current.Dismiss();
        CrossHud.Current.ShowToast(I18n.ConnFailed, (Plugin.Hud.Abstractions.MaskType)1, (Plugin.Hud.Abstractions.ToastPosition)1, new TimeSpan?(TimeSpan.FromSeconds(1.5)), null, null);
      }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class ConnectPrompt
    {
      public ConnectPrompt(PadScanPage page)
      {
        this.Page = page;
      }

      public PadScanPage Page;

      /// <summary>
      /// The DisplayAlert task completes with true when Confirm is tapped and false for Cancel.
      /// </summary>
      internal Task<bool> Invoke()
      {
        return ((Xamarin.Forms.Page)CheckThis<PadScanPage>(this.Page.@this.contents)).DisplayAlert(I18n.DevConnTitle, I18n.DevConnMsg, I18n.Confirm, I18n.Cancel);
      }
    }

    [Serializable]
    internal sealed class ConnectContinuation : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      [DebuggerNonUserCode]
      internal ConnectContinuation(PadScanPage page, Ble bleService, FSharpOption<IDevice> curDev, IDevice newDev)
      {
        this.Page = page;
        this.BleService = bleService;
        this.curDev = curDev;
        this.newDev = newDev;
      }

      public PadScanPage Page;

      public Ble BleService;

      public FSharpOption<IDevice> curDev;

      public IDevice newDev;

      /// <summary>
      /// Waits on the prompt's result. On confirmation, it waits for the current device (curDev
      /// must be Some) to disconnect before connecting newDev, so the two connections do not
      /// overlap. Both branches return an empty async.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unit)
      {
        if (Xamarin.Forms.Device.InvokeOnMainThreadAsync<bool>(new Func<Task<bool>>(new ConnectPrompt(this.Page).Invoke)).Result)
        {
          this.BleService.Adapter.DisconnectDeviceAsync(this.curDev.Value).Wait();
          CheckThis<PadScanPage>(this.Page.@this.contents).Connect(this.newDev);
          return DefaultAsyncBuilder.Zero();
        }
        else
          return DefaultAsyncBuilder.Zero();
      }
    }
  }
}
