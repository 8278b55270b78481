using System;
using System.Collections.Generic;

namespace WhisperOfTheWorld.Domain
{
    /// <summary>In-process publish/subscribe by event type.</summary>
    internal sealed class EventBus
    {
        private readonly Dictionary<Type, List<Delegate>> handlers = new Dictionary<Type, List<Delegate>>();

        /// <summary>Disposing the result unsubscribes the handler.</summary>
        public IDisposable Subscribe<T>(Action<T> handler)
        {
            if (!handlers.TryGetValue(typeof(T), out var list)) handlers[typeof(T)] = list = new List<Delegate>();
            list.Add(handler);
            return new Subscription(() => list.Remove(handler));
        }

        /// <summary>Calls every handler of T, in subscription order.</summary>
        public void Publish<T>(T evt)
        {
            if (!handlers.TryGetValue(typeof(T), out var list)) return;
            // A copy, so a handler may subscribe or unsubscribe while being called.
            foreach (Action<T> handler in list.ToArray()) handler(evt);
        }

        public void Clear() => handlers.Clear();

        private sealed class Subscription : IDisposable
        {
            private Action remove;

            public Subscription(Action remove) { this.remove = remove; }

            public void Dispose()
            {
                remove?.Invoke();
                remove = null;
            }
        }
    }
}
