/*
 * A small thread-safe push source: Subscribe adds observers to a list guarded by one lock, and
 * OnNext, OnError and OnCompleted copy that list under the lock and call the observers after
 * releasing it. OnError and OnCompleted are terminal: the first one stored wins, the list is
 * cleared, and every later OnNext, OnError or OnCompleted call returns at once. An observer that
 * subscribes after termination is sent the stored terminal signal straight away and is never added
 * to the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TalleTia.Infrastructure.Common;

/// <summary>
/// Minimal IObservable&lt;T&gt; subject (no System.Reactive dependency). Thread-safe.
/// UI subscribers must marshal to the UI thread themselves.
/// OnNext after completion/error is a no-op (fail-safe).
/// </summary>
public sealed class SimpleSubject<T> : IObservable<T>, IDisposable
{
    private readonly List<IObserver<T>> _observers = new();
    private readonly object _sync = new();
    private bool _completed;
    private Exception? _error;

    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        lock (_sync)
        {
            // The error check comes first, but both flags cannot be set together, since each
            // terminal method returns early once either is set.
            if (_error is not null)
            {
                observer.OnError(_error);
                return NullDisposable.Instance;
            }
            if (_completed)
            {
                observer.OnCompleted();
                return NullDisposable.Instance;
            }
            _observers.Add(observer);
        }
        // Disposing the returned Subscription removes the observer from the list.
        return new Subscription(this, observer);
    }

    public void OnNext(T value)
    {
        IObserver<T>[] snapshot;
        lock (_sync)
        {
            if (_completed || _error is not null) return;
            // Observers are called outside the lock, so their callbacks can subscribe, unsubscribe
            // or publish again without deadlocking on _sync.
            snapshot = _observers.ToArray();
        }
        foreach (var obs in snapshot) obs.OnNext(value);
    }

    public void OnError(Exception error)
    {
        IObserver<T>[] snapshot;
        lock (_sync)
        {
            if (_completed || _error is not null) return;
            _error = error;
            snapshot = _observers.ToArray();
            _observers.Clear();
        }
        foreach (var obs in snapshot) obs.OnError(error);
    }

    public void OnCompleted()
    {
        IObserver<T>[] snapshot;
        lock (_sync)
        {
            if (_completed || _error is not null) return;
            _completed = true;
            snapshot = _observers.ToArray();
            _observers.Clear();
        }
        foreach (var obs in snapshot) obs.OnCompleted();
    }

    /// <summary>
    /// Disposing the subject completes it, so current observers get OnCompleted.
    /// </summary>
    public void Dispose()
    {
        OnCompleted();
    }

    private sealed class Subscription : IDisposable
    {
        private readonly SimpleSubject<T> _subject;
        private IObserver<T>? _observer;

        public Subscription(SimpleSubject<T> subject, IObserver<T> observer)
        {
            _subject = subject;
            _observer = observer;
        }

        public void Dispose()
        {
            // Swapping the field to null makes a second Dispose call a no-op. If the same observer
            // was subscribed twice, each Subscription removes only one list entry.
            var obs = Interlocked.Exchange(ref _observer, null);
            if (obs is null) return;
            lock (_subject._sync)
            {
                _subject._observers.Remove(obs);
            }
        }
    }

    private sealed class NullDisposable : IDisposable
    {
        public static readonly NullDisposable Instance = new();
        public void Dispose() { }
    }
}

/// <summary>Extension helpers that avoid a System.Reactive dependency.</summary>
public static class ObservableExtensions
{
    public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
        => source.Subscribe(new DelegateObserver<T>(onNext));

    private sealed class DelegateObserver<T> : IObserver<T>
    {
        private readonly Action<T> _onNext;
        public DelegateObserver(Action<T> onNext) => _onNext = onNext;
        /// <summary>
        /// Completion and error are ignored, so the only effect a terminal signal has on this
        /// observer is that it gets no further values.
        /// </summary>
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(T value) => _onNext(value);
    }
}
