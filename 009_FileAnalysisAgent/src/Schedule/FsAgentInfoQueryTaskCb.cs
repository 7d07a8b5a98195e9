/*
 * A scheduled callback that asks the server for agent information. Once a reply with any non-blank
 * text arrives, it reloads the data store from the registry and deletes its own task, so the
 * request stops repeating.
 */
using System;
using FileAnalysisAgent.Communication;
using FileAnalysisAgent.Common;
using log4net;

using Constants;
using Scheduler;

namespace FileAnalysisAgent.Schedule
{
    using FileAnalysisAgent.Log;

    public class FsAgentInfoQueryTaskCb : ScheduleTaskCallback
    {
        private ulong count = 0;

        /// <summary>
        /// Get OU and Gid from FAP Server
        /// </summary>
        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            Logger.FileAnalysisAgent.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}",
                taskId, taskName, interval, count++);

            string responseString = (Messenger.Out).SendMessage(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, null);
            Logger.FileAnalysisAgent.InfoFormat(">>>>> Response :: REQ_AGENT_SERVER_INFO :: {0}", responseString);

            // A null or blank reply leaves the task scheduled, so the request is tried again at
            // the next interval.
            if(responseString != null && responseString.Trim().Length != 0)
            {
                FapDataStore.UpdateFromRegistry();
                ScheduleManager.Instance.DeleteScheduleTask(taskId);
            }
        }
       
    }
}
