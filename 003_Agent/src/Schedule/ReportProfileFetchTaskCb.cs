using System;
using Agent.Communication;
using Agent.Log;
using Agent.Reports;
using Constants;
using Scheduler;

namespace Agent.Schedule
{
    /// <summary>
    /// Fetches the report configuration (audit, alert and incident profiles, shares, reports) and
    /// applies it.
    /// </summary>
    public class ReportProfileFetchTaskCb : ScheduleTaskCallback
    {
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            try
            {
                Logger.Scheduler.InfoFormat(">> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);
                string responseString = Messenger.Out.SendMessage(AgentToServerMsgType.GET_POLICY, null);
                Logger.Scheduler.InfoFormat("Report Profiles :: {0}", responseString);
                if (responseString != null)
                {
                    ReportProfileManager.ProcessProfileUpdate(responseString);
                }
            }
            catch (Exception e)
            {
                Logger.Scheduler.ErrorFormat("Exception in ReportProfileFetchTaskCb : {0}", e);
            }
        }
    }
}
