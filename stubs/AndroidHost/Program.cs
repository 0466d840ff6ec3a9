// Stand-in for the phone: plays the phone and no more. It starts the app as Android's launcher
// does (MainActivity.OnCreate), runs the UI thread, prints what the screen shows after each step,
// and turns the lines it reads from standard input into what a person does on the phone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

static class Program
{
    const string Help = @"commands:
  tap NAME       tap the element named NAME (its x:Name, or the text it shows)
  back           the phone's back button
  answer TEXT    answer the alert on screen (yes/no) or the prompt (the text, or cancel)
  touch down X Y [N], touch move X Y [N], touch up [N]
                 finger N (0 when left out) on the touch area, X and Y in screen points
                 (800 x 450); fingers down together are delivered together
  tilt X Y       tilt the phone: the accelerometer reads X and Y (in g)
  radio add NAME, radio remove NAME, radio lose NAME
                 a simulated peripheral comes into range, goes out of it, or loses its link
  radio notify NAME HEX
                 the command pad NAME notifies the bytes HEX
  js NAME JSON   the page's script calls Bridge.sendMsgToApp(NAME, JSON) on the web view shown
  js goBack      the page's script calls Bridge.goBack()
  wait MS        let MS milliseconds pass
  help, quit";

    static int Main()
    {
        Console.WriteLine(Help);
        Android.App.Activity.Launch(typeof(OBREVEL.Droid.MainActivity).Assembly);
        AndroidPlatform.WaitIdle();
        PrintScreen();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "" || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            var parts = line.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0])
                {
                    case "quit": return 0;
                    case "help": Console.WriteLine(Help); continue;
                    case "tap": AndroidPlatform.Invoke(() => Tap(arg)); break;
                    case "back": AndroidPlatform.Invoke(() => AndroidPlatform.Application.MainPage.SendBackButtonPressed()); break;
                    case "answer": Answer(arg); break;
                    case "wait": Thread.Sleep(int.Parse(arg)); break;
                    case "touch": AndroidPlatform.Invoke(() => Touch(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries))); break;
                    case "radio": Radio(arg.Split(' ', 2)); break;
                    case "js": Script(arg.Split(' ', 2)); break;
                    case "tilt":
                        var g = arg.Split(' ').Select(float.Parse).ToArray();
                        // The Z reading is fixed at -1 g whatever the command says; only X and Y
                        // follow the typed values.
                        Xamarin.Essentials.Accelerometer.Feed(new System.Numerics.Vector3(g[0], g[1], -1));
                        break;
                    default: Console.WriteLine("unknown command; try help"); continue;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("! " + e.Message);
            }
            AndroidPlatform.WaitIdle();
            PrintScreen();
        }
        return 0;
    }

    static void Answer(string answer)
    {
        var dialog = AndroidPlatform.Dialogs.FirstOrDefault() ?? throw new InvalidOperationException("no alert or prompt on screen");
        AndroidPlatform.Answer(dialog, answer);
    }

    static void Tap(string name)
    {
        // A popup on screen takes the taps.
        var page = (Page)Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.LastOrDefault() ?? AndroidPlatform.CurrentPage;
        var target = Visible(page).FirstOrDefault(e =>
            page.FindByName(name) == e || e.StyleId == name || TextOf(e) == name || e is ListView l && Items(l).Any(i => ItemText(i) == name));
        switch (target)
        {
            // Raises Clicked alone: a finger on a real button also raises Pressed and Released,
            // which no tap here does.
            case IButtonController button: button.SendClicked(); return;
            case ListView list:
                var index = Items(list).ToList().FindIndex(item => ItemText(item) == name);
                // The row is tapped with a null cell, where a phone passes the cell of the row
                // touched.
                list.NotifyRowTapped(index, null);
                return;
            case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(view);
                return;
            default:
                throw new InvalidOperationException($"nothing to tap named '{name}'");
        }
    }

    /// The fingers down on the touch grid, by number, in pixels.
    static readonly SortedDictionary<int, (float x, float y)> fingers = new SortedDictionary<int, (float x, float y)>();

    /// A finger (0 unless told) on the page's touch grid, delivered to its renderer as Android
    /// delivers it, in pixels: the first finger down as Down, a further one as PointerDown, each move
    /// as one Move holding every finger down, a finger lifted while others stay as PointerUp, the
    /// last one as Up.
    static void Touch(string[] args)
    {
        var grid = Visible(AndroidPlatform.CurrentPage).OfType<OBREVEL.XGrid>().First();
        var view = AndroidPlatform.RendererOf(grid).NativeView;
        var scale = (float)Device.Info.ScalingFactor;
        var finger = args.Length == (args[0] == "up" ? 2 : 4) ? int.Parse(args[args.Length - 1]) : 0;
        Android.Views.MotionEventActions action;
        switch (args[0])
        {
            case "down":
            case "move":
                action = args[0] == "move" ? Android.Views.MotionEventActions.Move
                    : fingers.Count == 0 ? Android.Views.MotionEventActions.Down : Android.Views.MotionEventActions.PointerDown;
                fingers[finger] = (float.Parse(args[1]) * scale, float.Parse(args[2]) * scale);
                break;
            case "up":
                if (!fingers.ContainsKey(finger)) throw new InvalidOperationException($"finger {finger} is not down");
                action = fingers.Count > 1 ? Android.Views.MotionEventActions.PointerUp : Android.Views.MotionEventActions.Up;
                break;
            default:
                throw new InvalidOperationException("touch down|move|up");
        }
        var pointers = fingers.Select(f => (f.Key, f.Value.x, f.Value.y)).ToArray();
        if (args[0] == "up") fingers.Remove(finger);
        // Pointers go in ascending finger number, not in the order the fingers went down, and each
        // pointer id is the finger number.
        view.DispatchTouchEvent(new Android.Views.MotionEvent(action, Array.FindIndex(pointers, p => p.Key == finger), pointers));
    }

    /// The web page's script calls the Bridge object the renderer gave it, on the web view's own thread.
    static void Script(string[] args)
    {
        var webView = AndroidPlatform.Invoke(() => Visible(AndroidPlatform.CurrentPage).OfType<WebView>().First());
        var native = (Android.Webkit.WebView)AndroidPlatform.RendererOf(webView).NativeView;
        var bridge = (OBREVEL.Droid.JsBridge)native.JavascriptInterfaces["Bridge"];
        // The bridge runs on the thread reading standard input, not the UI thread, as Android
        // calls interface methods on a web view thread of its own.
        if (args[0] == "goBack") bridge.GoBack();
        else bridge.SendMsgToApp(args[0], args.Length > 1 ? args[1] : "{}");
    }

    static void Radio(string[] args)
    {
        var radio = Plugin.BLE.Simulated.SimulatedRadio.Instance;
        var device = args[0] == "add" || args[0] == "notify" ? null : radio.Find(args[1]) ?? throw new InvalidOperationException($"no peripheral '{args[1]}' in range");
        switch (args[0])
        {
            case "add": radio.Add(Plugin.BLE.Simulated.SimulatedDevice.Create(args[1])); break;
            case "remove": radio.Remove(device); break;
            case "lose": radio.LoseConnection(device); break;
            case "notify":
                var words = args[1].Split(' ', 2);
                ((Plugin.BLE.Simulated.SimulatedPad)radio.Find(words[0])).Notify.Notify(Convert.FromHexString(words[1]));
                break;
            default: throw new InvalidOperationException("radio add|remove|lose NAME");
        }
    }

    static IEnumerable<object> Items(ListView list) => (list.ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();

    static string ItemText(object item) => item.GetType().GetProperty("Name")?.GetValue(item)?.ToString() ?? item.ToString();

    static string TextOf(Element e) => e switch
    {
        Button b => b.Text,
        Label l => l.Text,
        _ => null
    };

    /// The visible elements of a page, in tree order.
    static IEnumerable<Element> Visible(Element root)
    {
        foreach (var child in ((IElementController)root).LogicalChildren)
        {
            if (child is VisualElement v && !v.IsVisible) continue;
            yield return child;
            foreach (var e in Visible(child)) yield return e;
        }
    }

    static void PrintScreen() => AndroidPlatform.Invoke(() =>
    {
        var page = AndroidPlatform.CurrentPage;
        Console.WriteLine($"=== {page?.GetType().Name} {page?.Title}".TrimEnd());
        foreach (var popup in Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack)
            Console.WriteLine($"  (popup {popup.GetType().Name})");
        var screen = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.LastOrDefault() ?? (Element)page;
        foreach (var e in Visible(screen))
        {
            var shown = Describe(e);
            if (shown == null) continue;
            var name = string.IsNullOrEmpty(e.StyleId) ? "" : " " + e.StyleId;
            var state = e is VisualElement v && !v.IsEnabled ? " (disabled)" : e is OBREVEL.CircleBgButton { IsSelected: true } ? " (selected)" : "";
            Console.WriteLine($"  [{e.GetType().Name}{name}] {shown}{state}");
        }
        foreach (var drone in Plugin.BLE.Simulated.SimulatedRadio.Instance.InRange.OfType<Plugin.BLE.Simulated.SimulatedDrone>())
        {
            var last = drone.Flights.LastOrDefault();
            if (last != null) Console.WriteLine($"  (drone {drone.Name} last received) {Plugin.BLE.Simulated.SimulatedDrone.Describe(last)}");
        }
        foreach (var pad in Plugin.BLE.Simulated.SimulatedRadio.Instance.InRange.OfType<Plugin.BLE.Simulated.SimulatedPad>())
        {
            var last = pad.Write.Written.LastOrDefault();
            if (last != null) Console.WriteLine($"  (pad {pad.Name} last received, {pad.Write.Written.Count} writes) {Convert.ToHexString(last)}");
        }
        foreach (var dialog in AndroidPlatform.Dialogs)
        {
            if (dialog is AlertArguments alert) Console.WriteLine($"  (alert) {alert.Title}: {alert.Message} [{string.Join("/", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]");
            if (dialog is PromptArguments prompt) Console.WriteLine($"  (prompt) {prompt.Title}: {prompt.Message} [{prompt.Accept}/{prompt.Cancel}]");
        }
    });

    static string Describe(Element e) => e switch
    {
        Button b => b.Text,
        Label l => l.Text,
        ImageButton ib => Source(ib.Source),
        Image i => Source(i.Source),
        ListView list => string.Join(" | ", Items(list).Select(ItemText)),
        OBREVEL.ControlPadView pad => $"stick x {pad.PadRatioX:0.00}, y {pad.PadRatioY:0.00}",
        OBREVEL.SeekBarView bar => $"{bar.Num} of {bar.Min}..{bar.Max}",
        OBREVEL.HybridWebView web => WebPage(web),
        OBREVEL.LevelBoxView box => box.IsLocked ? "(level, locked)" : "(level)",
        _ => null
    };

    static string WebPage(WebView web)
    {
        if (AndroidPlatform.RendererOf(web)?.NativeView is not Android.Webkit.WebView native) return "(not rendered)";
        var scripts = native.EvaluatedScripts;
        return $"{native.Url}, {scripts.Count} scripts run" + (scripts.Count > 0 ? $", last: {scripts[^1]}" : "");
    }

    static string Source(ImageSource source) => source is FileImageSource file ? file.File : source?.ToString();
}
