/*
 * Tests two active objects: one runs queued delegates on its own worker thread, the other runs
 * them on the thread that created it. The tests check that delegates run in queue order, that
 * DoSync returns results, times out and passes exceptions back, and that Stop runs or drops queued
 * work. They also check that a stopped or disposed object refuses new work. Several tests use
 * gates and sleeps to hold the worker busy so that a second caller or a stopper can queue up
 * behind it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxteTo.ActiveObject;
using Xunit;

namespace Backend.Tests
{
    public class ActiveObjectTests
    {
        [Fact]
        public void OnThread_DoAsync_RunsQueuedDelegatesInOrderOnItsOwnThread()
        {
            var seen = new List<int>();
            var threads = new List<int>();
            using (var ao = new ActiveObjectOnThread())
            {
                for (int i = 0; i < 50; i++)
                {
                    // A for loop shares one variable across all its passes, so without this copy
                    // the closures would read whatever value i had when they ran, not 0 to 49.
                    int n = i;
                    // The list is written on the worker thread, so writes are locked; the test
                    // thread reads it only after the barrier below.
                    ao.DoAsync(() => { lock (seen) { seen.Add(n); threads.Add(Thread.CurrentThread.ManagedThreadId); } });
                }
                // An empty sync call works as a barrier: the queue runs in order, so once this
                // returns all 50 earlier delegates have finished before Dispose.
                ao.DoSync(() => { });
            }
            Assert.Equal(50, seen.Count);
            for (int i = 0; i < 50; i++)
                Assert.Equal(i, seen[i]);
            // None of the delegates ran on the test thread.
            Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, threads);
        }

        [Fact]
        public void OnThread_DoSync_ReturnsTheResultOrGivesUpAfterTheTimeout()
        {
            using (var ao = new ActiveObjectOnThread())
            {
                Assert.Equal(42, ao.DoSync(() => 6 * 7));
                var gate = new ManualResetEvent(false);
                // The delegate blocks on the gate, so a 100 ms DoSync must throw TimeoutException;
                // opening the gate afterwards frees the worker so Dispose can finish.
                Assert.Throws<TimeoutException>(() => ao.DoSync(() => { gate.WaitOne(); }, 100));
                gate.Set();
            }
        }

        [Fact]
        public void WindowMessages_RunsQueuedDelegatesOnTheCreatingThreadWhileItPumps()
        {
            var threads = new List<int>();
            var ao = new ActiveObjectOnWindowMessages(true);
            try
            {
                for (int i = 0; i < 3; i++)
                    ao.DoAsync(() => threads.Add(Thread.CurrentThread.ManagedThreadId));
                // Posting does not run anything inline, so the list is still empty right after the
                // three DoAsync calls.
                Assert.Empty(threads);
                Assert.True(TestVenue.WaitFor(() => threads.Count == 3));
                // All three delegates ran on the test thread, the one that created the object.
                Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.ManagedThreadId }, threads);
                // a sync call from the creating thread runs inline instead of waiting for the pump
                Assert.Equal("inline", ao.DoSync(() => "inline", 1000));
            }
            finally { ao.Dispose(); }
        }

        [Fact]
        public void Stop_RunsWhatIsQueuedWhenAskedAndDropsItOtherwise()
        {
            // The same scenario runs twice, first with execute true and then with false.
            foreach (bool execute in new[] { true, false })
            {
                int ran = 0;
                var ao = new ActiveObjectOnWindowMessages(true);
                ao.DoAsync(() => ran++);
                ao.DoAsync(() => ran++);
                // Two increments are queued; Stop(true) must run both before returning (ran is 2),
                // and Stop(false) must drop them (ran stays 0).
                ao.Stop(execute);
                Assert.Equal(execute ? 2 : 0, ran);
                ao.Dispose();
            }
        }

        [Fact]
        public void OnThread_StopWithoutRunningReleasesAWaitingSyncCallerWithTheDefault()
        {
            var ao = new ActiveObjectOnThread();
            var gate = new ManualResetEvent(false);
            var started = new ManualResetEvent(false);
            // The worker is held inside this delegate until the gate opens, so the caller's sync
            // call stays queued behind it.
            ao.DoAsync(() => { started.Set(); gate.WaitOne(); });
            started.WaitOne();
            // Starting at -1 tells a released caller that got the default 0 apart from one that
            // never finished.
            int result = -1;
            var caller = new Thread(() => result = ao.DoSync(() => 7));
            caller.Start();
            // The sleeps give the caller time to queue its call and the stopper time to begin Stop
            // before the gate opens.
            Thread.Sleep(100);
            var stopper = new Thread(() => ao.Stop(false));
            stopper.Start();
            Thread.Sleep(100);
            gate.Set();
            Assert.True(caller.Join(5000));
            Assert.True(stopper.Join(5000));
            // Stop(false) dropped the queued call, so the waiting caller got default(int) 0, not
            // 7, and did not hang.
            Assert.Equal(0, result);
            Assert.False(ao.IsActive);
        }

        [Fact]
        public void AThrowingDelegateDoesNotStopTheQueue()
        {
            // The Trace listeners are copied out and cleared for this test, then put back in
            // finally so later tests see the same Trace setup.
            var listeners = new System.Diagnostics.TraceListener[System.Diagnostics.Trace.Listeners.Count];
            System.Diagnostics.Trace.Listeners.CopyTo(listeners, 0);
            System.Diagnostics.Trace.Listeners.Clear();
            try
            {
                using (var ao = new ActiveObjectOnThread())
                {
                    ao.DoAsync(() => { throw new InvalidOperationException("boom"); });
                    // The sync call after the throwing async delegate still returns, so the worker
                    // survived the exception.
                    Assert.Equal(1, ao.DoSync(() => 1));
                    // the sync caller gets the delegate's exception back
                    Assert.Equal("boom", Assert.Throws<InvalidOperationException>(() => ao.DoSync(() => { throw new InvalidOperationException("boom"); })).Message);
                    Assert.Equal(2, ao.DoSync(() => 2));
                }
            }
            finally { System.Diagnostics.Trace.Listeners.AddRange(listeners); }
        }

        [Fact]
        public void AStoppedObjectRefusesNewWork()
        {
            // Built with false, the object never starts and is inactive from the first call.
            var ao = new ActiveObjectOnThread(false);
            Assert.False(ao.IsActive);
            Assert.Throws<InvalidOperationException>(() => ao.DoAsync(() => { }));
            var wm = new ActiveObjectOnWindowMessages(true);
            wm.Dispose();
            Assert.Throws<InvalidOperationException>(() => wm.DoSync(() => 1));
            // built without starting, or stopped: not active
            foreach (var idle in new[] { new ActiveObjectOnWindowMessages(), new ActiveObjectOnWindowMessages(true) })
            {
                idle.Stop();
                Assert.False(idle.IsActive);
                Assert.Throws<InvalidOperationException>(() => idle.DoAsync(() => { }));
            }
        }

        [Fact]
        public void OnThread_StopRunsWhatAQueuedTaskPostsWhileItStops()
        {
            var ao = new ActiveObjectOnThread();
            var started = new ManualResetEvent(false);
            bool active = false, posted = false;
            ao.DoAsync(() =>
            {
                started.Set();
                // The delay lets the stopper thread enter Stop(true) before this delegate reads
                // IsActive and posts more work.
                Thread.Sleep(200);
                active = ao.IsActive;
                ao.DoAsync(() => posted = true);
            });
            started.WaitOne();
            // The stopper is a background thread, so a Stop that hangs cannot keep the test
            // process alive; the Join below fails instead.
            var stopper = new Thread(() => ao.Stop(true)) { IsBackground = true };
            stopper.Start();
            Assert.True(stopper.Join(5000));
            Assert.True(active);
            // Work posted by a running task during Stop(true) is still accepted and run before
            // Stop returns, and the object reports active until then.
            Assert.True(posted);
            Assert.False(ao.IsActive);
        }
    }
}
