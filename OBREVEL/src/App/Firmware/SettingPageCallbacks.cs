/*
 * Static handlers for a settings page that checks, downloads and reports firmware updates and
 * shows the BLE connection name. FirmwareCheckCommand fetches a version file and hands its name
 * and version to the page, and StartUpdateWorkflow asks the user before starting the update.
 * Update progress arrives as named events in ProgressEventHandler, which drives a HUD overlay and
 * result alerts. Failures inside the F# async update pipeline are caught by TryWithContinuation
 * and republished as UPDATE_FAIL, so they reach the same failure path as other update errors.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using OBREVEL;
using FSharp.Data;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Hud;
using Plugin.Hud.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace App.Firmware
{
    internal static class SettingPageCallbacks
    {
        /// <summary>
        /// Publishing UPDATE_FAIL routes the error to ProgressEventHandler, which dismisses the HUD
        /// and shows the failure alert; the empty async lets the TryWith handler complete normally.
        /// </summary>
        internal static FSharpAsync<Unit> PublishUpdateError(SettingPage page, Exception error)
        {
            page.log.Invoke(string.Format("update error: {0}", error.Message));
            Common.RxPublisher.Publish(EventName.UPDATE_FAIL.ToString());
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Adapts a tag to an F# string-to-unit function so it can be passed wherever the update
        /// code expects a logger; F# unit is represented as null, hence the return.
        /// </summary>
        internal sealed class TagLogger : FSharpFunc<string, Unit>
        {
            public string tag;

            internal TagLogger(string tag)
            {
                this.tag = tag;
            }

            public override Unit Invoke(string message)
            {
                Common.DLog.TagD("===>", tag, message);
                return null;
            }
        }

        // update the connection label whenever the device list changes
        internal static void ConnectionUpdateHandler(SettingPage page, Common.Ble.Ble ble, List<IDevice> devices)
        {
            // Re-queries the connected devices from ble rather than using the passed list.
            if (BleHelper.ConnectedDevices(ble).Count > 0)
            {
                page.viewModel.UpdateConnection(BleHelper.DroneDisplayName(ble));
                return;
            }
            page.viewModel.UpdateConnection(I18n.Unconnected);
        }

        internal static void ConnectionErrorLogger(SettingPage page, Exception e)
        {
            page.log.Invoke("setting observe connection error " + e.Message);
        }

        internal static void ProgressEventHandler(SettingPage page, Common.RxEvent e)
        {
            EventName name;
            // Matching is case-sensitive; names that match no EventName are ignored.
            if (!Enum.TryParse<EventName>(e.name, false, out name))
            {
                return;
            }

            switch (name)
            {
                case EventName.UPDATE_SUCCESS:
                    page.log.Invoke("升级成功");
                    CrossHud.Current.Dismiss();
                    // The alert runs fire-and-forget so the event handler returns at once.
                    _ = SuccessAlertDelay(page);
                    return;
                case EventName.UPDATE_FAIL:
                    page.log.Invoke("升级进度失败");
                    CrossHud.Current.Dismiss();
                    _ = FailedAlertDelay(page);
                    return;
                case EventName.UPDATE_PROGRESS:
                    // Item1 goes into the text as the percentage and Item2 is the HUD progress
                    // argument, e.g. (42, x) shows the message followed by "42%".
                    var progress = (Tuple<int, float>)e.message.Value;
                    CrossHud.Current.Show(string.Format("{0} {1}%", I18n.FirmwareUpdateProgressMsg, progress.Item1),
                                          progress.Item2, MaskType.Clear);
                    return;
                case EventName.UPDATE_START:
                    page.log.Invoke("升级开始");
                    CrossHud.Current.Show(I18n.FirmwareUpdateProgressMsg, maskType: MaskType.Clear);
                    return;
                case EventName.UPDATE_DOWNLOAD_FAIL:
                    page.log.Invoke("升级失败");
                    CrossHud.Current.Dismiss();
                    CrossHud.Current.ShowToast("下载固件失败", MaskType.Black, ToastPosition.Center, TimeSpan.FromSeconds(1.5));
                    return;
                default:
                    return;
            }
        }

        private static async Task SuccessAlertDelay(SettingPage page)
        {
            // The short delay follows the HUD dismissal; ConfigureAwait(false) may resume off the
            // UI thread, so the alert is marshalled back to it.
            await Task.Delay(200).ConfigureAwait(false);
            Device.BeginInvokeOnMainThread(() =>
                page.DisplayAlert(I18n.FirmwareUpdateSuccessTitle, I18n.FirmwareUpdateSuccessMsg, I18n.Confirm));
        }

        private static async Task FailedAlertDelay(SettingPage page)
        {
            await Task.Delay(200).ConfigureAwait(false);
            Device.BeginInvokeOnMainThread(() =>
                page.DisplayAlert(I18n.FirmwareUpdateFailedTitle, I18n.FirmwareUpdateFailedMsg, I18n.Confirm));
        }

        internal static void PromptAndContinue(SettingPage page, string title, string msg, FSharpFunc<string, Unit> action)
        {
            // A cancelled prompt yields a null result, which is still passed to action;
            // DeviceNameHandler ignores null or empty names.
            page.DisplayPromptAsync(title, msg, "OK", "Cancel")
                .ContinueWith(t => action.Invoke(t.Result));
        }

        internal static void DeviceNameHandler(SettingPage page, string s)
        {
            // Expects at least one connected device, since devices[0] is indexed directly.
            List<IDevice> devices = BleHelper.ConnectedDevices(Common.Ble.Ble.Current);

            page.log.Invoke("drone new name: " + s);

            if (!string.IsNullOrEmpty(s))
            {
                // The name is stored under the first device's Id, so it is kept per device.
                Preferences.Set(devices[0].Id.ToString(), s);
                page.viewModel.UpdateConnection(s);
            }
        }

        internal static void FirmwareCheckCommand(SettingPage page)
        {
            string text;
            try
            {
                // The download is synchronous and blocks the calling thread.
                text = new WebClient().DownloadString(SettingPage.FirmwareServer + "firmware.json");
            }
            catch (Exception error)
            {
                page.log.Invoke(string.Format("download err: {0}", error.Message));
                // A failed download becomes an empty string, so an empty response and a network
                // error take the same toast path below.
                text = "";
            }

            if (string.Equals(text, ""))
            {
                CrossHud.Current.Dismiss();

                CrossHud.Current.ShowToast(I18n.FirmwareCheckingFailMsg, MaskType.Black, ToastPosition.Center, TimeSpan.FromSeconds(1.5));
                return;
            }

            JsonValue value = JsonValue.Parse(text);

            // Both values come from top-level JSON properties and are passed on as-is to the
            // update modal.
            string name = JsonExtensions.AsString(JsonExtensions.GetProperty(value, "name"), null);
            string version = JsonExtensions.AsString(JsonExtensions.GetProperty(value, "version"), null);

            page.log.Invoke(string.Format("版本文件下载完毕：{0} {1}", name, version));

            page.ShowUpdateModal(version, name);
        }

        internal static void StartUpdateWorkflow(SettingPage page, string name)
        {
            // Waits synchronously on the main-thread dialog, so the calling thread blocks until
            // the user answers.
            bool answer = Device.InvokeOnMainThreadAsync<bool>(() =>
            {
                CrossHud.Current.Dismiss();
                return page.DisplayAlert(I18n.AskUpdateTitle, I18n.AskUpdateMsg, I18n.Confirm, I18n.Cancel);
            }).Result;

            if (answer)
            {
                // The update is started on the main thread only when the user confirms.
                Device.BeginInvokeOnMainThread(() => page.StartUpdate(name));
            }
        }

        internal static void ScreenAwakeSetter()
        {
            // Keeps the display on, so the screen does not sleep during the update.
            DeviceDisplay.KeepScreenOn = true;
        }

        internal static void FirmwareStartAction(byte[] bytes)
        {
            // Passes the firmware bytes to the shared OtaUpdater instance to begin the transfer.
            OtaUpdater.Current.Start(bytes);
        }

        internal static FSharpAsync<Unit> TryWithContinuation(SettingPage page, FSharpAsync<Unit> computation)
        {
            // Wraps the computation so any exception it raises is handled by PublishUpdateError
            // instead of propagating out of the async workflow.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(
                computation,
                FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(exn => PublishUpdateError(page, exn)));
        }
    }
}
