using System;
using System.Diagnostics;
using System.Threading;

namespace SOLNOTEC.Support {
    /// <summary>
    /// Calls back after the given seconds and, when repeating, again every that many seconds,
    /// counted from the end of the previous callback so callbacks never overlap. With immediate
    /// the first callback comes at once. Dispose stops it, also from inside its own callback.
    /// </summary>
    public class SOLNOTECTimer : IDisposable {
        private readonly object sync = new object();
        private readonly Action callback;
        private readonly long period;
        private readonly bool repeat;
        private readonly Timer timer;
        private bool disposed;

        public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool immediate) {
            this.callback = callback;
            this.repeat = repeat;
            period = seconds * 1000L;
            // The timer's callback is bound to this object, so the running timer keeps it alive.
            timer = new Timer(this.tick, null, immediate ? 0 : period, Timeout.Infinite);
        }

        private void tick(object state) {
            if (Volatile.Read(ref disposed)) {
                return;
            }

            try {
                callback();
            } catch (Exception ex) {
                Trace.TraceError("Timer callback failed: " + ex);
            }

            if (!repeat) {
                return;
            }

            lock (this.sync) {
                if (!disposed) {
                    timer.Change(period, Timeout.Infinite);
                }
            }
        }

        public void Dispose() {
            lock (this.sync) {
                if (disposed) {
                    return;
                }

                Volatile.Write(ref disposed, true);
                timer.Dispose();
            }
        }
    }
}
