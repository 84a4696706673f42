/*
 * Fires named events at wall-clock times and notices when the system clock jumps. All events sit
 * in one list sorted by UTC time, and scheduleStart copies the future ones into a pending list
 * that a one-shot timer drains. The timer is re-armed after each pass and never waits more than 30
 * seconds, so clock changes are noticed soon. A stopwatch paired with the last wall reading tells
 * a clock jump apart from elapsed time, and events skipped by a jump are reported as missed
 * instead of fired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SOLNOTEC.Support {
    /// <summary>
    /// datetime may be of any Kind; the scheduler compares it in UTC.
    /// </summary>
    public class SOLNOTECScheduleEvent {
        public string name;
        public DateTime datetime;
        public SOLNOTECScheduleEvent() {
        }
    }
    public class SOLNOTECScheduler : IDisposable {
        private readonly object sync = new object();
        /// <summary>
        /// events holds every entry until it fires, and pending holds the entries still waiting
        /// since the last scheduleStart. Both stay sorted by UTC time, earliest first.
        /// </summary>
        private readonly List<SOLNOTECScheduleEvent> events = new List<SOLNOTECScheduleEvent>();
        private readonly List<SOLNOTECScheduleEvent> pending = new List<SOLNOTECScheduleEvent>();
        /// <summary>
        /// Runs from construction. lastNow and lastElapsed record a wall time and the stopwatch
        /// reading taken together, from which onTimer predicts the current wall time.
        /// </summary>
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<DateTime> onEventTriggered;
        public Action<SOLNOTECScheduleEvent> onEventFired;
        public Action<SOLNOTECScheduleEvent> onEventMissed;
        public Action<TimeSpan> onClockChanged;
        private Timer timer;
        private bool started;
        private bool disposed;
        /// <summary>
        /// Bumped by clear, reset, start and dispose, so a timer pass already running stops raising
        /// callbacks and does not re-arm.
        /// </summary>
        private int version;
        private DateTime lastNow;
        private TimeSpan lastElapsed;
        /// <summary>
        /// maximumWait bounds each timer wait. tolerance is how far the wall clock may differ from
        /// the prediction, or an event may be overdue, before the difference counts.
        /// </summary>
        private static readonly TimeSpan maximumWait = TimeSpan.FromSeconds(30.0);
        private static readonly TimeSpan tolerance = TimeSpan.FromMinutes(2.0);
        public SOLNOTECScheduler() {
        }

        /// <summary>
        /// Unlike scheduleReset, this also drops the started state, so later events only collect in
        /// events until scheduleStart runs again. The timer is stopped but kept for reuse.
        /// </summary>
        public void scheduleClear() {
            onConsole?.Invoke(ae.lb(101847715));
            lock (this.sync) {
                events.Clear();
                pending.Clear();
                started = false;
                version++;
                timer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Empties both lists but stays started, so events added afterwards go straight into
        /// pending. With pending empty, arm stops the timer.
        /// </summary>
        public void scheduleReset() {
            onConsole?.Invoke(ae.lb(101847689));
            try {
                lock (this.sync) {
                    if (disposed) {
                        return;
                    }

                    events.Clear();
                    pending.Clear();
                    version++;
                    arm();
                }
            } catch (Exception ex) {
                onException?.Invoke(ae.lb(101847703), ex);
            }
        }

        /// <summary>
        /// The event always joins events. Before scheduleStart it only waits there. After it, a
        /// time already past stays in events without being queued, and a future time is queued and
        /// the timer re-armed in case it is now the earliest.
        /// </summary>
        public void scheduleEvent(string name, DateTime datetime) {
            onConsole?.Invoke(string.Format(ae.lb(101848437), name, datetime));
            try {
                lock (this.sync) {
                    if (disposed) {
                        return;
                    }

                    SOLNOTECScheduleEvent scheduled = new SOLNOTECScheduleEvent {
                        name = name,
                        datetime = datetime
                    };
                    insertSorted(events, scheduled);
                    if (!started) {
                        return;
                    }

                    if (utc(datetime) <= DateTime.UtcNow) {
                        onConsole?.Invoke(ae.lb(101848403) + name + ae.lb(101848370));
                        return;
                    }

                    insertSorted(pending, scheduled);
                    arm();
                }
            } catch (Exception ex) {
                onException?.Invoke(ae.lb(101848339), ex);
            }
        }
        /// <summary>
        /// Rebuilds pending from events, keeping only entries later than now, so past entries are
        /// counted but not fired by this start. The timer is created on the first start with no due
        /// time and then armed for the earliest pending entry.
        /// </summary>
        public void scheduleStart() {
            try {
                lock (this.sync) {
                    if (disposed) {
                        return;
                    }

                    version++;
                    pending.Clear();
                    int past = 0;
                    DateTime now = DateTime.UtcNow;
                    using (List<SOLNOTECScheduleEvent>.Enumerator enumerator = events.GetEnumerator()) {
                        while (enumerator.MoveNext()) {
                            SOLNOTECScheduleEvent item = enumerator.Current;
                            if (utc(item.datetime) > now) {
                                pending.Add(item);
                            } else {
                                past++;
                            }
                        }
                    }

                    // Resets the clock baseline so the time before start is not read as a clock
                    // jump.
                    mark(now);
                    onConsole?.Invoke(string.Format(ae.lb(101848561), pending.Count, past));
                    started = true;
                    if (timer == null) {
                        timer = new Timer(this.onTimer, null, Timeout.Infinite, Timeout.Infinite);
                    }

                    arm();
                }
            } catch (Exception ex) {
                onException?.Invoke(ae.lb(101848507), ex);
            }
        }

        /// <summary>
        /// Runs once, and later calls return early. Exceptions are swallowed, so disposal does not
        /// throw.
        /// </summary>
        public void Dispose() {
            try {
                onConsole?.Invoke(ae.lb(101848473));
                lock (this.sync) {
                    if (disposed) {
                        return;
                    }

                    disposed = true;
                    started = false;
                    version++;
                    timer?.Dispose();
                    timer = null;
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Does nothing before the first scheduleStart or after Dispose, when there is no timer.
        /// The wait is clamped between zero and maximumWait. With the next event ten minutes away,
        /// the timer fires after 30 seconds, onTimer finds nothing due, and the timer is armed
        /// again.
        /// </summary>
        private void arm() {
            if (timer == null) {
                return;
            }

            if (pending.Count == 0) {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                onConsole?.Invoke(ae.lb(101848161));
                return;
            }

            TimeSpan dueTime = utc(pending[0].datetime) - DateTime.UtcNow;
            if (dueTime < TimeSpan.Zero) {
                dueTime = TimeSpan.Zero;
            }

            if (dueTime > maximumWait) {
                dueTime = maximumWait;
            }

            timer.Change(dueTime, Timeout.InfiniteTimeSpan);
        }

        private void onTimer(object state) {
            try {
                List<SOLNOTECScheduleEvent> fired = null;
                List<SOLNOTECScheduleEvent> missed = null;
                TimeSpan timeSpan = TimeSpan.Zero;
                int generation;
                lock (this.sync) {
                    if (disposed || !started) {
                        return;
                    }

                    generation = version;
                    DateTime now = DateTime.UtcNow;
                    // previous is the wall time predicted from the stopwatch: if the last mark was
                    // at 12:00:00 and 30 seconds have elapsed since, previous is 12:00:30. A
                    // reading of 12:10:30 differs from it by more than tolerance, so a clock
                    // change of plus ten minutes is reported.
                    DateTime previous = lastNow + (stopwatch.Elapsed - lastElapsed);
                    mark(now);
                    if (now - previous > tolerance || previous - now > tolerance) {
                        timeSpan = now - previous;
                    }

                    // Due events leave pending in time order. An event whose time is after the
                    // predicted time and more than tolerance before now was jumped over by the
                    // clock, so it counts as missed and stays in events. After the jump above, an
                    // event at 12:05 is five and a half minutes overdue and is missed, while one
                    // at 12:00:20 fires and leaves events.
                    while (pending.Count > 0 && utc(pending[0].datetime) <= now) {
                        SOLNOTECScheduleEvent scheduled = pending[0];
                        DateTime dateTime = utc(scheduled.datetime);
                        pending.RemoveAt(0);
                        if (dateTime > previous && now - dateTime > tolerance) {
                            onConsole?.Invoke(string.Format(ae.lb(101848128), scheduled.name, scheduled.datetime));
                            (missed ?? (missed = new List<SOLNOTECScheduleEvent>())).Add(scheduled);
                        } else {
                            events.Remove(scheduled);
                            (fired ?? (fired = new List<SOLNOTECScheduleEvent>())).Add(scheduled);
                        }
                    }
                }

                // Callbacks run outside the lock so they may call back into the scheduler. A
                // version change, such as a scheduleReset inside a callback, stops the remaining
                // callbacks of this pass.
                if (fired != null) {
                    foreach (SOLNOTECScheduleEvent scheduled in fired) {
                        if (generation != Volatile.Read(ref version)) {
                            break;
                        }

                        fire(scheduled);
                    }
                }

                if (missed != null) {
                    foreach (SOLNOTECScheduleEvent scheduled in missed) {
                        if (generation != Volatile.Read(ref version)) {
                            break;
                        }

                        try {
                            Action<SOLNOTECScheduleEvent> action = this.onEventMissed;
                            if (action != null) {
                                action(scheduled);
                            }
                        } catch (Exception ex) {
                            onException?.Invoke(ae.lb(101848066) + scheduled.name, ex);
                        }
                    }
                }

                if (timeSpan != TimeSpan.Zero) {
                    onConsole?.Invoke(string.Format(ae.lb(101848289), timeSpan));
                    try {
                        Action<TimeSpan> action2 = this.onClockChanged;
                        if (action2 != null) {
                            action2(timeSpan);
                        }
                    } catch (Exception ex2) {
                        onException?.Invoke(ae.lb(101848286), ex2);
                    }
                }

                // Re-arms only if no clear, reset, start or dispose happened in the meantime;
                // those paths have already set or stopped the timer themselves.
                lock (this.sync) {
                    if (!disposed && started && generation == version) {
                        arm();
                    }
                }
            } catch (Exception ex3) {
                onException?.Invoke(ae.lb(101848253), ex3);
            }
        }

        /// <summary>
        /// onEventTriggered receives the event time cut to the whole minute with its Kind kept, so
        /// 08:15:42.5 becomes 08:15:00. Each callback has its own try, so an exception in the first
        /// still lets onEventFired run.
        /// </summary>
        private void fire(SOLNOTECScheduleEvent scheduled) {
            onConsole?.Invoke(string.Format(ae.lb(101848193), scheduled.name, scheduled.datetime));
            DateTime dateTime = scheduled.datetime;

            try {
                Action<DateTime> action = this.onEventTriggered;
                if (action != null) {
                    action(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0, dateTime.Kind));
                }
            } catch (Exception ex) {
                onException?.Invoke(ae.lb(101848931) + scheduled.name, ex);
            }

            try {
                Action<SOLNOTECScheduleEvent> action2 = this.onEventFired;
                if (action2 != null) {
                    action2(scheduled);
                }
            } catch (Exception ex2) {
                onException?.Invoke(ae.lb(101848925) + scheduled.name, ex2);
            }
        }

        /// <summary>
        /// Walks back from the end past entries with a later UTC time, so equal times keep
        /// insertion order. Inserting 09:00 into 08:00, 09:00, 10:00 places it after the existing
        /// 09:00 and before 10:00.
        /// </summary>
        private static void insertSorted(List<SOLNOTECScheduleEvent> list, SOLNOTECScheduleEvent scheduled) {
            DateTime item = utc(scheduled.datetime);
            int i = list.Count;
            while (i > 0 && utc(list[i - 1].datetime) > item) {
                i--;
            }

            list.Insert(i, scheduled);
        }

        private void mark(DateTime now) {
            lastNow = now;
            lastElapsed = stopwatch.Elapsed;
        }

        /// <summary>
        /// ToUniversalTime treats Unspecified times as local time.
        /// </summary>
        private static DateTime utc(DateTime value) {
            return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        }
    }
}
