/*
 * Scheduled task that asks the server for agent configuration until it gets a reply. A non-empty
 * reply is saved to JalrenorDataStore and the task deletes itself. The reply is then forwarded
 * over IPC to three local receivers: FAPAgent, FileAnalysisAgent and BravaTix.
 */
using System;

using Scheduler;
using JalrenorMaster.Log;
using JalrenorMaster.Communication;
using Utility.Ipc;


using Utility;
using Newtonsoft.Json.Linq;
using Constants;

namespace JalrenorMaster.Schedules
{
    public class FsAgentInfoQueryTaskCb : ScheduleTaskCallback
    {
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            Logger.JalrenorMaster.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);

            // A null body is sent as "{}" by the web channels. Messenger returns null when the
            // send failed or the server info is not initialized.
            string message = Messenger.Out.SendMessage(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, null);

			Logger.JalrenorMaster.InfoFormat(">>>>> Response :: REQ_AGENT_SERVER_INFO :: {0}", message);
			
            // A null or whitespace-only reply leaves the task scheduled, so it asks again at the
            // next interval.
            if (message != null && message.Trim().Length > 0){
                JalrenorDataStore.Update(message);
                // The task deletes itself before notifying the receivers. Each IPC SendMessage
                // catches its own errors, so a failure for one receiver does not stop the others.
                ScheduleManager.Instance.DeleteScheduleTask(taskId);

				//notify to FAP Agent
                IpcMessengerChannel.IpcChannel.SendMessage("FAPAgent", message, Constants.IpcNotifType.INFO_FROM_JALRENOR_MASTER, Constants.IpcMessageType.AsyncStringMessage);

				//notify to FileAnalysis Agent
                IpcMessengerChannel.IpcChannel.SendMessage("FileAnalysisAgent", message, Constants.IpcNotifType.INFO_FROM_JALRENOR_MASTER, Constants.IpcMessageType.AsyncStringMessage);

                //notify to BravaTix (Keyword and Pattern Masking)
                IpcMessengerChannel.IpcChannel.SendMessage("BravaTix", message, Constants.IpcNotifType.INFO_FROM_JALRENOR_MASTER_ENC_DATA, Constants.IpcMessageType.AsyncStringMessage);
            }
        }
    }
}
