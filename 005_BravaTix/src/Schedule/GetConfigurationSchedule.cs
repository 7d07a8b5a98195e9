/*
 * Scheduled callback that refetches the endpoint configuration on every run, logging each run with
 * a counter and logging any exception instead of letting it reach the scheduler.
 */
using System;
using BravaTix.Log;
using Scheduler;

namespace BravaTix.Schedule
{
    public class GetConfigurationSchedule : ScheduleTaskCallback
    {
        /// <summary>
        /// Per-instance run counter, post-incremented, so the first run logs 0.
        /// </summary>
        private ulong count;
        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            try
            {
                Logger.Endpoint.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}",
                taskId, taskName, interval, count++);

                Common.ConfigurationManager.GetEndpointConfiguration();

            }
            catch (Exception ex)
            {
                Logger.Endpoint.ErrorFormat("Exception in ReportProfileFetchTaskCb : {0}", ex);
            }
        }
    }
}
