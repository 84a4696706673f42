using System;
using System.Threading;

namespace SOLNOTEC.Support {
    public partial class SOLNOTECPolling {
        private sealed partial class hm {
            /// <summary>
            /// Runs one dequeued poll. ecv is written before ecu is raised, so recoverStuck never
            /// sees a running poll with a stale start time.
            /// </summary>
            public void ecx(Action action) {
                Volatile.Write(ref ecw.ecv, Environment.TickCount);
                Interlocked.Exchange(ref ecw.ecu, 1);
                try {
                    action();
                } finally {
                    Interlocked.Exchange(ref ecw.ecu, 0);
                }
            }
        }
    }
}
