/*
 * Gives the plain flying page its own concrete type, so the base constructor loads this page's
 * XAML, and it keeps the base page's appearing and disappearing steps.
 */
using Xamarin.Forms;
using System;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using CommonFSharp;
using static CommonFSharp.BleKit;
using Microsoft.FSharp.Control;
using System.Reactive.Linq;
using Plugin.BLE.Abstractions.Contracts;

namespace OBREVEL
{
    /// <summary>
    /// Speed always returns 0.
    /// </summary>
    [Serializable]
    public class ControlPageViewModel
    {
        public int Speed
        {
            get
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// The plain flying page. All its behaviour comes from the base page.
    /// </summary>
    [Serializable]
    public class ControlPage : BaseControlPage<ControlPage>
    {
        [field: NonSerialized]
        internal FSharpOption<IDisposable> receiveDisposable = null;

        protected override void OnAppearing()
        {
            // The base starts the periodic send here, so stick values keep flowing to the drone
            // while this page is on screen.
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // The base stops the send loop here, since its constructor sets AutoStopSend to true
            // unless a caller changes it.
            base.OnDisappearing();
        }
    }
}
