/*
 * Hosts the command-pad page: a bundled web view that shows whether a pad is connected over BLE.
 * Pad connection events update the web view and show a toast when no pad is left connected.
 * Tapping the mask hides it, refreshes the web view, then checks location permission before asking
 * about the connection, and confirming that prompt opens the scanner popup. The constructor must
 * set padControl before initListener subscribes to it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Ble;
using Common.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using com.apex.device.at66;
using Xamarin.Essentials;
using Plugin.Hud;
using Plugin.Hud.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Rg.Plugins.Popup.Services;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using Microsoft.FSharp.Core;

namespace OBREVEL
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommandPadPage : ContentPage
    {
        bool isShowingScanner = false;
        /// <summary>
        /// Cleared in ConnectionPromptAsync once the user answers, whichever button is chosen.
        /// </summary>
        bool isAsking = false;

        /// <summary>
        /// Every page message goes out under the same tag pair, so this page's output can be
        /// filtered.
        /// </summary>
        void log(string s)
        {
            DLog.TagD("===>", "CmdPadPage", s);
        }

        public CommandPadPage()
        {
            InitializeComponent();

            // Device.OnPlatform picks the English start page for the current platform from assets
            // bundled with the app.
            webview.Source = Device.OnPlatform(iOS: "html/padwebview.bundle/en/index.html", Android: "file:///android_asset/en/index.html", WinPhone: "en/index.html");

            // These handlers fire for every popup on the shared navigation stack, not only the
            // scanner, so isShowingScanner follows any push or pop. They are kept in the fields
            // that StopListen removes, so the shared stack does not hold on to this page.
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.Pushed += onScanPushed = (sender, args) =>
            {
                log($"scan pushed");
                isShowingScanner = true;
            };

            Rg.Plugins.Popup.Services.PopupNavigation.Instance.Popped += onScanPopped = (sender, args) =>
            {
                log($"scan popped");
                isShowingScanner = false;
            };

            // initListener subscribes to an event on padControl, so this assignment has to come
            // first.
            padControl = CommandPadControl.Current;
            initListener();
        }

        void openScanner()
        {
            // The scanner gets the same name prefixes that GetConnected uses, wrapped as an F#
            // Some option.
            var host = new PadScanPage(FSharpOption<string[]>.Some(AppConfig.BLE_PAD_PREFIXES));
            // The push is not awaited, so the constructor or prompt returns before the popup
            // animation finishes.
            _ = PopupNavigation.Instance.PushAsync(host, true);
        }

        void initListener()
        {

            // The web view first gets the raw flag. On connect it is then set again by a lookup:
            // connected if a pad matching the prefixes is found, disconnected if not.
            padControl.ConnectionStatusChanged += (sender, isConnected) =>
            {
                try
                {
                    updateWebPadConnection(isConnected);
                    var ble = Ble.Current;
                    if (isConnected)
                    {
                        // GetConnected returns null when no connected device matches any of the
                        // pad prefixes.
                        var dev = ble.GetConnected(AppConfig.BLE_PAD_PREFIXES);
                        log($"program on command pad: {dev}");

                        if (dev != null )
                        {
                            async Task work()
                            {
                                updateWebPadConnection(true);
                                await Task.CompletedTask;
                            }
                            Async.Start(work());
                        }
                        else
                        {
                            updateWebPadConnection(false);
                        }
                    }
                    else
                    {
                        // A disconnect event shows the toast only when no matching pad is still
                        // connected.
                        if (ble.GetConnected(AppConfig.BLE_PAD_PREFIXES) == null)
                        {
                            // A one-second toast at the bottom of the screen with no mask over the
                            // page.
                            CrossHud.Current.ShowToast(I18n.CommandPadDisconn, MaskType.None, ToastPosition.Bottom, TimeSpan.FromSeconds(1), null, null);
                        }
                    }
                }
                catch (Exception err)
                {
                    // Errors are logged by message only and are not passed back to the code that
                    // raised the event.
                    log($"initListener error: {err.Message}");
                }
            };

        }

        async Task ConnectionPromptAsync()
        {
            // DisplayAlert has to run on the main thread, and ok is true only when Confirm is
            // tapped.
            var ok = await Device.InvokeOnMainThreadAsync(() => DisplayAlert(I18n.CommandPadUnconnectedTitle, I18n.CommandPadUnconnectedMsg, I18n.Confirm, I18n.Cancel));
            Console.WriteLine($"Ok: {{{(ok ? "true" : "false")}}}");
            // The flag is cleared before the scanner opens, so a later tap can prompt again.
            isAsking = false;
            if (ok)
            {
                openScanner();
            }
        }

        void CheckPermissions()
        {
            // The check starts after a 100 ms delay on a continuation, and nothing waits for the
            // inner async work.
            Task.Delay(100).ContinueWith(async (t) =>
            {
                var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                log($"current permission {status.ToString()}");
                if (status.HasFlag(PermissionStatus.Granted))
                {
                    log($"location enabled ok");
                    AskIsDisconnected();
                }
                else
                {
                    log($"location permission not granted");

                    // The permission request starts on the main thread.
                    _ = Device.InvokeOnMainThreadAsync(() =>
                    {
                        Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>().
                                                                                            ContinueWith(t =>
                                                                                            {
                                                                                                log($"user permission: {t.Result.ToString()}");
                                                                                                // AskIsDisconnected runs whatever the user chooses.
                                                                                                AskIsDisconnected();
                                                                                            });
                    });
                }
            });
        }

        private void maskView_Tapped(object sender, EventArgs e)
        {
            // Hiding the mask comes before the connection refresh and the permission check, which
            // may lead to a prompt.
            maskView.IsVisible = false;

            updateWebPadConnection(Ble.Current.GetConnected(AppConfig.BLE_PAD_PREFIXES) != null);

            CheckPermissions();
        }
    }
}
