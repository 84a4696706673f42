/*
 * Tests the support classes: SOLNOTECPolling with its interval, failure backoff, PollNow and
 * stuck-queue recovery, SOLNOTECScheduler, SOLNOTECAesGcm checked against .NET's AesGcm, and
 * SOLNOTECAnalog raising, lowering and ramping. Most checks are timing-based with wide margins.
 * The local waitFor returns false on timeout instead of failing, so each caller asserts on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace Dreame.Tests {

    public class SupportTests {

        /// <summary>
        /// Polls every 20 ms and gives up once the elapsed time passes the limit.
        /// </summary>
        private static bool waitFor(Func<bool> done, int milliseconds) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done()) {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        // SOLNOTECTimer repeating, PCQueue running the polls, backoff re-arming, PollNow
        [Fact]
        public void PollingRunsOnItsIntervalBacksOffAndPollsAtOnceOnPollNow() {
            int polls = 0;
            using (SOLNOTECPolling polling = new SOLNOTECPolling { minimum = 1, backoffMaximum = 2 }) {
                polling.onTimedout = () => Interlocked.Increment(ref polls);
                polling.Start(1);
                // With a one-second interval, two polls should come within 3.5 seconds.
                Assert.True(waitFor(() => Volatile.Read(ref polls) >= 2, 3500));

                // two failures double the 1 s interval to 2 s, counted from now
                polling.Failed();
                polling.Failed();
                // The 200 ms pause lets any poll already under way finish before counting.
                Thread.Sleep(200);
                int before = Volatile.Read(ref polls);
                Thread.Sleep(1200);
                // 1.2 seconds passes the old one-second interval but not the doubled two seconds,
                // so no poll may come.
                Assert.Equal(before, Volatile.Read(ref polls));
                Assert.True(waitFor(() => Volatile.Read(ref polls) > before, 1500));

                before = Volatile.Read(ref polls);
                // PollNow must poll within half a second without waiting for the interval.
                polling.PollNow();
                Assert.True(waitFor(() => Volatile.Read(ref polls) > before, 500));
            }
        }

        // ecx keeps ecu/ecv so recoverStuck finds the queue stuck only after stuckSeconds
        [Fact]
        public void StuckQueueIsRecoveredOnTheNextTriggerAndReported() {
            // stuckSeconds is static and shared, so it is restored in finally whatever happens.
            int saved = SOLNOTECPolling.stuckSeconds;
            SOLNOTECPolling.stuckSeconds = 1;
            ManualResetEventSlim entered = new ManualResetEventSlim(), gate = new ManualResetEventSlim();
            List<Exception> errors = new List<Exception>();
            int polls = 0;
            try {
                using (SOLNOTECPolling polling = new SOLNOTECPolling()) {
                    polling.onException = (message, error) => { lock (errors) errors.Add(error); };
                    // Only the first poll blocks on the gate, for up to 5 seconds, holding the
                    // queue busy; later polls return at once.
                    polling.onTimedout = () => {
                        if (Interlocked.Increment(ref polls) == 1) {
                            entered.Set();
                            gate.Wait(5000);
                        }
                    };
                    polling.Start(0);
                    polling.PollNow();
                    Assert.True(entered.Wait(2000));

                    // busy for less than stuckSeconds: not stuck yet
                    polling.PollNow();
                    Thread.Sleep(300);
                    lock (errors) Assert.Empty(errors);

                    // About 1.2 seconds have now passed since the first poll started, over
                    // stuckSeconds, so this trigger finds the queue stuck.
                    Thread.Sleep(900);
                    polling.PollNow();
                    Assert.True(waitFor(() => { lock (errors) return errors.Count > 0; }, 2000));
                    // The stuck queue is reported once, as a TimeoutException through onException.
                    lock (errors) Assert.IsType<TimeoutException>(Assert.Single(errors));

                    // the poll asked for meanwhile runs on the fresh queue once the stuck one ends
                    gate.Set();
                    Assert.True(waitFor(() => Volatile.Read(ref polls) >= 2, 2000));
                }
            } finally {
                // Opens the gate even if an assert failed, so the blocked poll does not hold its
                // thread for the full 5 seconds.
                gate.Set();
                SOLNOTECPolling.stuckSeconds = saved;
            }
        }

        [Fact]
        public void SchedulerFiresADueEventAndLeavesAnAlreadyPastOneUnfired() {
            List<string> fired = new List<string>();
            using (SOLNOTECScheduler scheduler = new SOLNOTECScheduler()) {
                scheduler.onEventFired = scheduled => { lock (fired) fired.Add(scheduled.name); };
                // The event one minute in the past must never fire, while the one due in 300 ms
                // must fire.
                scheduler.scheduleEvent("past", DateTime.UtcNow.AddMinutes(-1));
                scheduler.scheduleEvent("due", DateTime.UtcNow.AddMilliseconds(300));
                scheduler.scheduleStart();
                Assert.True(waitFor(() => { lock (fired) return fired.Count > 0; }, 2000));
                // The extra 200 ms gives a wrongly fired past event time to appear before the
                // check.
                Thread.Sleep(200);
                lock (fired) Assert.Equal(new[] { "due" }, fired);
            }
        }

        [Fact]
        public void AesGcmIsOpenedByDotNetAndATamperedTagIsRefused() {
            // A fixed 32-byte key and 12-byte IV, with text longer than one 16-byte block.
            byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            byte[] iv = Enumerable.Range(40, 12).Select(i => (byte)i).ToArray();
            byte[] aad = Encoding.UTF8.GetBytes("header!");
            byte[] plain = Encoding.UTF8.GetBytes("more than one sixteen byte block of text");
            // The result is the ciphertext followed by the tag, as the split below shows:
            // plain.Length bytes, then the rest.
            byte[] box = SOLNOTECAesGcm.encrypt(key, iv, plain, aad);

            byte[] opened = new byte[plain.Length];
            using (AesGcm gcm = new AesGcm(key, SOLNOTECAesGcm.tagLength)) {
                // .NET's Decrypt throws when the tag does not match, so reaching the next line
                // shows the output is standard GCM.
                gcm.Decrypt(iv, box.AsSpan(0, plain.Length), box.AsSpan(plain.Length), opened, aad);
            }
            Assert.Equal(plain, opened);
            Assert.Equal(plain, SOLNOTECAesGcm.decrypt(key, iv, box, aad));

            // Flipping one bit of the tag must make decrypt return null rather than throw.
            box[box.Length - 1] ^= 1;
            Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, box, aad));
        }

        [Fact]
        public void AnalogRaiseLowerStopAtTheLimitsAndRampReachesItsTarget() {
            // Short timers and a Max of 3 let Raise reach the top within a fraction of a second.
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog { Max = 3, startTimer = 10, incrementTimer = 10 }) {
                int told = -1;
                analog.onAnalog += value => told = value;
                analog.Raise(true);
                Assert.True(waitFor(() => told == 3, 2000));
                Thread.Sleep(150);
                // After 150 more ms the value is still 3, so raising stops at Max.
                Assert.Equal(3, analog.uShortValue);
                // Raise(false) and Lower(false) release the held direction before the next step.
                analog.Raise(false);

                analog.Lower(true);
                Assert.True(waitFor(() => analog.uShortValue == 0, 2000));
                Thread.Sleep(150);
                Assert.Equal(0, analog.uShortValue);
                analog.Lower(false);

                // about 2 s whatever the distance
                analog.Ramp(60);
                Assert.True(waitFor(() => told == 60, 3500));
                // 65535 is the largest ushort, the top of the value's range.
                analog.Ramp(65535);
                Assert.True(waitFor(() => told == 65535, 3500));
            }
        }
    }
}
