/*
 * Checks the single-instance handshake within one process: once a listener is started,
 * NotifyExistingInstance reports true and the activate callback runs. A notification that arrives
 * before any callback is set is kept and delivered once, to the first callback only.
 */
using System.Threading;
using Xunit;

namespace BellaRa.Tests
{
    public class SingleInstanceTests
    {
        [Fact]
        public void SecondLaunchActivatesTheRunningCopy()
        {
            using (var activated = new ManualResetEventSlim())
            using (var listener = new SingleInstance())
            {
                listener.Start();
                listener.SetActivate(activated.Set);
                Assert.True(SingleInstance.NotifyExistingInstance());
                Assert.True(activated.Wait(5000));
            }
        }

        [Fact]
        public void ActivationBeforeSetActivateIsReplayedOnce()
        {
            using (var listener = new SingleInstance())
            {
                listener.Start();
                Assert.True(SingleInstance.NotifyExistingInstance());
                // Gives the listener time to receive the notification before any callback exists.
                Thread.Sleep(500);
                int calls = 0;
                listener.SetActivate(() => Interlocked.Increment(ref calls));
                Assert.Equal(1, calls);
                listener.SetActivate(() => Interlocked.Increment(ref calls));
                Assert.Equal(1, calls);
            }
        }
    }
}
