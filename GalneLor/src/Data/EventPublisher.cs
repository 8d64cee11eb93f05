/*
 * Keeps one Rx Subject per event type, created on the first GetEvent call for that type, and hands
 * subscribers a read-only observable of it. Publish forwards an event only when some caller has
 * already asked for that type; otherwise the event is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace GalneLor.Data
{
    public class EventPublisher
    {
        private readonly ConcurrentDictionary<Type, object> subjects = new ConcurrentDictionary<Type, object>();

        public IObservable<TEvent> GetEvent<TEvent>()
        {
            var subject = subjects.GetOrAdd(typeof(TEvent), t => new Subject<TEvent>());
            return ((Subject<TEvent>)subject).AsObservable();
        }

        public void Publish<TEvent>(TEvent sampleEvent)
        {
            object subject;
            if (subjects.TryGetValue(typeof(TEvent), out subject))
            {
                ((Subject<TEvent>)subject).OnNext(sampleEvent);
            }
        }
    }
}
