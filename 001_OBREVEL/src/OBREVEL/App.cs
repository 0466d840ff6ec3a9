using System;
using App.Bridge;
using Common;
using Microsoft.FSharp.Core;
using Xamarin.Forms;

namespace OBREVEL
{
    public class App : Application
    {
        public App()
        {
            // Set before anything touches g.r.Router, which captures this navigation once.
            MainPage = new NavigationPage(new EntrancePage());
            var ble = Common.Ble.Ble.Current;
            FlyControl.Current.Boot();
            RxPublisher.OnEvent.Subscribe(Bridges.RouteEventAction.Invoke);
            new Bridges.UnhandledExceptionSubscriber(AppDomain.CurrentDomain).Invoke(
                new Bridges.UnhandledExceptionHandlerFactory().Invoke(
                    FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>>.FromConverter(
                        sender => new Bridges.UnhandledExceptionLogger("App"))));
        }
    }
}
