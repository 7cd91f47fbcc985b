using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Producer/consumer queue: one worker thread hands each item to onDequeued, in order.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        #region Declarations
        readonly Queue<T> items = new Queue<T>();
        readonly int capacity;
        readonly Thread worker;
        bool disposed;

        /// <summary>Handles each item on the worker thread.</summary>
        public Action<T> onDequeued;
        /// <summary>Gets what onDequeued throws; the worker then goes on with the next item.</summary>
        public Action<string, Exception> onException;
        #endregion

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.capacity = capacity;
            worker = new Thread(work) { Name = name, Priority = priority, IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// False when capacity items already wait, or the queue is disposed.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            lock (items)
            {
                if (disposed || items.Count >= capacity)
                    return false;
                items.Enqueue(item);
                Monitor.Pulse(items);
                return true;
            }
        }

        void work()
        {
            while (true)
            {
                T item;
                lock (items)
                {
                    while (items.Count == 0 && !disposed)
                        Monitor.Wait(items);
                    if (disposed)
                        return;
                    item = items.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(item);
                }
                catch (Exception ex)
                {
                    onException?.Invoke($"{worker.Name}:onDequeued:{ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Drops the waiting items and stops the worker once the item in hand is done.
        /// </summary>
        public void Dispose()
        {
            lock (items)
            {
                disposed = true;
                items.Clear();
                Monitor.PulseAll(items);
            }
            if (Thread.CurrentThread != worker)
                worker.Join();
        }
    }
}
