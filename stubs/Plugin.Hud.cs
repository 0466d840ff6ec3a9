// Stand-in for Plugin.Hud (not served here): the HUD and its toasts are written to the console.
using System;

namespace Plugin.Hud.Abstractions
{
    public enum MaskType { None, Clear, Black, Gradient }

    public enum ToastPosition { Top, Center, Bottom }

    public interface IHud
    {
        void Show(string message = null, float progress = -1, MaskType maskType = MaskType.Black, bool centered = true,
            Action cancelCallback = null, Action clickCallback = null, TimeSpan? timeout = null, Action dismissCallback = null);
        void ShowToast(string message, MaskType maskType = MaskType.Black, ToastPosition position = ToastPosition.Center,
            TimeSpan? timeout = null, Action clickCallback = null, Action dismissCallback = null);
        void Dismiss();
    }
}

namespace Plugin.Hud
{
    using Plugin.Hud.Abstractions;

    public static class CrossHud
    {
        public static IHud Current { get; } = new ConsoleHud();
    }

    public class ConsoleHud : IHud
    {
        /// What the HUD shows now (null when dismissed), and the last toast.
        public string Message { get; private set; }
        public string LastToast { get; private set; }

        /// <summary>
        /// Only the message and progress are used, so the cancel, click and dismiss callbacks never
        /// run and a timeout never dismisses the HUD, unlike the real HUD.
        /// </summary>
        public void Show(string message = null, float progress = -1, MaskType maskType = MaskType.Black, bool centered = true,
            Action cancelCallback = null, Action clickCallback = null, TimeSpan? timeout = null, Action dismissCallback = null)
        {
            Message = message ?? "";
            Console.WriteLine(progress >= 0 ? $"[hud] {message} ({progress:0.##})" : $"[hud] {message}");
        }

        public void ShowToast(string message, MaskType maskType = MaskType.Black, ToastPosition position = ToastPosition.Center,
            TimeSpan? timeout = null, Action clickCallback = null, Action dismissCallback = null)
        {
            LastToast = message;
            Console.WriteLine($"[toast] {message}");
        }

        public void Dismiss()
        {
            if (Message != null) Console.WriteLine("[hud] dismissed");
            Message = null;
        }
    }
}
