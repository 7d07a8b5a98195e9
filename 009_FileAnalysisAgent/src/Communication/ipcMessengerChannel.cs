/*
 * Receives notifications from other local processes through the Utility IPC library and sends
 * messages back to them. Initialize registers a receiver named FileAnalysisAgent. Every incoming
 * sync or async string message is parsed as JSON. It either starts an on-demand report or
 * refreshes the data store and then hands the raw JSON to the business hours, incident profile,
 * collector and collection schedule managers. Outgoing messages pick their message class by name
 * at run time and go through a dispatcher created for each send.
 */
using System;
using System.Collections;
using Utility;

using Utility.Ipc.Receivers;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;
using Utility.Ipc.Dispatchers;
using Utility.Ipc;

using FileAnalysisAgent.Log;
using Constants;
using FileAnalysisAgent.DataCollectors;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.DataCollectors.BusinessHours;
using FileAnalysisAgent.DataCollectors.IncidentProfiles;
using FileAnalysisAgent.DataCollectors.CollectionSchedule;

namespace FileAnalysisAgent.Communication
{
    class IpcMessengerChannel
    {
        /// <summary>
        /// Set by Initialize; the receiver is held in the static field below.
        /// </summary>
        private static volatile IpcMessengerChannel ipcChannel = null;

        private static BaseReceiverImpl recipient;

        public IpcMessengerChannel (string name)
        {
            recipient = new BaseReceiverImpl(name);
            recipient.OnReceiveIPCMessage +=
                new ReceiveIPCMessageEventHandler(this.OnReceiveMessage);
        }

        void OnReceiveMessage (Object sender, ReceiveMessageEventArgs e)
        {
            
            Logger.FileAnalysisAgent.InfoFormat("Receaved message of type - {0} from sender with id = {1}",
                e.Message.MessageType,
                e.Message.SenderID.Value);

            IpcNotifType notificationId = IpcNotifType.INVALID;

            //Suppose a message contains some data
            //To get data we have to use a concrete
            //-  type of the message, and we can get data

            string content = "Undefined";
            // Only the async and sync string messages carry a notification id and text. Any other
            // message leaves the id INVALID and the content "Undefined".
            AsyncStringMessage asyncMsg = e.Message as AsyncStringMessage;
            if (asyncMsg != null)
            {
                //message contains StrData
                notificationId = asyncMsg.NotificationID;
                content = asyncMsg.StrData;
            }

            SyncStringMessage syncMsg = e.Message as SyncStringMessage;
            if (syncMsg != null)
            {
                //message contains StrData
                notificationId = syncMsg.NotificationID;
                content = syncMsg.StrData;
            }

            Logger.FileAnalysisAgent.InfoFormat("Notification Id : {0}, Message : {1}", notificationId, content);
            Hashtable msgTable = JsonAPI.JsonToHashtable(content);
            

            // The ONDEMAND_REPORT key overrides the notification id, so the payload alone can
            // request a report.
            if(msgTable.ContainsKey("ONDEMAND_REPORT"))
            {
                notificationId = IpcNotifType.FS_GENERATE_ONDEMAND_REPORT;
            }
            

            // A report request returns early and does not touch the data store or any
            // configuration manager.
            if (notificationId.Equals(IpcNotifType.FS_GENERATE_ONDEMAND_REPORT))
            {
                CollectorManager.Instance.GenerateReport(msgTable);
                Logger.FileAnalysisAgent.InfoFormat("running on demand report");
                return;
            }

            // update registry and datastore
            FapDataStore.Update(content);
            // The store is updated from the message and then from the registry before any manager
            // runs. The managers each get the raw JSON text, in this fixed order.
            FapDataStore.UpdateFromRegistry();

            // update various configurations based on on Notif type
            BusinessHoursManager.Instance.UpdateConf(content);
            IncidentProfileManager.ProcessProfileUpdate(content);
            CollectorManager.Instance.UpdateConf(content);
            CollectionScheduleManager.Instance.UpdateConf(content);

        }

        public IPCDispatchResult SendMessage(String receiver, String message, IpcMessageType messageType)
        {
            IPCDispatchResult ret = IPCDispatchResult.Undefined;
            try
            {
                ReceiverGuid rguid = new ReceiverGuid(receiver);
                IMessage mess;
                // The class is found by name in IMessage's assembly. An IpcMessageType member
                // named X maps to Utility.Ipc.Messages.X, built from the receiver guid, the text
                // and IpcNotifType.UNDEFINED. If no such class exists, GetType returns null and
                // CreateInstance throws.
                mess = (IMessage)Activator.CreateInstance(
                                    typeof(IMessage).Assembly.GetType(messageClassString+messageType.ToString()),
                                    new Object [] { rguid, message, IpcNotifType.UNDEFINED });
                                    
                using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(rguid))
                {
                    ret = dispatcher.Dispatch(mess);
                }
            }
            catch (Exception)
            {
                // The exception itself is not logged, and ret stays Undefined. Callers learn of
                // the failure only from the return value.
                Logger.FileAnalysisAgent.ErrorFormat("Error while dispatch to {0} -  {1}, {2}",
                    receiver,
                    message,
                    messageType.ToString());
            }

            return ret;
        }

        internal static void Initialize()
        {
            // Must run before any message can be received, since the constructor is what
            // subscribes the handler.
            ipcChannel = new IpcMessengerChannel("FileAnalysisAgent");
        }

        static string messageClassString = "Utility.Ipc.Messages.";
    }
}
