/*
 * Scheduler callback that, each time its task fires, logs the task with a running call count and
 * has the collection schedule manager run its reports; any exception is logged, so the callback
 * always returns normally.
 */
using System;

using Scheduler;
using FileAnalysisAgent.Common;
using Constants;
using FileAnalysisAgent;
using FileAnalysisAgent.Log;


namespace FileAnalysisAgent.Schedule
{
    class RunScheduledReportsCb : ScheduleTaskCallback
    {
        /// <summary>
        /// Logged before incrementing, so the first run shows 0.
        /// </summary>
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            try
            {
                Logger.FileAnalysisAgent.InfoFormat(">> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}",
                                                    taskId, taskName, interval, count++);

                DataCollectors.CollectionSchedule.CollectionScheduleManager.Instance.RunReports();
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Exception in ServerReportsScheduler : {0}", ex);
            }
        }
    }

}
