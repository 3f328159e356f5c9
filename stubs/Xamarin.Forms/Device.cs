// Stand-in for Xamarin.Forms' Device and the platform's main loop: timers run on a clock that
// the host advances, and the loop is the SynchronizationContext on which the app's awaits resume.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Xamarin.Forms
{
    public static class Device
    {
        static MainLoop Loop => (MainLoop)SynchronizationContext.Current;

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Loop.Timers.Add(new MainLoop.Timer { Due = Loop.Now + interval, Interval = interval, Callback = callback });
        }

        public static void BeginInvokeOnMainThread(Action action)
        {
            Loop.Post(_ => action(), null);
        }
    }

    // Host side: the main loop. The host installs it on its thread before it creates the app.
    public class MainLoop : SynchronizationContext
    {
        internal class Timer
        {
            public TimeSpan Due, Interval;
            public Func<bool> Callback;
        }

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        internal readonly List<Timer> Timers = new List<Timer>();

        public TimeSpan Now { get; private set; }

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        // Runs the posted work. With an idle time, it also waits for work that other threads will
        // post (such as the end of a file read): until none comes for that long and none is queued.
        public void RunPending(TimeSpan idle = default(TimeSpan))
        {
            while (true)
            {
                if (queue.TryTake(out var action, idle))
                    action();
                else if (idle == TimeSpan.Zero || ThreadPool.PendingWorkItemCount == 0)
                    return;
            }
        }

        // Moves the clock on, running each timer as it falls due; a timer stops when it returns false.
        public void Advance(TimeSpan by)
        {
            var end = Now + by;
            RunPending();
            Timer timer;
            while ((timer = Timers.Where(t => t.Due <= end).OrderBy(t => t.Due).FirstOrDefault()) != null)
            {
                Now = timer.Due;
                if (timer.Callback())
                {
                    timer.Due += timer.Interval;
                }
                else
                {
                    Timers.Remove(timer);
                }
                RunPending();
            }
            Now = end;
        }
    }
}
