/*
 * Declares types shared across the app's pages: two event-handler delegate signatures and an enum
 * of named events.
 */
namespace OBREVEL
{
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using ReactiveUI;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;


    using System.Reactive;
    using Xamarin.Essentials;
    using Plugin.Hud;

    using PageBase_ = Xamarin.Forms.ContentPage;

    public delegate void ControlPadEventHandler(object sender, ControlPadEventArgs e);

    /// <summary>
    /// Every value is explicit: navigation steps run 0 to 8, later kinds start at multiples of 256,
    /// and the five update statuses sit consecutively from 1536, so reordering members keeps their
    /// numbers.
    /// </summary>
    public enum EventName
    {
        Back = 0,
        ScanToEntrance = 1,
        EntranceToControl = 2,
        EntranceToGameLevel = 3,
        EntranceToProgram = 4,
        GameLevelToGame = 5,
        OpenScan = 6,
        EntranceToCommandPad = 7,
        EnterSetting = 8,
        LevelPassed = 256,
        WebPageLoaded = 512,
        ExecuteJs = 768,
        SendMsgToApp = 1024,
        GetMsgFromApp = 1280,
        UPDATE_SUCCESS = 1536,
        UPDATE_FAIL = 1537,
        UPDATE_PROGRESS = 1538,
        UPDATE_START = 1539,
        UPDATE_DOWNLOAD_FAIL = 1540,
        SaveProject = 1792,
    }

    /// <summary>
    /// Follows the same sender-plus-arguments shape as ControlPadEventHandler.
    /// </summary>
    public delegate void XTouchEventHandler(object sender, XTouchEventArgs e);
}
