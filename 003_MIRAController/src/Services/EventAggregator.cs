/*
 * Routes events by the generic type argument, not by the runtime type of the object. Publish and
 * GetEvent share one plain Subject per type, created on first use by either. PublishCached and
 * GetCachedEvent share a separate replay-one subject per type, so the two families never see each
 * other's events. The concurrent dictionaries keep a single stored subject per type across
 * threads.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace MIRAController.Services
{
    /// <summary>
    /// One hot stream per event type. The cached streams replay the last event to new subscribers.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly ConcurrentDictionary<Type, object> _subjects = new ConcurrentDictionary<Type, object>();
        private readonly ConcurrentDictionary<Type, object> _cachedSubjects = new ConcurrentDictionary<Type, object>();

        public IObservable<TEvent> GetEvent<TEvent>()
        {
            return GetSubject<TEvent>().AsObservable();
        }

        public void Publish<TEvent>(TEvent sampleEvent)
        {
            GetSubject<TEvent>().OnNext(sampleEvent);
        }

        /// <summary>
        /// Completes the current stream of the type, so its subscribers finish, and starts a fresh
        /// one for later subscribers.
        /// </summary>
        public void UnsubscribeAll<TEvent>()
        {
            // After removal, the next GetEvent or Publish for this type creates a new Subject, and
            // old subscribers only receive OnCompleted. Cached subjects of the type are left as
            // they are.
            if (_subjects.TryRemove(typeof(TEvent), out var subject))
            {
                ((ISubject<TEvent>)subject).OnCompleted();
            }
        }

        public IObservable<TEvent> GetCachedEvent<TEvent>()
        {
            return GetCachedSubject<TEvent>().AsObservable();
        }

        public void PublishCached<TEvent>(TEvent sampleEvent)
        {
            GetCachedSubject<TEvent>().OnNext(sampleEvent);
        }

        public void Dispose()
        {
            foreach (var subject in _subjects.Values)
            {
                ((IDisposable)subject).Dispose();
            }
            foreach (var subject in _cachedSubjects.Values)
            {
                ((IDisposable)subject).Dispose();
            }
            _subjects.Clear();
            _cachedSubjects.Clear();
        }

        private ISubject<TEvent> GetSubject<TEvent>()
        {
            return (ISubject<TEvent>)_subjects.GetOrAdd(typeof(TEvent), _ => new Subject<TEvent>());
        }

        private ISubject<TEvent> GetCachedSubject<TEvent>()
        {
            // With a buffer of one, a late subscriber first gets the latest PublishCached value
            // and then any later ones.
            return (ISubject<TEvent>)_cachedSubjects.GetOrAdd(typeof(TEvent), _ => new ReplaySubject<TEvent>(1));
        }
    }
}
