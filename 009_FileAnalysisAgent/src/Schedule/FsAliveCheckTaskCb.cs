/*
 * A scheduled check on whether the preferred outbound channel, HTTP or HTTPS, is alive. Once it
 * is, the check fetches the report profile synchronously, switches the messenger to that channel
 * and deletes its own task; until then it runs again at each interval.
 */
using Constants;
using FileAnalysisAgent.Communication;
using FileAnalysisAgent.Log;

namespace FileAnalysisAgent.Schedule
{
    using Scheduler;

    public class FsAliveCheckTaskCb : ScheduleTaskCallback
    {
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            bool isSentDump = false;

            Logger.FileAnalysisAgent.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}",
                taskId, taskName, interval, count++);

            // Any other preferred channel type leaves the flag false, so the task keeps running
            // and never removes itself.
            if (Messenger.Out.PrefChannelType == MessengerChannelType.HTTP)
            {
                isSentDump = Messenger.Out.IsHttpAlive;
            }
            else if (Messenger.Out.PrefChannelType == MessengerChannelType.HTTPS)
            {
                isSentDump = Messenger.Out.IsHttpsAlive;
            }

            if (isSentDump == true)
            {
                Logger.FileAnalysisAgent.InfoFormat("OutChannel Alive. Fetching report profile and sending from dump");

                ReportProfileFetchTaskCb profileFetchCbInstance = new ReportProfileFetchTaskCb();

                //CALL SYNCHRONOUS REPORT PROFILE FETCH BEFORE SENDING DUMP.
                profileFetchCbInstance.TaskToExecute(10001, "Fetch report configuration after channel alive", 0);

                Messenger.Out.SetChannel(Messenger.Out.PrefChannelType);

                // The task is removed only after the profile fetch and the channel switch have
                // both been done.
                ScheduleManager.Instance.DeleteScheduleTask(taskId);
            }
        }
    }
}
