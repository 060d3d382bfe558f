/*
 * Checks ThreadManager's bookkeeping. Threads launched through either LaunchThread overload appear
 * in GetThreadList as "ID: description", and each termination call sets only its target's trigger
 * wrapper. After Initialize, a thread that has returned is dropped from the list. The helpers poll
 * with time limits, so a missed signal fails a test instead of hanging it.
 */
using System;
using System.Linq;
using System.Threading;
using GURU.Core.Threading;
using Xunit;

namespace GURU.Core.Tests
{
    public class ThreadManagerTests
    {
        // Runs until the manager reports a termination request for it.
        static void RunUntilTerminated()
        {
            // The ten-second cap lets a thread whose request never arrives still exit, so the
            // final Join calls can return.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!ThreadManager.TerminationRequested(Thread.CurrentThread) && DateTime.UtcNow < until) Thread.Sleep(5);
        }

        static int IdOf(string description)
        {
            // Single throws unless exactly one entry matches, so descriptions must be unique among
            // listed threads. For an entry "7: tm plain", the parsed ID is 7.
            string entry = ThreadManager.GetThreadList().Single(x => x.EndsWith(": " + description));
            return int.Parse(entry.Substring(0, entry.IndexOf(':')));
        }

        static bool Wait(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(5);
            // The condition is checked once more after the loop, so the result reports the
            // condition itself rather than just the timeout.
            return condition();
        }

        [Fact]
        public void BothLaunchOverloadsListTheThreadAndEachTerminationIsSeen()
        {
            var plainTrigger = new Wrapper<bool>();
            var paramTrigger = new Wrapper<bool>();
            var allTrigger = new Wrapper<bool>();
            object received = null;
            Thread plain = ThreadManager.LaunchThread(RunUntilTerminated, ref plainTrigger, "tm plain");
            Thread param = ThreadManager.LaunchThread(p => { received = p; RunUntilTerminated(); }, "param", ref paramTrigger, "tm param", ThreadPriority.Normal);
            Thread all = ThreadManager.LaunchThread(RunUntilTerminated, ref allTrigger, "tm all");

            Assert.Contains(ThreadManager.GetThreadList(), x => x.EndsWith(": tm plain"));
            Assert.Contains(ThreadManager.GetThreadList(), x => x.EndsWith(": tm param"));
            Assert.True(Wait(() => received != null));
            Assert.Equal("param", received);
            Assert.False(ThreadManager.TerminationRequested(plain));

            ThreadManager.RequestTerminateThread(IdOf("tm plain"));
            // The thread may already have seen the request and exited, so either outcome passes.
            Assert.True(ThreadManager.TerminationRequested(plain) || !plain.IsAlive);
            Assert.True(plainTrigger.Value);
            // A request affects only its target; the other triggers stay false until their own
            // call.
            Assert.False(paramTrigger.Value);

            ThreadManager.TerminateThread(IdOf("tm param"));
            Assert.True(paramTrigger.Value);
            Assert.False(allTrigger.Value);

            ThreadManager.TerminateAll();
            Assert.True(allTrigger.Value);
            Assert.True(plain.Join(5000) && param.Join(5000) && all.Join(5000));
        }

        [Fact]
        public void AfterInitializeAFinishedThreadIsSwept()
        {
            ThreadManager.Initialize();
            var trigger = new Wrapper<bool>();
            Thread t = ThreadManager.LaunchThread(() => { }, ref trigger, "tm finished");
            Assert.True(t.Join(5000));
            Assert.True(Wait(() => !ThreadManager.GetThreadList().Any(x => x.EndsWith(": tm finished"))));
            Assert.False(ThreadManager.TerminationRequested(t));
        }
    }
}
