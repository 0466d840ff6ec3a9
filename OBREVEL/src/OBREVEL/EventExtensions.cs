/*
 * Publishes events through RxPublisher, using the EventName's string form as the topic, with or
 * without a message payload.
 */
using Common;

namespace OBREVEL
{
    public static class EventExtensions
    {
        public static void PublishEvent<T>(EventName @event, T message)
        {
            RxPublisher.Publish(@event.ToString(), message);
        }

        public static void PublishEvent(EventName @event)
        {
            RxPublisher.Publish(@event.ToString());
        }
    }
}
