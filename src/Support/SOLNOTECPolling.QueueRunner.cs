using System;
using System.Threading;

namespace SOLNOTEC.Support {
    public partial class SOLNOTECPolling {
        private sealed partial class QueueRunner {
            /// <summary>
            /// Runs one dequeued poll. startTick is written before busy is raised, so recoverStuck
            /// never sees a running poll with a stale start time.
            /// </summary>
            public void run(Action action) {
                Volatile.Write(ref pollQueue.startTick, Environment.TickCount);
                Interlocked.Exchange(ref pollQueue.busy, 1);
                try {
                    action();
                } finally {
                    Interlocked.Exchange(ref pollQueue.busy, 0);
                }
            }
        }
    }
}
