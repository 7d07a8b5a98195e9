using System;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    class Ondemand : ReportsScheduler
    {        
        public Ondemand(Hashtable _scheduleInfo) : base(_scheduleInfo)
		{
            // DateTime.MinValue is always in the past, so an enabled on-demand schedule is due on
            // every check.
            NextRunTime = new DateTime();
        }

        public override DateTime SetNextRunTime()
        {
            return NextRunTime;
        }
    }
}
