using System;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;

namespace Common
{
    /// One event on the app's bus: a name (usually an EventName member) and an optional message.
    public class RxEvent
    {
        public string name;
        public FSharpOption<object> message;

        public RxEvent(string name, FSharpOption<object> message)
        {
            this.name = name;
            this.message = message;
        }

        public FSharpOption<object> Data => message;

        public override string ToString() => $"RxEvent({name}, {message})";
    }

    /// The app's event bus: every page, the Bluetooth layer and the web views publish and listen here.
    public static class RxPublisher
    {
        static readonly ISubject<RxEvent> subject = Subject.Synchronize(new Subject<RxEvent>());

        public static IObservable<RxEvent> OnEvent => subject;

        public static void Publish(string name) => subject.OnNext(new RxEvent(name, null));

        public static void Publish(string name, object message) => subject.OnNext(new RxEvent(name, FSharpOption<object>.Some(message)));
    }
}
