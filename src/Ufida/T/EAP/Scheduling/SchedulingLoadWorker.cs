using System;
using System.Globalization;

namespace Ufida.T.EAP.Scheduling
{
    public static class SchedulingLoadWorker
    {
        /// <summary>
        /// Loads the unit into the scheduler at the time that timeString gives:
        /// "0|yyyy-MM-dd &lt;time&gt;||" runs it once at that time, the time in the current
        /// culture's form. An empty string loads nothing, and neither does a time already past:
        /// the unit has missed its one run.
        /// </summary>
        public static void loadTaskToScheduingPool(Scheduler scheduler, SchedulingUnit unit, string timeString)
        {
            if (string.IsNullOrWhiteSpace(timeString))
                return;
            string[] fields = timeString.Split('|');
            if (fields.Length < 2 || fields[0].Trim() != "0")
                throw new FormatException("不支持的调度时间: " + timeString);
            DateTime time = DateTime.Parse(fields[1].Trim(), CultureInfo.CurrentCulture);
            if (time > DateTime.Now)
                scheduler.add(unit, time, TimeSpan.Zero);
        }
    }
}
