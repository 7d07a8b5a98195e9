/*
 * Base class of the frequency schedulers. Each one holds a single local next run time and moves it
 * forward after a run.
 */
using System;
using System.Collections;
using FileAnalysisAgent.Common;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    public class ReportsScheduler
    {
        protected DateTime NextRunTime;
        protected DayOfWeek DayOfTheWeek;
        protected long Hour;
        protected long Date = 1;
        protected long Minutes;

        /// <summary>
        /// Reads hour, date, dayoftheweek and minute from the whole schedule conf; the numbers must
        /// unbox as long. Subclass constructors run after this one, so these values are already set
        /// when they compute NextRunTime. Missing keys leave midnight, Sunday and day 1.
        /// </summary>
        protected ReportsScheduler(Hashtable scheduleInfo)
        {
            foreach(DictionaryEntry entry in scheduleInfo)
            {
                var key = entry.Key.ToString();
                if (key.Equals("hour"))
                {
                    Hour = (long)entry.Value;
                }
                else if (key.Equals("date"))
                {
                    Date = (long)entry.Value;
                }
                else if (key.Equals("dayoftheweek"))
                {
                    DayOfTheWeek = (DayOfWeek)Enum.ToObject(typeof(DayOfWeek), entry.Value);
                }
                else if (key.Equals("minute"))
                {
                    Minutes = (long)entry.Value;
                }
            }

        }

        public DateTime GetNextRunTime()
        {
            return NextRunTime;
        }

        public virtual DateTime SetNextRunTime()
        {
            // The base version returns the current time and leaves NextRunTime unchanged.
            return DateTime.Now;
        }
     }
}
