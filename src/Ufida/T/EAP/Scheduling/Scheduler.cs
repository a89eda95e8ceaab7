/*
 * Keeps timed entries and runs the earliest due one on a single background thread, which the first
 * add starts. The entries list serves as both lock and monitor: add pulses it so that the worker
 * picks the earliest entry again, and the worker waits on it until that entry's time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ufida.T.EAP.Logging;

namespace Ufida.T.EAP.Scheduling
{
    /// <summary>
    /// Runs the units loaded into it at their times, one after the other on a thread of its own;
    /// a unit that throws is logged and the scheduler goes on.
    /// </summary>
    public class Scheduler
    {
        private static readonly ILog log = LogManager.GetLogger("调度器");

        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Null until the first add; the worker loop never exits.
        /// </summary>
        private Thread thread;

        private class Entry
        {
            public SchedulingUnit Unit;
            public DateTime Time;
            public TimeSpan Period;
        }

        /// <summary>
        /// Loads the unit to run at time, and then every period if period is more than zero.
        /// </summary>
        internal void add(SchedulingUnit unit, DateTime time, TimeSpan period)
        {
            lock (entries)
            {
                Entry entry = new Entry();
                entry.Unit = unit;
                entry.Time = time;
                entry.Period = period;
                entries.Add(entry);
                // Lets SchedulingUnit.Cancel find this scheduler later.
                unit.loadedInto = this;
                if (thread == null)
                {
                    thread = new Thread(work);
                    thread.IsBackground = true;
                    thread.Name = "Scheduler";
                    thread.Start();
                }
                Monitor.Pulse(entries);
            }
        }

        internal void remove(SchedulingUnit unit)
        {
            lock (entries)
            {
                entries.RemoveAll(e => e.Unit == unit);
            }
        }

        private void work()
        {
            while (true)
            {
                Entry due = null;
                lock (entries)
                {
                    foreach (Entry entry in entries)
                    {
                        // The strict less-than keeps the first added of entries with equal times.
                        if (due == null || entry.Time < due.Time)
                            due = entry;
                    }
                    if (due == null)
                    {
                        Monitor.Wait(entries);
                        continue;
                    }
                    TimeSpan wait = due.Time - DateTime.Now;
                    if (wait > TimeSpan.Zero)
                    {
                        // The extra millisecond keeps the wait from ending just short of the due
                        // time; for example, 2.4 ms left waits 3 ms. A wait longer than
                        // int.MaxValue ms is capped, and the time is checked again on the next
                        // pass.
                        Monitor.Wait(entries, (int)Math.Min(wait.TotalMilliseconds + 1, int.MaxValue));
                        continue;
                    }
                    // The next time counts from now, not from the old due time, so a late run
                    // moves all later runs of a periodic unit.
                    if (due.Period > TimeSpan.Zero)
                        due.Time = DateTime.Now + due.Period;
                    else
                        entries.Remove(due);
                }
                // The unit runs outside the lock, so add and remove are not blocked while it
                // works.
                try
                {
                    due.Unit.run();
                }
                catch (Exception e)
                {
                    log.Warn(due.Unit.GetType().Name + ".run: " + e);
                }
            }
        }
    }
}
