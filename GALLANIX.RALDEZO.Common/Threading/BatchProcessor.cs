using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Threading
{
    /// <summary>
    /// BatchProcessor<T> stores added items in a queue until {batch size} items
    /// are reached then sends the items to an action to be processed.  This class
    /// is useful for batching up many items for processing without having to
    /// hold the items in memory for long periods of time.  Useful for high volume
    /// Azure queues.
    /// </summary>
    public class BatchProcessor<T> : IDisposable
    {
        private readonly object _flushLock = new object();

        private readonly Action<IList<T>> _onFlush;
        private readonly BlockingCollection<T> _itemQueue;

        public const int DefaultBatchSize = 50;
        /// <summary>
        /// The batch size is the queue's bound, so TryAdd fails exactly when a batch is full.
        /// </summary>
        public int BatchSize => _itemQueue.BoundedCapacity;

        private static readonly ILogger Log = LogManager.GetInstance<BatchProcessor<T>>();


        public BatchProcessor(Action<IList<T>> onFlush, int batchSize = DefaultBatchSize)
        {
            onFlush.ArgumentNotNull("onFlush");
            batchSize.ArgumentNotZeroOrNegativeValue("batchSize");

            _itemQueue = new BlockingCollection<T>(batchSize);
            _onFlush = onFlush;
        }
        
        public void AddItem(T item)
        {
            // On a full queue, the batch is flushed on the caller's thread and the item then goes
            // into the emptied queue.
            if (!_itemQueue.TryAdd(item))
            {
                Flush(); //note: not async, doesn't return until flushing completes
                _itemQueue.Add(item);
            }
        }

        public virtual void Flush()
        {
            // The lock keeps the snapshot and the removal of those items together with respect to
            // other flushes.
            lock (_flushLock)
            {
                // onFlush receives a copy. An empty queue still invokes it, with an empty array.
                var items = _itemQueue.ToArray();
                _onFlush.Invoke(items);
                // Only the flushed items are taken out, oldest first, so an item added meanwhile
                // stays for the next flush.
                T taken;
                for (int i = 0; i < items.Length && _itemQueue.TryTake(out taken); i++) { }
            }
        }

        public void Dispose()
        {
            // Blocking new items first means the final flush carries the last partial batch.
            _itemQueue.CompleteAdding(); //stops accepting items

            Flush(); //send it on out (synchronously)

            _itemQueue.Dispose();
        }
    }
}
