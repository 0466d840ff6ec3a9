/*
 * Bridges a JavaScript programming page and the flight controller through RxPublisher events.
 * Commands arrive as SendMsgToApp events, and ParseJsCall dispatches them by name. Send names
 * change fields of FlyControl.Current.SendData or save and delete project files. Get names read
 * files and answer through CallJsFun, which publishes an ExecuteJs script that calls a named
 * window function. While the page is shown, StartListen holds the command subscription and a
 * one-second timer that pushes the current packet to window.updateFlyData, and FlyControl sending
 * runs with the screen kept on; OnDisappearing undoes all of these.
 */
using System;
using System.Collections.Generic;
using System.IO;
using com.apex.device.at66;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

using System.Threading.Tasks;
using Common;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using Microsoft.FSharp.Core;
using Xamarin.Forms.Xaml;

namespace OBREVEL
{
    public partial class ProgramPage : ContentPage
    {
        internal FSharpFunc<string, Unit> log;

        /// <summary>
        /// Covers the page until the script page reports PROJECT_LOADED, which hides it through
        /// LoadMapScript.
        /// </summary>
        internal Grid maskView;

        public ProgramPage()
        {
            this.LoadFromXaml(typeof(ProgramPage));
            log = FuncConvert.FromAction<string>(msg => DLog.TagD("===>", "ProgramPage", msg));
            maskView = this.FindByName<Grid>("maskView");
            saveDir = Path.Combine(FileSystem.AppDataDirectory, "projects");
            // The folder exists from construction on, so the listing in LOAD_MINE_PROJECTS and the
            // lookup in fullName can read it before any project is saved.
            Directory.CreateDirectory(saveDir);
            sendData = FlyControl.Current.SendData;
        }

        /// <summary>
        /// The editor's project is loaded: the loading mask goes away.
        /// </summary>
        internal void LoadMapScript()
        {
            maskView.IsVisible = false;
        }

        public void Clicked(Object o, EventArgs e)
        {
            this.log.Invoke("program back clicked");
            RxPublisher.Publish(EventName.Back.ToString());
        }
        /// <summary>
        /// OnAppearing
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.StartListen();
            FlyControl.Current.StartSend();
            // OnDisappearing reverses each of these three steps in the same order.
            DeviceDisplay.KeepScreenOn = true;
        }

