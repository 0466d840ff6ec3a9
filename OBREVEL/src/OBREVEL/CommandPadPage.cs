/*
 * Shows the pad's web control page and bridges it to the pad. While the page is shown, StartListen
 * routes SendMsgToApp events to ParseJsCall, tracks the scanner popup and watches pad connections
 * so that a lost pad prompts the user. OnDisappearing undoes this and stops any write burst. A
 * TRIAL message becomes a burst of repeated writes to the pad, and CallJsFun answers the page by
 * publishing a script.
 */
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Observable = System.Reactive.Linq.Observable;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Common.Ble;
using Plugin.BLE.Abstractions.Contracts;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Events;
using Xamarin.Essentials;
using Xamarin.Forms;
using Microsoft.FSharp.Core;
using Common.Models;

namespace OBREVEL {
  public partial class CommandPadPage : ContentPage {
    CompositeDisposable disposeBag = null;
    IDisposable writeDisposable = null;

    CommandPadControl padControl;
    
    EventHandler<PopupNavigationEventArgs> onScanPushed;
    EventHandler<PopupNavigationEventArgs> onScanPopped;
    
    protected override void OnAppearing(){
      base.OnAppearing();

      DeviceDisplay.KeepScreenOn = true;
      StartListen();
    }

    protected override void OnDisappearing(){
      base.OnDisappearing();

      DeviceDisplay.KeepScreenOn = false;
      StopListen();
      StopWrite();
    }

    /// The page's script messages go to ParseJsCall, the popup handlers follow the scanner, and the
    /// pad's connection is watched.
    public void StartListen(){
      // Detaching first means a repeated call never leaves the popup handlers attached twice or an
      // older bag alive.
      StopListen();
      disposeBag = new CompositeDisposable();
      disposeBag.Add(RxPublisher.OnEvent.Where(e => e.name == EventName.SendMsgToApp.ToString()).Subscribe(e => {
        // Errors, such as data that is not JSON, are logged here so one bad message does not
        // escape the handler.
        try { ParseJsCall(e.Data); }
        catch (Exception err) { log($"js call failed: {err.Message}"); }
      }));
      onScanPushed = (sender, args) => isShowingScanner = true;
      onScanPopped = (sender, args) => isShowingScanner = false;
      PopupNavigation.Instance.Pushed += onScanPushed;
      PopupNavigation.Instance.Popped += onScanPopped;
      listenConnection();
    }

    public void StopListen(){
      PopupNavigation.Instance.Popped -= onScanPopped;
      PopupNavigation.Instance.Pushed -= onScanPushed;
      disposeBag?.Dispose();
      disposeBag = null;
    }
    
    //-- js interface call --
    public void CallJsFun(string name, object args){
      var callArgs = new CallJsArg(args);
      // Backslashes are doubled before quotes are escaped, so the JSON fits in the single-quoted
      // string below; in the other order the backslash added before each quote would itself be
      // doubled, while this way it's becomes it\'s.
      var jsonStr = JsonConvert.SerializeObject(callArgs).Replace(@"\", @"\\").Replace("'", @"\'");
      
      var script = $@"window.{name} && window.{name}('{jsonStr}');";

      log($"CallJsFun ==> \n{script}");
      RxPublisher.Publish(EventName.ExecuteJs.ToString(), script);
    }

    public void ParseJsCall(FSharpOption<object> message){
      // The message must hold a (name, JSON data) pair; the data is parsed as a JSON object before
      // the name is checked, so every message needs object-shaped data.
      var info = (Tuple<string, string>)message.Value;
      var data = info.Item2;
      var name = info.Item1;

      var res = JObject.Parse(data);
      JsSendName sendName;
      JsGetName getName;
      
      // Names are upper-cased before matching, so "trial" selects TRIAL; send names are tried
      // before get names, and a name in neither is only logged.
      if(Enum.TryParse(name.ToUpper(), out sendName)){
        log($@"parse js send msg to app: {sendName}");
        switch(sendName){
          case JsSendName.PROJECT_LOADED:
            Device.InvokeOnMainThreadAsync(() => {
              maskView.IsVisible = false;
            });
            return;
            
          case JsSendName.GO_BACK:
            RxPublisher.Publish(EventName.Back.ToString());
            log("go back from program page……");
            return;

          case JsSendName.INIT_LEARN_DATA:
            return;

          case JsSendName.TRIAL:
            var dataName = res["name"].Value<string>();
            var values = res["values"];
            log($"name: {dataName}, values: {values}");
            // The whole command JSON is passed on; CmdPadSendData turns it into the pad's bytes.
            StartWrite(data);
            return;

          case JsSendName.OPEN_SCANNER:
            openScanner();
            return;

          default:
            return;
        }
      }

      if(Enum.TryParse(name.ToUpper(), out getName)){
        log($@"parse js get app msg: {getName}");
        return;
      }

      log($@"ignore event: {name}");
    }
    
    public void StartWrite(string jsonStr){
      StopWrite();
      log($"send data {jsonStr}");
      // Read once here, so a command that is not valid throws to the caller, not on the timer.
      var bytes = CmdPadSendData.ParseWriteCmd(jsonStr);

      // Ten writes of the same bytes go out, one every 50 ms, the first after 50 ms and the last
      // at about 500 ms; StopWrite above ends any earlier burst so a new command replaces it.
      writeDisposable = Observable.Interval(TimeSpan.FromMilliseconds(50f))
        .Take(10).Subscribe(_ => {
        CommandPadControl.Current.WriteData(bytes);
      });
    }
    
    public void StopWrite(){
      writeDisposable?.Dispose();
    }
    
    public void AskIsDisconnected(){
      // isAsking is cleared once the prompt is answered, so one prompt shows at a time.
      if(isAsking) return;

      if(isShowingScanner || Ble.Current.IsConnected(AppConfig.BLE_PAD_PREFIXES)){
        return;
      }
      
      isAsking = true;
      _ = ConnectionPromptAsync();
    }
    
    void listenConnection(){
      disposeBag = disposeBag ?? new CompositeDisposable();
      // Skip(1) ignores the first emission of the stream; after that an empty device list asks
      // about the lost pad, and other counts are only logged.
      disposeBag.Add(Ble.Current.OnConnectedDevices.Skip(1).Subscribe(x => {
        if(isShowingScanner)
          return;
        
        if(x.Count == 0){
          AskIsDisconnected();
        }else if(x.Count == 1){
          log("1");
        }else{
          log("> 1");
        }
      }));
    }
    
    void updateWebPadConnection<T>(T con){
      this.CallJsFun("updatePadConnection", con);
    }
  }
}
