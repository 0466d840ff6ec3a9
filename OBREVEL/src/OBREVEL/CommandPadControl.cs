/*
 * Tracks one command pad over BLE. Boot watches the connected-device stream: when a pad with the
 * serial service appears, its characteristics are cached, notifications start and
 * ConnectionStatusChanged fires true. When no pad remains, listening stops, the cache is cleared
 * and it fires false. Notifications reach PadParser as hex strings, and WriteData sends bytes
 * through the cached write characteristic.
 */
using Common;
using Common.Ble;
using Common.Ble.Ext;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace OBREVEL {
  public class CommandPadControl {
    static CommandPadControl Instance = new CommandPadControl();
    static public CommandPadControl Current => Instance;
    
    CompositeDisposable disposeBag = null;
    IService service = null;
    
    ICharacteristic writeChar = null;
    ICharacteristic notifyChar = null;
    IDisposable notifyDisposable = null;
    
    /// <summary>The pad's serial service and its write and notify characteristics.</summary>
    static readonly Guid ServiceId = AppConfig.MakeGuid("ffe0");
    static readonly Guid WriteCharId = AppConfig.MakeGuid("ffe1");
    static readonly Guid NotifyCharId = AppConfig.MakeGuid("ffe2");

    /// <summary>Raised with true once a pad is connected and set up, with false once it is gone.</summary>
    public event EventHandler<bool> ConnectionStatusChanged;

    /// <summary>
    /// Follows the connected pad: its write and notify characteristics are looked up and listened
    /// to, and forgotten when the pad disconnects.
    /// </summary>
    public void Boot(){
      // A non-null bag means Boot already ran, so repeated calls add no second subscription.
      if(disposeBag != null) return;
      disposeBag = new CompositeDisposable();
      disposeBag.Add(Ble.Current.OnConnectedDevices.Subscribe(ds => {
        var pad = Ble.Current.GetConnected(AppConfig.BLE_PAD_PREFIXES);
        // service doubles as the set-up flag: it is non-null only while a pad is wired up, so
        // later emissions with the same pad still connected do nothing.
        if(pad != null && service == null){
          var found = pad.Value.GetServices().Find(s => s.Id == ServiceId);
          // A pad without the serial service is left alone here; the check runs again on the next
          // connected-device emission.
          if(found == null) return;
          service = found.Value;
          var chars = service.GetCharacteristics().ToList();
          writeChar = chars.FirstOrDefault(c => c.Id == WriteCharId);
          notifyChar = chars.FirstOrDefault(c => c.Id == NotifyCharId);
          log($"pad connected: {pad.Value.Name}");
          StartListen();
          ConnectionStatusChanged?.Invoke(this, true);
        }else if(pad == null && service != null){
          stopListen();
          service = null;
          writeChar = null;
          notifyChar = null;
          log("pad disconnected");
          ConnectionStatusChanged?.Invoke(this, false);
        }
      }));
    }
    
    public void StartListen(){
      log($"start listen: {notifyChar}");

      if(notifyChar != null){
        notifyDisposable?.Dispose();
        // The characteristic is captured so the remove handler detaches from this same one even
        // after notifyChar is cleared on disconnect.
        var ch = notifyChar;
        notifyDisposable = Observable.FromEventPattern<CharacteristicUpdatedEventArgs>(h => ch.ValueUpdated += h, h => ch.ValueUpdated -= h)
          .Select(e => e.EventArgs)
          .Subscribe(x => OnValueUpdated(x));
        _ = ch.StartUpdatesAsync();
      }
    }
    
    public void OnValueUpdated(CharacteristicUpdatedEventArgs args){
      var data = args.Characteristic.Value;
      // The raw bytes are handed on as a hex string, the form PadParser.ParseAppPadData takes.
      PadParser.ParseAppPadData(data.ToHexStr());
    }
    
    public void StopListen(){
      stopListen();
    }
    
    public void WriteData(byte[] data){
      log($"{DateTime.Now.ToString("mm:ss.fff")}: {String.Join("-", data.ToList().Select(b => b.ToString()))}");

      // With no pad set up, the bytes are logged but not sent.
      if(writeChar != null){
        writeData(writeChar, data);
      }
    }

    //-- private --
    
    void log(string msg){
      DLog.TagD("===>", this.GetType().Name, msg);
    }
    
    void stopListen(){
      notifyDisposable?.Dispose();
      notifyDisposable = null;
    }
    
    void writeData(ICharacteristic @char, byte[] data){
      log($"{DateTime.Now.ToString("mm:ss.fff")}: {String.Join("-", data.ToList().Select(b => b.ToString()))}");

      _ = @char.WriteAsync(data);
    }
  }
}
