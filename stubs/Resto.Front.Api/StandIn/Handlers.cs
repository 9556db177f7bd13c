// Stand-in of the host program's plug-in API: the host's notifications as plain subscriber lists.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.StandIn
{
    /// <summary>A notification whose subscribers answer; the host collects their answers.</summary>
    public sealed class Handlers<T, TResult>
    {
        private readonly List<Func<T, TResult>> handlers = new List<Func<T, TResult>>();

        public IDisposable Subscribe(Func<T, TResult> handler)
        {
            lock (handlers) handlers.Add(handler);
            return new Disposer(() => { lock (handlers) handlers.Remove(handler); });
        }

        public List<TResult> Raise(T value)
        {
            Func<T, TResult>[] copy;
            lock (handlers) copy = handlers.ToArray();
            return copy.Select(h => h(value)).ToList();
        }
    }

    /// <summary>A notification with plain observers.</summary>
    public sealed class Notification<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (observers) observers.Add(observer);
            return new Disposer(() => { lock (observers) observers.Remove(observer); });
        }

        public IDisposable Subscribe(Action<T> onNext) => Subscribe(new Observer(onNext));

        private sealed class Observer : IObserver<T>
        {
            private readonly Action<T> onNext;
            public Observer(Action<T> onNext) { this.onNext = onNext; }
            public void OnNext(T value) => onNext(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        public void Raise(T value)
        {
            IObserver<T>[] copy;
            lock (observers) copy = observers.ToArray();
            foreach (var o in copy) o.OnNext(value);
        }
    }

    public sealed class Disposer : IDisposable
    {
        private Action action;
        public Disposer(Action action) { this.action = action; }
        public void Dispose() { action?.Invoke(); action = null; }
    }
}
