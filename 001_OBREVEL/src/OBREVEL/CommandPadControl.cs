using Common;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace OBREVEL {
  /// <summary>
  /// Process-wide singleton reached through Current; the page writes through it so every write goes
  /// to the same characteristic pair.
  /// </summary>
  public class CommandPadControl {
    static CommandPadControl Instance = new CommandPadControl();
    static public CommandPadControl Current => Instance;
    
    CompositeDisposable disposeBag = null;
    IService service = null;
    
    ICharacteristic writeChar = null;
    ICharacteristic notifyChar = null;
    IDisposable notifyDisposable = null;
    
    public void Boot(){
    }
    
    public void StartListen(){
      log($"start listen: {notifyChar}");

      if(notifyChar != null){
        // Drops any earlier subscription first so a repeated call never leaves two handlers
        // parsing every notification twice.
        notifyDisposable?.Dispose();
        var ch = notifyChar;
        notifyDisposable = Observable.FromEventPattern<CharacteristicUpdatedEventArgs>(h => ch.ValueUpdated += h, h => ch.ValueUpdated -= h)
          .Select(e => e.EventArgs)
          .Subscribe(x => OnValueUpdated(x));
        // Fire-and-forget: a failure to start updates is not observed here, and listening simply
        // yields no values.
        _ = ch.StartUpdatesAsync();
      }
    }
    
    public void OnValueUpdated(CharacteristicUpdatedEventArgs args){
      var data = args.Characteristic.Value;
      PadParser.ParseAppPadData(data.ToHexStr());
    }
    
    public void StopListen(){
      stopListen();
    }
    
    public void WriteData(byte[] data){
      log($"{DateTime.Now.ToString("mm:ss.fff")}: {String.Join("-", data.ToList().Select(b => b.ToString()))}");

      // With no write characteristic the bytes are logged and then dropped.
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
