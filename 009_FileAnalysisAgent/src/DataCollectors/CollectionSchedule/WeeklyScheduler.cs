/*
 * Schedules a run once a week on the configured day, hour and minute.
 */
using System;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    class WeeklyScheduler : ReportsScheduler
    {
        public WeeklyScheduler(Hashtable _scheduleInfo) : base(_scheduleInfo)
        {
            // Goes back to this week's Sunday, then forward DayOfTheWeek days. On a Thursday with
            // Tuesday 08:00, that gives this Tuesday, already past, so the run moves to next
            // Tuesday.
            NextRunTime = DateTime.Now.Date.Subtract(new TimeSpan((int)DateTime.Now.DayOfWeek, 0, 0, 0));
            NextRunTime = NextRunTime.AddDays((int)DayOfTheWeek);
            NextRunTime = NextRunTime.AddHours(Hour);
            NextRunTime = NextRunTime.AddMinutes(Minutes);
            
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddDays(7);
            }
        }

        public override DateTime SetNextRunTime()
        {
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddDays(7);
            }
            return NextRunTime;
        }
    }
}