        /// <summary>
        /// OnDisappearing
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            this.StopListen();
            FlyControl.Current.StopSend();
            DeviceDisplay.KeepScreenOn = false;
        }
        /// <summary>
        /// StartListen
        /// </summary>
        public void StartListen()
        {
            this.log.Invoke("StartListen *****");
            // Stopping first disposes any earlier bag, so appearing twice does not leave two
            // command subscriptions that would each apply every command.
            this.StopListen();
            this.disposeBag = FSharpOption<CompositeDisposable>.Some(new CompositeDisposable());
            // Every command sent from the script page arrives through this subscription as a
            // SendMsgToApp event whose Data is a Tuple<string, string> of call name and JSON. A
            // call that fails is logged, and the page goes on listening.
            RxPublisher.OnEvent.Where(rxEvent => rxEvent.name == EventName.SendMsgToApp.ToString()).Subscribe(new Action<RxEvent>(rxEvent =>
            {
                try { this.ParseJsCall(rxEvent.Data); }
                catch (Exception e) { this.log.Invoke($"js call failed: {e.Message}"); }
            })).DisposeWith(this.disposeBag.Value);

            // This subscription lives in the same bag as the command subscription, so StopListen
            // ends both together.
            Observable.Interval(TimeSpan.FromMilliseconds(1000)).Subscribe(_ =>
            {
                this.UpdateFlyData();
            }, ex =>
            {
            }).DisposeWith(disposeBag.Value);
        }

        internal FSharpOption<CompositeDisposable> disposeBag;

        /// <summary>
        /// UpdateFlyData
        /// </summary>
        public void UpdateFlyData()
        {
            // Reads the sendData field, the same packet as FlyControl.Current.SendData, which the
            // script commands change.
            string json = this.sendData.ToJson();
            // Without a target type the JSON becomes a JToken tree, which CallJsFun serializes
            // back into the same structure inside its CallJsArg.
            object flyData = JsonConvert.DeserializeObject(json);
            this.CallJsFun("updateFlyData", flyData);
        }

        internal FlySendData sendData;

        /// <summary>
        /// StopListen
        /// </summary>
        public void StopListen()
        {
            // disposeBag is None, which is null, before the first StartListen and after each stop,
            // so the check lets StopListen run when nothing is listening.
            if (this.disposeBag != null)
            {
                this.disposeBag.Value.Dispose();
            }
            this.disposeBag = null;
        }

        /// <summary>
        /// ParseJsCall
        /// </summary>
        /// <param name="message"></param>
        public void ParseJsCall(FSharpOption<object> message)
        {
            // Each flag pulse below lasts delayInMs * 5, that is 250 ms, before the flag is
            // cleared.
            double delayInMs = 50;

            // A payload of any other type throws InvalidCastException here, which the listener
            // logs.
            Tuple<string, string> tuple = (Tuple<string, string>)message.Value;
            string json = tuple.Item2;
            string callName = tuple.Item1;
            // The JSON must be an object even for calls that read no field; an array or invalid
            // text throws before the name is looked at.
            JObject jobject = JObject.Parse(json);
            JsSendName sendName = JsSendName.PROJECT_LOADED;
            JsGetName getName = JsGetName.LOAD_PROJECT;
            FlySendData SendData = FlyControl.Current.SendData;
            this.log.Invoke($"parse js send msg to app: {callName}");
            // Names are upper-cased before matching, so "set_fly_throttle" selects
            // SET_FLY_THROTTLE. Every send case returns, default included, so only a name that is
            // not a send name reaches the get names below.
            if (Enum.TryParse<JsSendName>(callName.ToUpper(), false, out sendName))
            {
                switch (sendName)
                {
                    case JsSendName.PROJECT_LOADED:
                        {
                            this.log.Invoke("PROJECT_LOADED +++++++ ~~~~~ ");
                            Device.InvokeOnMainThreadAsync(this.LoadMapScript);
                            return;
                        }
                    case JsSendName.GO_BACK:
                        {
                            RxPublisher.Publish(EventName.Back.ToString());
                            return;
                        }
                    case JsSendName.SET_FLY_THROTTLE:
                        {
                            this.log.Invoke($"SET_FLY_THROTTLE: {jobject["Value"].Value<int>()}");
                            SendData.Throttle = jobject["Value"].Value<int>();
                            return;
                        }
                    case JsSendName.SET_FLY_ROTATION:
                        {
                            SendData.Rotation = jobject["Value"].Value<int>();
                            return;
                        }
                    case JsSendName.SET_FLY_FRONT_BACK:
                        {
                            SendData.FrontBack = jobject["Value"].Value<int>();
                            return;
                        }
                    case JsSendName.SET_FLY_LEFT_RIGHT:
                        {
                            SendData.LeftRight = jobject["Value"].Value<int>();
                            return;
                        }
                    case JsSendName.SET_FLY_FRONT_BACK_TUNE:
                        {
                            SendData.FrontBackTune = jobject["Value"].Value<int>();
                            return;
                        }
                    case JsSendName.SET_FLY_LEFT_RIGHT_TUNE:
                        {
                            SendData.LeftRightTune = jobject["Value"].Value<int>();
                            return;
                        }
                    case JsSendName.SET_FLY_TAKE_OFF:
                    case JsSendName.SET_FLY_LAND:
                        {
                            // Take-off and land raise the same toggle flag, so one 250 ms pulse
                            // serves both.
                            SendData.IsTogglingTakeOff = true;
                            // delay reset isTogglingTakeOff
                            Util.Delay((int)delayInMs * 5, FuncConvert.FromAction(new Action(()=>
                            {
                                SendData.IsTogglingTakeOff = false;
                            })));
                            return;
                        }
                    case JsSendName.SAVE_PROJECT:
                        {
                            string code = jobject["code"].Value<string>();
                            string name = jobject["name"].Value<string>();
                            // savePath throws for a name with path parts or invalid characters
                            // before any file is touched.
                            string path = this.savePath(name);
                            this.log.Invoke($"path: {path}, code: {code}");

                            // The file is written off the UI thread, and SaveProject is published
                            // only after the writer is closed, so listeners see the complete file;
                            // a write that fails is logged.
                            Task task = Task.Run(() =>
                            {
                                // File.CreateText replaces an existing file, so saving under an
                                // existing name overwrites that project.
                                using (StreamWriter streamWriter = File.CreateText(path))
                                {
                                    streamWriter.Write(code);
                                }

                                RxPublisher.Publish(EventName.SaveProject.ToString());
                            }
                            );
                            Common.Helpers.Async.Start(task);
                            return;
                        }
                    case JsSendName.DELETE_PROJECT:
                        {
                            string name = jobject["name"].Value<string>();
                            // fullName throws when no file matches, so deleting an unknown project
                            // fails before File.Delete and is logged.
                            File.Delete(this.fullName(name));
                            return;
                        }
                    case JsSendName.SEND_STOP:
                        {
                            // RESET_PASSED below calls the same ResetWing.
                            SendData.ResetWing();
                            this.log.Invoke("project run stop");
                            return;
                        }
                    case JsSendName.SET_FLY_TURN_AROUND:
                        {
                            // Writes the same Rotation field as SET_FLY_ROTATION.
                            SendData.Rotation = jobject["Value"].Value<int>();
                            return;
                        }
                    case JsSendName.SET_CROSS_KEY_DIR:
                        {
                            int direction = jobject["Direction"].Value<int>();
                            int intValue = jobject["Value"].Value<int>();
                            // Directions 0 and 1 set FrontBack; any other value, such as 2, 3 or
                            // -1, sets LeftRight.
                            if (direction == 0 || direction == 1)
                            {
                                SendData.FrontBack = intValue;
                                return;
                            }
                            SendData.LeftRight = intValue;
                            return;
                        }
                    case JsSendName.LOG:
                        {
                            string msg = jobject["msg"].Value<string>();
                            this.log.Invoke($"js log: {msg}");
                            return;
                        }
                    case JsSendName.ADJUST:
                        {
                            // The same 250 ms pulse as take-off, here on IsAdjustifying;
                            // FORCE_STOP does the same with IsEmergency.
                            SendData.IsAdjustifying = true;
                            // delay reset isAdjustify
                            Util.Delay((int)delayInMs * 5, FuncConvert.FromAction(new Action(()=>{
                                SendData.IsAdjustifying = false;
                            })));
                            return;
                        }
                    case JsSendName.FORCE_STOP:
                        {
                            SendData.IsEmergency = true;
                            // delay reset isEmergency
                            Util.Delay(((int)delayInMs)*5, FuncConvert.FromAction(new Action(()=>{
                                SendData.IsEmergency = false;
                            })));

                            return;
                        }
                    case JsSendName.RESET_PASSED:
                        {
                            SendData.ResetWing();
                            return;
                        }
                    default:
                        return;
                }
            }
            if (Enum.TryParse<JsGetName>(callName.ToUpper(), false, out getName))
            {
                this.log.Invoke($"parse js get app msg: {getName}");
                switch (getName)
                {
                    case JsGetName.LOAD_PROJECT:
                        {
                            string name = jobject["name"].Value<string>();
                            string callback = jobject["callback"].Value<string>();
                            // The project is found by exact file name and read whole; the reply to
                            // the named callback is an object with a single code field.
                            string path = this.fullName(name);
                            string code = File.ReadAllText(path);
                            Dictionary<string, string> result = new Dictionary<string, string>
                        {
                            { "code", code }
                        };

                            this.CallJsFun(callback, result);
                            return;
                        }
                    case JsGetName.LOAD_MINE_PROJECTS:
                        {
                            string callback = jobject["callback"].Value<string>();
                            // Every file in the folder is listed, not only .sb3 files, oldest
                            // write first, so the most recently saved project comes last.
                            FileInfo[] files = Directory.GetFiles(this.saveDir)
                                .Select(filePath => new FileInfo(filePath))
                                .OrderBy(f => f.LastWriteTimeUtc)
                                .ToArray();
                            ProjectFile[] projects = new ProjectFile[files.Length];
                            for (int j = 0; j < projects.Length; j++)
                            {
                                projects[j] = ProjectFile.Create(files[j]);
                            }
                            this.log.Invoke($"count: {projects.Length}, files: {string.Join(",", projects)}");
                            this.CallJsFun(callback, projects);
                            return;
                        }
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// CallJsFun
        /// </summary>
        /// <param name="name"></param>
        /// <param name="args"></param>
        public void CallJsFun(string name, object args)
        {
            CallJsArg jsArg = new CallJsArg(args);
            // Backslashes are doubled before quotes are escaped, so the JSON survives inside a
            // single-quoted JavaScript string: it's becomes it\'s, and a JSON escape \n becomes
            // \\n, which the literal reads back as \n. Escaping quotes first would have their
            // added backslash doubled as well.
            string json = JsonConvert.SerializeObject(jsArg).Replace("\\", "\\\\").Replace("'", "\\'");
            // The window function receives the whole JSON as one string argument, e.g.
            // window.updateFlyData('{...}').
            string script = $"window.{name}('{json}')";
            RxPublisher.Publish(EventName.ExecuteJs.ToString(), script);
        }

        internal string saveDir;

        /// <summary>
        /// savePath
        /// </summary>
        /// <param name="name"></param>
        internal string savePath(string name)
        {
            // A name passes only if it is already a bare file name: "a/b" fails because
            // GetFileName returns "b". A null name skips the check.
            if (name != null && (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.GetFileName(name) != name))
            {
                throw new ArgumentException("project name must be a plain file name", nameof(name));
            }
            // The .sb3 extension added here is the one fullName expects, so save, load and delete
            // agree on the file.
            return $"{this.saveDir}/{name}.sb3";
        }

        /// <summary>
        /// fullName
        /// </summary>
        /// <param name="name"></param>
        internal string fullName(string name)
        {
            string[] files = Directory.GetFiles(this.saveDir);
            // The match is ordinal on the whole file name: "demo" matches demo.sb3 but not
            // Demo.sb3, and First throws when nothing matches.
            return files.Where(filePath => Path.GetFileName(filePath) == name + ".sb3").First();
        }
    }
}
