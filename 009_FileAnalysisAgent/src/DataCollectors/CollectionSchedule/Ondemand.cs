using System;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    class Ondemand : ReportsScheduler
    {        
        public Ondemand(Hashtable _scheduleInfo) : base(_scheduleInfo)
		{
            // The FILETIME epoch is always in the past, so an enabled on-demand schedule is due on
            // every check.
            NextRunTime = DateTime.FromFileTime(0);
        }

        public override DateTime SetNextRunTime()
        {
            return NextRunTime;
        }
    }
}
