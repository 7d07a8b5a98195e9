using System;
using Constants;
using JalrenorMaster.Communication;
using JalrenorMaster.Log;
using JalrenorMaster.Schedules;
using Scheduler;

namespace JalrenorMaster.StartUp
{
    class MasterMain
    {
        /// <summary>
        /// Loads the settings, opens the IPC receiver and creates the scheduled tasks; the
        /// receiver and the scheduler keep the process alive. Arguments (the watchdog passes a
        /// log redirection) are ignored.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Logger.Initialize();
                Logger.JalrenorMaster.InfoFormat("Starting JalrenorMaster in {0}", Environment.MachineName);

                JalrenorDataStore.Initialize();
                IpcMessengerChannel.Initialize();

                ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.FAP_SERVER_AGENT_INFO_QUERY, "AgentServerInfoQueryTask", 1, new FsAgentInfoQueryTaskCb());
                ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.TRUNCATE_OLD_LOG_FILES, "TruncateOldLogFilesTask", 30, new TruncateOldLogFilesTaskCb());
                ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.FAP_DRIVER_HEALTH_COMMAND, "DriverHealthCommandTask", 30, new DriverHealthCommandTask());

                // The first query runs right away; an answer deletes its task.
                new FsAgentInfoQueryTaskCb().TaskToExecute(SchedulerTaskId.FAP_SERVER_AGENT_INFO_QUERY, "AgentServerInfoQueryTask", 1);
                Logger.JalrenorMaster.Info("Initializer thread ends");
            }
            catch (Exception e)
            {
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION in JalrenorMaster Main {0}", e);
            }
        }
    }
}
