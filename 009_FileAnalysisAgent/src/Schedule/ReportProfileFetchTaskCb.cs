/*
 * Fetches the report profiles from the server and hands the same response text, in turn, to the
 * business hours, incident profile, collector and collection schedule managers, then reloads the
 * data store from the registry. It runs from the scheduler and is also called directly by other
 * code with a fixed id.
 */
using System;
using FileAnalysisAgent.Communication;
using FileAnalysisAgent.Common;
using log4net;
using Constants;

using Scheduler;
using FileAnalysisAgent.DataCollectors;

namespace FileAnalysisAgent.Schedule
{
    using FileAnalysisAgent.DataCollectors.BusinessHours;
    using FileAnalysisAgent.DataCollectors.CollectionSchedule;
    using FileAnalysisAgent.DataCollectors.IncidentProfiles;
    using FileAnalysisAgent.Log;

    public class ReportProfileFetchTaskCb : ScheduleTaskCallback
    {
        /// <summary>
        /// Per-instance run counter used only in the log, so a fresh instance used for a single
        /// direct call logs 0.
        /// </summary>
        private ulong count = 0;

        /// <summary>
        /// Get the profiles from the FAP Server and fire the corresponding functions
        /// </summary>
        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            // An exception from any step is logged and not passed to the caller; the managers
            // after the failing step are skipped for this run.
            try
            {
                Logger.FileAnalysisAgent.InfoFormat(">> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}",
                    taskId, taskName, interval, count++);

                string responseString = (Messenger.Out).SendMessage(AgentToServerMsgType.REQ_GET_PROFILE, null);
                Logger.FileAnalysisAgent.InfoFormat("Report Profiles :: {0}",responseString);

                Logger.FileAnalysisAgent.Info("updated profile recvd http");

                // The response goes to each manager unchanged, with no check here for a null or
                // empty reply.
                BusinessHoursManager.Instance.UpdateConf(responseString);
                IncidentProfileManager.ProcessProfileUpdate(responseString);
                CollectorManager.Instance.UpdateConf(responseString);
                CollectionScheduleManager.Instance.UpdateConf(responseString);
                FapDataStore.UpdateFromRegistry();

            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Exception in ReportProfileFetchTaskCb : {0}", e);
            }
        }


    }
}
