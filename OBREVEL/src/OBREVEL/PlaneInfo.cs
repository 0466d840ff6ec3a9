/*
 * Holds one shared battery level in a subject that starts at 0, so each new subscriber gets the
 * latest value at once.
 */
using System;
using System.Reactive.Subjects;

namespace OBREVEL
{
    [Serializable]
    public class PlaneInfo
    {
        internal static PlaneInfo sharedInstance = new PlaneInfo();

        public static PlaneInfo Current {
            get => sharedInstance;
        }

        public BehaviorSubject<int> Battery { get; } = new BehaviorSubject<int>(0);
    }
}
