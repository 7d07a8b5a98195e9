/*
 * Schedules a run once an hour at the configured minute, in local time.
 */
using System;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    class HourlyScheduler : ReportsScheduler
    {
        public HourlyScheduler(Hashtable _scheduleInfo) : base(_scheduleInfo)
        {
            // Drops the current minutes and seconds but keeps the milliseconds. At 10:47:12 with
            // Minutes 15, the start is 10:15, already past, so the first run is 11:15.
            TimeSpan shiftMinutes = new TimeSpan(0, DateTime.Now.Minute, DateTime.Now.Second);
            NextRunTime = DateTime.Now.Subtract(shiftMinutes);
            NextRunTime = NextRunTime.AddMinutes(Minutes);
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddHours(1);
            }
        }

        public override DateTime SetNextRunTime()
        {
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddHours(1);
            }
            return NextRunTime;
        }
    }
}
