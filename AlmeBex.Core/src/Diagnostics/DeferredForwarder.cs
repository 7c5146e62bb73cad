/*
 * Buffers items while no receiver is set and passes them straight to the receiver once one is. The
 * queue, the drop count and the receiver reference are only touched under gate. The receiver
 * itself is called after the lock is released, so a slow receiver does not block other senders.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Diagnostics
{
    public sealed class DeferredForwarder<T>
    {
        public const int DefaultCapacity = 256;
        
        private readonly object gate = new();
        private readonly Queue<T> pending = new();
        private readonly int capacity;
        private Action<T>? receiver;
        private int dropped;
        private bool draining;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DeferredForwarder(int capacity = DefaultCapacity)
        {
            // With zero capacity every queued item would be evicted at once, so only positive
            // values are accepted.
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");

            this.capacity = capacity;
        }

        // How many messages the bounded queue lost before a receiver attached.
        public int DroppedCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => dropped;
        }

        public int PendingCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => pending.Count;
        }

        public bool IsAttached
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => receiver != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Send([AllowNull] T item)
        {
            Action<T>? target;
            lock (gate)
            {
                target = receiver;
                if (target is null)
                {
                    // Bounded tail: the oldest message makes room for the newest.
                    pending.Enqueue(item!);
                    // Example with capacity 2: sending A, B and C leaves B and C queued and
                    // dropped at 1.
                    if (pending.Count > capacity)
                    {
                        pending.Dequeue();
                        dropped++;
                    }
                    return;
                }
            }
            // Runs outside the lock; an exception thrown by the receiver reaches the caller of
            // Send.
            Deliver(target, item!);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Deliver(Action<T> target, T item)
        {
            target(item);
        }
    }
}
