using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SOLNOTEC.Support {
    /// <summary>
    /// Producer/consumer queue holding up to capacity items, with one background worker thread
    /// that hands each item to onDequeued in order.
    /// </summary>
    public class PCQueue<T> {
        public Action<T> onDequeued;
        private readonly object sync = new object();
        private readonly Queue<T> items = new Queue<T>();
        private readonly int capacity;
        private readonly Thread worker;
        private bool stopped;

        public PCQueue(string name, ThreadPriority priority, int capacity) {
            this.capacity = capacity;
            worker = new Thread(this.work) {
                Name = name,
                Priority = priority,
                IsBackground = true
            };
            worker.Start();
        }

        /// <summary>
        /// False when the queue is full or stopped.
        /// </summary>
        public bool TryEnqueue(T item) {
            lock (this.sync) {
                if (stopped || items.Count >= capacity) {
                    return false;
                }

                items.Enqueue(item);
                Monitor.Pulse(this.sync);
                return true;
            }
        }

        /// <summary>
        /// Takes the oldest item still waiting, so the worker never sees it.
        /// </summary>
        public bool TryTake(out T item) {
            lock (this.sync) {
                if (items.Count > 0) {
                    item = items.Dequeue();
                    return true;
                }
            }

            item = default(T);
            return false;
        }

        /// <summary>
        /// Refuses new items and ends the worker once the items still waiting are handled, or,
        /// with discard, drops them and ends it after the item it is handling.
        /// </summary>
        public void Stop(bool discard) {
            lock (this.sync) {
                stopped = true;
                if (discard) {
                    items.Clear();
                }

                Monitor.PulseAll(this.sync);
            }
        }

        private void work() {
            while (true) {
                T item;
                lock (this.sync) {
                    while (!stopped && items.Count == 0) {
                        Monitor.Wait(this.sync);
                    }

                    if (items.Count == 0) {
                        return;
                    }

                    item = items.Dequeue();
                }

                try {
                    onDequeued?.Invoke(item);
                } catch (Exception ex) {
                    Trace.TraceError("Queue " + worker.Name + " item failed: " + ex);
                }
            }
        }
    }
}
