using System;
using Agent.Log;
using Agent.UI;
using Scheduler;

namespace Agent.Schedule
{
    /// <summary>
    /// Keeps JalrenorUI running in every logged-in session.
    /// </summary>
    public class UIAliveCheckTask : ScheduleTaskCallback
    {
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            try
            {
                Logger.Scheduler.InfoFormat(">> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);
                UIManager.UIAliveCheckTask();
            }
            catch (Exception e)
            {
                Logger.Scheduler.ErrorFormat("Exception in UIAliveCheckTask : {0}", e);
            }
        }
    }
}
