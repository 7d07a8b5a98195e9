/*
 * Scheduled callback that waits for the preferred outbound HTTP or HTTPS channel to answer again.
 * Each run polls the matching liveness property up to three times. On success it switches
 * Messenger.Out to that channel, deletes its own scheduled task by id so the polling stops, and
 * refetches the endpoint configuration. Any other preferred channel type leaves the flag false, so
 * such a run only logs the failure.
 */
using static BravaTix.Communication.Messenger;
using BravaTix.Log;

namespace BravaTix.Schedule
{
    public class FsAliveCheckTaskCb : Scheduler.ScheduleTaskCallback
    {
        private ulong count;
        
        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            bool isHttpAlive = false;

            Logger.Endpoint.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}",
                taskId, taskName, interval, count++);

            if (Out.PrefChannelType == Constants.MessengerChannelType.HTTP)
            {
                // Up to three reads, stopping at the first true, with no delay between them.
                for (int i = 0; i < 3; i++)
                {
                    isHttpAlive = Out.IsHttpAlive;
                    if (isHttpAlive)
                        break;
                }
            }
            else if (Out.PrefChannelType == Constants.MessengerChannelType.HTTPS)
            {
                for (int i = 0; i < 3; i++)
                {
                    isHttpAlive = Out.IsHttpsAlive;
                    if (isHttpAlive)
                        break;
                }
            }

            if (isHttpAlive)
            {
                Logger.Endpoint.InfoFormat("OutChannel Alive. Fetching report profile and sending from dump");
                Out.SetChannel(Out.PrefChannelType);
                Logger.Endpoint.InfoFormat("IsChannelAlive : {0} IsHttpAlive : {1}", Out.IsChannelAlive, Out.IsHttpAlive);
                // The taskId passed in is this task's own, so this removes the recurring check.
                Scheduler.ScheduleManager.Instance.DeleteScheduleTask(taskId);
                Common.ConfigurationManager.GetEndpointConfiguration();
            }
            else
                Logger.Endpoint.InfoFormat("After checking with ServerName, ServerFQDN, ServerIP ::> Server is not able to communicate via HTTP/HTTP(S)!!!");
        }
    }
}
