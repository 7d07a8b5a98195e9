using Agent.Communication;
using Agent.Log;
using Constants;
using Scheduler;

namespace Agent.Schedule
{
    /// <summary>
    /// Probes the server while the channel is down; once it answers, fetches the profiles, restores
    /// the preferred channel and deletes itself.
    /// </summary>
    public class FsAliveCheckTaskCb : ScheduleTaskCallback
    {
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            bool alive = false;
            Logger.Scheduler.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);

            if (Messenger.Out.PrefChannelType == MessengerChannelType.Http)
            {
                alive = Messenger.Out.IsHttpAlive;
            }
            else if (Messenger.Out.PrefChannelType == MessengerChannelType.Https)
            {
                alive = Messenger.Out.IsHttpsAlive;
            }

            if (alive)
            {
                Logger.Scheduler.InfoFormat("OutChannel Alive. Fetching report profile");
                Messenger.Out.SetChannel(Messenger.Out.PrefChannelType);
                if (!StartUp.Initializer.isEndpoint)
                {
                    new ReportProfileFetchTaskCb().TaskToExecute(10001, "Fetch report configuration after channel alive", 0);
                }
                ScheduleManager.Instance.DeleteScheduleTask(taskId);
            }
        }
    }
}
