using System;
using Agent.Log;
using Agent.Native;
using Agent.StartUp;
using Scheduler;

namespace Agent.Schedule
{
    /// <summary>
    /// Checks that the file-system driver runs and its listener is up; sets them up again when
    /// not.
    /// </summary>
    public class DriverHealthCheckQueryTask : ScheduleTaskCallback
    {
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            try
            {
                Logger.Driver.InfoFormat(">> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);
                bool healthy = FsMonitor.IsDriverRunning();
                Logger.Driver.InfoFormat("Driver running : {0}, listener started : {1}", healthy, Initializer.DriverStatus);
                if (!healthy && Initializer.DriverStatus)
                {
                    Initializer.DriverStatus = false;
                    Initializer.InitializeDriver();
                }
            }
            catch (Exception e)
            {
                Logger.Driver.ErrorFormat("Exception in DriverHealthCheckQueryTask : {0}", e);
            }
        }
    }
}
