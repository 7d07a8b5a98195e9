/*
 * Receives IPC string messages under a named receiver and routes each one by its notification ID.
 * The targets are clipboard auditing, session-to-process mapping, the server-enabled flag,
 * connection settings, classification queueing, or profile and exclusion updates. It also sends
 * string messages to other named receivers. Initialize must run before IpcChannel returns anything
 * but null. The constructor registers OnReceiveMessage on a BaseReceiverImpl kept in a static
 * field, and caches the assembly defining IMessage, where SendMessage later looks up message
 * classes by name. Both directions catch and log exceptions instead of letting them propagate.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using Agent.Common;
using Agent.DataClassifier;
using Agent.Log;
using Agent.Reports;
using Agent.UI;
using Constants;
using Utility;
using Utility.Ipc;
using Utility.Ipc.Dispatchers;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;
using Utility.Ipc.Receivers;

namespace Agent.Communication
{
    /// <summary>
    /// This class provides IPC channel functionalities.
    /// </summary>
    class IpcMessengerChannel
    {
        /// <summary>
        /// Set only by Initialize; volatile so that other threads reading IpcChannel see the
        /// reference once it has been written.
        /// </summary>
        private static volatile IpcMessengerChannel ipcChannel;
        /// <summary>
        /// Joined with an IpcMessageType name in SendMessage, so every enum value name must match a
        /// class name inside this namespace.
        /// </summary>
        private static string messageClassString = "Utility.Ipc.Messages.";
        /// <summary>
        /// Assembly that defines IMessage; SendMessage resolves message classes only inside it.
        /// </summary>
        private Assembly utility;
        /// <summary>
        /// Static, so each construction replaces the previous receiver; the field keeps the
        /// receiver, and with it the registered handler, referenced.
        /// </summary>
        private static BaseReceiverImpl recipient;

        /// <summary>
        /// Constructor for the class.
        /// </summary>
        public IpcMessengerChannel(string name)
        {
            recipient = new BaseReceiverImpl(name); // Create base receiver Object
            recipient.OnReceiveIPCMessage += new ReceiveIPCMessageEventHandler(OnReceiveMessage);  // Callback when recieve message recipient gets to know
            utility = Assembly.GetAssembly(typeof(IMessage));   //  Store utility assembly
        }

        /// <summary>
        /// Property member to access IpcMessengerChannel object.
        /// </summary>
        public static IpcMessengerChannel IpcChannel
        {
            get
            {
                return ipcChannel;
            }
            set
            {
                // Always throws, so the shared instance can only be replaced through Initialize.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Callback function that is invoked when messages are recieved.
        /// </summary>
        /// <param name="sender">Sender of the message.</param>
        /// <param name="e">Contains message object.</param>
        private void OnReceiveMessage(object sender, ReceiveMessageEventArgs e)
        {
            // This runs before the try block and before any type check, so e.Message and its
            // SenderID must be non-null; an exception here is not caught by the handler below.
            Logger.Msgr.InfoFormat("Receaved message of type - {0} from sender with id = {1}", e.Message.MessageType, e.Message.SenderID.Value);
            // Defaults kept when the message is neither string message type: UNDEFINED falls to
            // the default case, which then parses "Undefined" as JSON.
            IpcNotifType notifType = IpcNotifType.UNDEFINED;
            string data = "Undefined";
            try
            {
                AsyncStringMessage message = e.Message as AsyncStringMessage;
                if (message != null)
                {
                    notifType = message.NotificationID;
                    data = message.StrData;
                }

                // Only AsyncStringMessage and SyncStringMessage supply a notification ID and
                // payload; both casts are tried in turn.
                SyncStringMessage syncMessage = e.Message as SyncStringMessage;
                if (syncMessage != null)
                {
                    notifType = syncMessage.NotificationID;
                    data = syncMessage.StrData;
                }


                Logger.Msgr.InfoFormat("Notification Id : {0}", notifType.ToString());

                switch (notifType)
                {

                    // Clipboard payload is processed only while the server-enabled flag is set;
                    // the CLIPBOARD_EP_NOTIFY case below sets that flag.
                    case IpcNotifType.DB_ACTION:
                        if (FolderManager.isServerEnabled)
                        {
                            Agent.Reports.ClipboardAuditing.ClipboardDataProcessor.ProcessClipboardData(data);
                        }
                        break;
                    case IpcNotifType.SESSION_ID_PROCESS_ID:
                        {
                            // Payload is a JSON object. For example,
                            // {"SessionID":2,"ProcessID":4120} maps session 2 to process 4120; if
                            // either key is missing the message is ignored.
                            Hashtable dataMap = JsonAPI.JsonToHashtable(data);
                            if (dataMap.ContainsKey("SessionID") && dataMap.ContainsKey("ProcessID"))
                            {
                                UIManager.setSessionIdToProcessIdMap(Convert.ToInt32(dataMap["SessionID"]), Convert.ToInt32(dataMap["ProcessID"]));
                            }

                        }
                        break;
                    case IpcNotifType.CLIPBOARD_EP_NOTIFY:
                        // The registry value decides whether server reporting is on; when it is
                        // absent the flag becomes true, so only a stored false value turns it off.
                        object serverConnection = RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsEndpointEnabled");
                        if (serverConnection != null)
                        {
                            FolderManager.isServerEnabled = Convert.ToBoolean(serverConnection);

                        }
                        else
                        {
                            FolderManager.isServerEnabled = true;
                        }

                        if (FolderManager.isServerEnabled)
                        {
                            bool initialized = ReportProfileManager.Audit.IsInitialized;
                            initialized = ReportProfileManager.FileAuditIncident.IsInitialized;
                            ReportProfileManager.updateProfilesFromEndpoint();
                        }
                        // Notify-user configuration is refreshed with -1 whether or not server
                        // reporting is enabled.
                        UIManager.updateNotifyUserConfigurationFromClipboard(-1);
                        break;
                    default:
                        // Every other notification ID, including UNDEFINED, is parsed as a JSON
                        // object and routed by its keys, checked in this order.
                        Hashtable messageMap = JsonAPI.JsonToHashtable(data);
                        // Any one connection key is enough. The raw JSON is applied to
                        // FapDataStore first, and registry values are applied after it.
                        if (messageMap.ContainsKey("ServerName") || messageMap.ContainsKey("ServerIP") || messageMap.ContainsKey("Port") || messageMap.ContainsKey("Protocol"))
                        {
                            FapDataStore.Update(data);
                            FapDataStore.UpdateFromRegistry();
                        }
                        else if (messageMap.ContainsKey("ClassificationData"))
                        {
                            // Parsing and queueing run on a new thread so the callback returns
                            // without waiting; exceptions on that thread are not caught by the
                            // catch below.
                            Thread classifierCompareThread = new Thread(
                                () =>
                                {
                                    var fileMap = JsonAPI.JsonArrayToHashtableList(messageMap["ClassificationData"].ToString());
                                    ClassifyEventListener.Instance.FillQueue(fileMap);
                                }
                                );
                            classifierCompareThread.Start();
                        }
                        else
                        {
                            // Payloads with no connection or classification key go to profile
                            // update, exclude configuration and the notify-user refresh in turn,
                            // each given the same raw JSON.
                            ReportProfileManager.ProcessProfileUpdate(data);
                            Agent.Reports.Exclude.ExcludeConfManager.Instance.UpdateConf(data);
                            UIManager.updateNotifyUserConfigurationFromClipboard(-1);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or any handler end here, so none propagates back to the
                // receiver's event.
                Logger.Msgr.ErrorFormat("Exception in FAPAgent OnRecieveMessage: {0}", ex);
            }
        }

        /// <summary>
        /// Sends messages to specific receiver.
        /// </summary>
        /// <param name="receiver">Indendted receiver of the message.</param>
        /// <param name="message">Message to be sent.</param>
        /// <param name="notifyType">Message type.</param>
        /// <param name="messageType">Dispatch type.</param>
        /// <returns>Dispatch sent result.</returns>
        public IPCDispatchResult SendMessage(string receiver, string message, IpcNotifType notifyType, IpcMessageType messageType)
        {
            // Stays SendFailure when the message is null or when anything throws before Dispatch
            // returns.
            IPCDispatchResult result = IPCDispatchResult.SendFailure;
            try
            {
                ReceiverGuid receiverId = new ReceiverGuid(receiver);
                // If no class matches the prefix plus enum name, GetType returns null and
                // CreateInstance throws, which the catch below turns into SendFailure.
                Type dispatchType = utility.GetType(messageClassString + messageType.ToString());
                if (message != null)
                {
                    // A dispatcher is created for each send and disposed right after it.
                    using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(receiverId))
                    {
                        // The resolved class must have a constructor taking (ReceiverGuid, string,
                        // IpcNotifType) in this order.
                        IMessage msg = (IMessage)Activator.CreateInstance(dispatchType, receiverId, message, notifyType);
                        result = dispatcher.Dispatch(msg);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Msgr.ErrorFormat("Send message exception: {0}", e);
                Logger.Msgr.ErrorFormat("Error " + result + " while dispatch to " + receiver + " -  " + message + "," + messageType.ToString());
            }
            return result;
        }

        #region Public Member Methods

        /// <summary>
        /// Initializes IpcMessengerChannel object.
        /// </summary>
        internal static void Initialize()
        {
            // Creates the shared instance under a fixed receiver name and replaces any earlier
            // one; IpcChannel is null until this runs.
            ipcChannel = new IpcMessengerChannel("FAPAgent");
        }

        #endregion
    }
}
