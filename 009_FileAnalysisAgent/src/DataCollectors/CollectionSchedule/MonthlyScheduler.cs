/*
 * Schedules a run once a month on the configured day, hour and minute.
 */
using System;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    class MonthlyScheduler : ReportsScheduler
	{
        public MonthlyScheduler(Hashtable _scheduleInfo) : base(_scheduleInfo)
		{
            NextRunTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // Date counts from the 1st, so Date 31 in a 30-day month rolls over to the 1st of the
            // next month.
            NextRunTime = NextRunTime.AddDays(Date - 1);
            NextRunTime = NextRunTime.AddHours(Hour);
            NextRunTime = NextRunTime.AddMinutes(Minutes);
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddMonths(1);
            }
        }

        public override DateTime SetNextRunTime()
        {
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                // AddMonths clamps to the month's last day, so a run on 31 January moves to 28 or
                // 29 February.
                NextRunTime = NextRunTime.AddMonths(1);
            }
            return NextRunTime;
        }
    }
}
