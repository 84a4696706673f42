/*
 * Runs a repeating poll callback on a timer, with backoff after failures, polls on demand and at
 * most one run in flight per instance. Start, Failed and Succeeded pick a delay and arm a
 * SOLNOTECTimer. Each arm or disarm bumps generation so callbacks from replaced timers are
 * ignored, while the running and pending flags fold overlapping requests into one follow-up run.
 * In low-priority mode trigger hands run to a worker queue shared by pollers with the same scope
 * object, and a queue busy for too long is replaced.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SOLNOTEC.Support {
    public partial class SOLNOTECPolling : IDisposable {
        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Holds a scope per thread. The scope field initializer copies it, so a poller constructed
        /// inside run, or while a queue is built, joins the scope active on that thread.
        /// </summary>
        [ThreadStatic]
        public static object ambient;

        private SOLNOTECTimer timer;
        /// <summary>
        /// generation identifies the current timer. running is 1 while a poll is claimed or
        /// executing, and pending is 1 when an immediate poll arrived during that time and must
        /// follow it.
        /// </summary>
        private int generation;
        private int running;
        private int pending;
        private int interval;
        /// <summary>
        /// interval is the requested period, where zero or less means no periodic timer;
        /// currentInterval is the delay actually armed, which backoff may lengthen.
        /// </summary>
        private int currentInterval;
        private int failures;
        private volatile bool active;

        public int backoffMaximum = 300;
        public bool lowPriority = true;
        public int minimum = 30;
        public object scope = ambient;
        public SOLNOTECPolling() {
        }
        public static int stuckSeconds = 300;
        private static readonly object queuesLock = new object();
        private static readonly object sharedScope = new object();
        private readonly object sync = new object();
        /// <summary>
        /// Holds one worker queue per scope key, guarded by queuesLock. released records scopes
        /// that must fall back to the shared queue; it is weakly keyed so those scope objects can
        /// still be collected.
        /// </summary>
        private static readonly Dictionary<object, PollQueue> queues = new Dictionary<object, PollQueue>();
        private static readonly ConditionalWeakTable<object, object> released = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Positive seconds below minimum are raised to it, so Start(10) arms 30 seconds with the
        /// default minimum. On an active poller that has failures, Start with zero or less keeps
        /// the failure count and arms the backoff delay. Any other call resets failures and arms
        /// the given period, and zero or less arms no timer.
        /// </summary>
        public void Start(int seconds) {
            onConsole?.Invoke(string.Format(ae.lb(101847114), seconds));
            if (seconds > 0 && seconds < minimum) {
                seconds = minimum;
            }

            lock (this.sync) {
                bool resume = active && seconds <= 0 && failures > 0;
                interval = seconds;
                active = true;
                if (!resume) {
                    failures = 0;
                }

                this.arm(resume ? backoff() : seconds);
            }
        }

        /// <summary>
        /// Clearing pending drops a queued follow-up poll. A poll already inside onTimedout still
        /// finishes, but later trigger and run calls see active as false and return.
        /// </summary>
        public void Stop() {
            onConsole?.Invoke(ae.lb(101847087));
            lock (this.sync) {
                active = false;
                disarm();
            }

            Volatile.Write(ref pending, 0);
        }

        public void Dispose() {
            onConsole?.Invoke(ae.lb(101847095));
            Stop();
        }

        /// <summary>
        /// Restarts the countdown at the current delay and then polls immediately on a thread-pool
        /// thread. Calls on an inactive poller are ignored.
        /// </summary>
        public void PollNow() {
            onConsole?.Invoke(ae.lb(101847066));
            lock (this.sync) {
                if (!active) {
                    return;
                }

                this.arm(currentInterval);
            }

            ThreadPool.QueueUserWorkItem(pollNowCallback);
        }

        /// <summary>
        /// A null scope, or one passed to release, shares a single queue keyed by sharedScope.
        /// </summary>
        private static object scopeKey(object owner) {
            return owner != null && !released.TryGetValue(owner, out object value) ? owner : sharedScope;
        }

        /// <summary>
        /// Returns the scope's queue, creating it on first use. While the worker is constructed,
        /// ambient is set to the owner (or null for the shared queue) and then restored, so
        /// anything built in that constructor sees the queue's scope. Callers already hold
        /// queuesLock; taking it again is allowed because Monitor locks are reentrant.
        /// </summary>
        private static PollQueue queueFor(object owner) {
            QueueRunner holder = new QueueRunner();
            lock (queuesLock) {
                object key = scopeKey(owner);
                // The lookup writes straight into the holder, whose run method becomes the
                // worker's dequeue handler below.
                if (queues.TryGetValue(key, out holder.pollQueue)) {
                    return holder.pollQueue;
                }

                holder.pollQueue = new PollQueue();
                object previous = SOLNOTECPolling.ambient;
                SOLNOTECPolling.ambient = key == sharedScope ? null : owner;
                try {
                    holder.pollQueue.worker = new PCQueue<Action>(ae.lb(101847293), ThreadPriority.BelowNormal, 1000);
                } finally {
                    SOLNOTECPolling.ambient = previous;
                }

                holder.pollQueue.worker.onDequeued = holder.run;
                queues[key] = holder.pollQueue;
                return holder.pollQueue;
            }
        }

        private static bool enqueue(object owner, Action action) {
            lock (queuesLock) {
                return queueFor(owner).worker.TryEnqueue(action);
            }
        }

        /// <summary>
        /// Marks the scope as released so later polls with it use the shared queue, then removes
        /// and stops the scope's own worker if one exists. A null scope is ignored, and repeat
        /// calls do not add the scope twice.
        /// </summary>
        public static void release(object scope) {
            if (scope == null) {
                return;
            }

            lock (queuesLock) {
                if (!released.TryGetValue(scope, out _)) {
                    released.Add(scope, sharedScope);
                }

                if (!queues.TryGetValue(scope, out PollQueue queue)) {
                    return;
                }

                queues.Remove(scope);
                queue.worker.Stop(false);
            }
        }

        /// <summary>
        /// Returns true after replacing a stuck queue. The old queue is removed, queueFor creates a
        /// fresh one under the same key, the old worker's waiting actions are moved to it, and the
        /// old worker is stopped.
        /// </summary>
        private static bool recoverStuck(object owner) {
            lock (queuesLock) {
                object key = scopeKey(owner);
                PollQueue queue;
                if (!queues.TryGetValue(key, out queue) || Volatile.Read(ref queue.busy) == 0) {
                    return false;
                }

                // A queue counts as stuck when busy is nonzero and startTick lies at least
                // stuckSeconds in the past. In unchecked int arithmetic the TickCount difference stays correct
                // across wraparound.
                if ((Environment.TickCount - Volatile.Read(ref queue.startTick)) / 1000 < stuckSeconds) {
                    return false;
                }

                // For example, with stuckSeconds at 300 a tick difference of 301000 gives 301,
                // which is not below 300, so the queue is replaced here.
                queues.Remove(key);
                PollQueue scopePoller = queueFor(owner);
                while (queue.worker.TryTake(out Action action)) {
                    scopePoller.worker.TryEnqueue(action);
                }

                queue.worker.Stop(false);
                return true;
            }
        }

        /// <summary>
        /// Capping at 16 bounds the number of doubling steps backoff takes. reschedule applies the
        /// new delay at once.
        /// </summary>
        public void Failed() {
            onConsole?.Invoke(ae.lb(101847240));
            lock (this.sync) {
                if (failures < 16) {
                    failures++;
                }

                this.reschedule();
            }
        }

        public void Succeeded() {
            onConsole?.Invoke(ae.lb(101847250));
            lock (this.sync) {
                failures = 0;
                this.reschedule();
            }
        }

        /// <summary>
        /// An armed timer is left alone when the delay is unchanged, so repeated successes do not
        /// keep restarting the countdown.
        /// </summary>
        private void reschedule() {
            onConsole?.Invoke(string.Format(ae.lb(101847223), failures));
            if (!active) {
                return;
            }

            int currentBackoff = backoff();
            if (currentBackoff == currentInterval) {
                return;
            }

            onConsole?.Invoke(string.Format(ae.lb(101847914), currentBackoff));
            this.arm(currentBackoff);
        }

        /// <summary>
        /// Starts from interval, or from minimum when polling is manual, and doubles once per
        /// failure after the first. The result never goes beyond the larger of that start and
        /// backoffMaximum. With interval 60, three failures give 60, 120, 240, and four give 300
        /// because 480 is capped. A manual poller with no failures gets 0, which means no timer.
        /// </summary>
        private int backoff() {
            onConsole?.Invoke(ae.lb(101847879));
            bool manual = interval <= 0;
            if (manual && failures == 0) {
                return 0;
            }

            int start = manual ? minimum : interval;
            int cap = Math.Max(start, backoffMaximum);
            int seconds = start;
            for (int i = 1; i < failures && seconds < cap; seconds = Math.Min(cap, seconds * 2), i++) {
            }

            return seconds;
        }

        /// <summary>
        /// Every arm first disarms, so the previous timer is disposed. The new timer's callback
        /// carries the generation current when it was created and acts only while that generation
        /// stays current.
        /// </summary>
        private int arm(int seconds) {
            onConsole?.Invoke(string.Format(ae.lb(101847847), seconds));
            disarm();
            currentInterval = seconds;
            if (seconds <= 0) {
                return generation;
            }

            int armed = generation;
            timer = new SOLNOTECTimer(delegate { this.timerElapsed(armed); }, seconds, true, false);
            return armed;
        }

        private void disarm() {
            generation++;
            timer?.Dispose();
            timer = null;
        }

        /// <summary>
        /// A callback from a timer since replaced by arm or disarm carries an older generation and
        /// is dropped.
        /// </summary>
        private void timerElapsed(int armedGeneration) {
            if (armedGeneration != Volatile.Read(ref generation)) {
                return;
            }

            this.trigger(false);
        }

        /// <summary>
        /// immediate is true for PollNow and follow-up polls, and false for timer ticks.
        /// </summary>
        private void trigger(bool immediate) {
            if (!active) {
                return;
            }

            if (lowPriority && recoverStuck(scope) && this.onException != null) {
                this.onException(ae.lb(101847293), new TimeoutException(string.Format(ae.lb(101847809), stuckSeconds)));
            }

            // Claims the single run slot. If a run holds it, a timer tick is dropped, while an
            // immediate request sets pending so the run repeats once it ends. The recheck covers a
            // run that freed the slot just before pending was set; in that case this call takes
            // pending back and retries the claim.
            while (Interlocked.Exchange(ref running, 1) == 1) {
                if (immediate) {
                    Volatile.Write(ref pending, 1);
                    if (Volatile.Read(ref running) == 0 && Interlocked.Exchange(ref pending, 0) == 1) {
                        continue;
                    }
                }

                onConsole?.Invoke(string.Format(ae.lb(101847968), immediate));
                return;
            }

            // Normal-priority polls run on the calling thread. Low-priority polls go to the
            // scope's queue and keep the slot until run frees it. If the queue refuses the action,
            // an immediate or pending poll runs here anyway, and a timer tick is skipped after
            // freeing the slot and serving any pending request.
            if (!lowPriority) {
                run();
            } else if (enqueue(scope, run)) {
                return;
            } else if (immediate || Volatile.Read(ref pending) == 1) {
                onConsole?.Invoke(ae.lb(101847630));
                run();
            } else {
                onConsole?.Invoke(ae.lb(101847565));
                Volatile.Write(ref running, 0);
                if (Interlocked.Exchange(ref pending, 0) == 1) {
                    this.trigger(true);
                }
            }
        }

        /// <summary>
        /// Publishes the poller's scope in ambient while the callback runs, so pollers created
        /// inside onTimedout join the same queue. The slot is freed in finally before a pending
        /// request is served, which lets that trigger call claim it.
        /// </summary>
        private void run() {
            object previous = SOLNOTECPolling.ambient;
            SOLNOTECPolling.ambient = scope;
            try {
                if (!active) {
                    return;
                }

                onConsole?.Invoke(ae.lb(101847802));
                if (onTimedout != null) {
                    onTimedout();
                }
            } catch (Exception ex) {
                onException?.Invoke(ae.lb(101847773), ex);
            } finally {
                SOLNOTECPolling.ambient = previous;
                Volatile.Write(ref running, 0);
            }

            if (Interlocked.Exchange(ref pending, 0) == 1) {
                this.trigger(true);
            }
        }

        private void pollNowCallback(object state) {
            trigger(true);
        }

        private sealed class PollQueue {
            public PCQueue<Action> worker;
            public int busy;
            public int startTick;
        }

        private sealed partial class QueueRunner {
            public PollQueue pollQueue;
        }
    }
}
