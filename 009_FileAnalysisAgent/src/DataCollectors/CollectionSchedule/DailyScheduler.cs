/*
 * Schedules a run once a day at the configured hour and minute, in local time.
 */
using System;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    class DailyScheduler : ReportsScheduler
	{
        public DailyScheduler(Hashtable _scheduleInfo) : base(_scheduleInfo)
		{
            // Example: at 14:00 with Hour 9 and Minutes 30, today's 09:30 has passed, so the first
            // run is tomorrow at 09:30.
            NextRunTime = DateTime.Now.Date.AddHours(Hour);
            NextRunTime = NextRunTime.AddMinutes(Minutes);
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddDays(1);
            }
        }

        public override DateTime SetNextRunTime()
        {
            
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddDays(1);
            }
            return NextRunTime;
        }
    }
}
