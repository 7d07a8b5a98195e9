/*
 * Scheduled task that checks whether the preferred HTTP or HTTPS channel can reach the server
 * again. When the check succeeds, it restores that channel in Messenger and deletes itself.
 * Messenger creates this task after a send fails or after it has fallen back to another channel.
 */
using System.Linq;

using Scheduler;
using JalrenorMaster.Log;
using JalrenorMaster.Communication;
using Utility.Ipc;


using Utility;
using Newtonsoft.Json.Linq;
using Constants;

namespace JalrenorMaster.Schedules
{
    public class FsAliveCheckTaskCb : ScheduleTaskCallback
    {
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            bool alive = false;
            Logger.JalrenorMaster.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);

            // For any preferred type other than HTTP or HTTPS, alive stays false, so the task
            // keeps running and never deletes itself.
            if (Messenger.Out.PrefChannelType == MessengerChannelType.HTTP)
                alive = Messenger.Out.IsHttpAlive;
            else if (Messenger.Out.PrefChannelType == MessengerChannelType.HTTPS)
                alive = Messenger.Out.IsHttpsAlive;
            if (alive)
            {
                Logger.JalrenorMaster.InfoFormat("OutChannel Alive. Fetching report profile and sending from dump");
                // SetChannel rebuilds the preferred channel and sets IsChannelAlive to true, which
                // allows Messenger.SendMessage to try sending again.
                Messenger.Out.SetChannel(Messenger.Out.PrefChannelType);

                ScheduleManager.Instance.DeleteScheduleTask(taskId);
            }
        }

    }
}
