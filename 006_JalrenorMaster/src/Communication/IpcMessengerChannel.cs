/*
 * Provides a process-wide IPC endpoint that receives messages from other local processes and
 * dispatches string messages to them. Initialize creates the single instance, named
 * "JalrenorMaster", and IpcChannel exposes it. The constructor registers a receiver whose handler
 * logs the type, notification id and text of each incoming message. SendMessage looks up a message
 * class by name through reflection in the assembly that defines IMessage. It then creates an
 * instance, dispatches it to the named receiver and returns the dispatch result.
 */
using System;
using System.Linq;

using Utility.Ipc.Receivers;

using JalrenorMaster.Log;
using System.Reflection;

using Utility.Ipc;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;
using Utility.Ipc.Dispatchers;

using Constants;

namespace JalrenorMaster.Communication
{
    /// <summary>
    /// Process-wide IPC endpoint named "JalrenorMaster" that dispatches string messages to other local
    /// agents.
    /// </summary>
    public class IpcMessengerChannel
    {
        private static volatile IpcMessengerChannel ipcChannel = null;

        private Assembly utility = null;

        /// <summary>
        /// Static even though the constructor sets it, so building a second instance replaces the
        /// receiver held by the first.
        /// </summary>
        private static BaseReceiverImpl recipient;

        /// <summary>
        /// Namespace prefix joined with an IpcMessageType name to form a full type name.
        /// </summary>
        private static string messageClassString = "Utility.Ipc.Messages.";

        #region Properties
        public static IpcMessengerChannel IpcChannel
        {
            get
            {
                return ipcChannel;
            }
            // Assigning always throws InvalidOperationException; only Initialize sets the
            // instance.
            set
            {
                throw new InvalidOperationException();
            }
        }
        #endregion

        internal static void Initialize()
        {
            ipcChannel = new IpcMessengerChannel("JalrenorMaster");
        }

        public IpcMessengerChannel(string name)
        {
            recipient = new BaseReceiverImpl(name);
            recipient.OnReceiveIPCMessage += new ReceiveIPCMessageEventHandler(OnReceiveMessage);

            // Keeps the assembly that defines IMessage so that SendMessage can find message
            // classes by name in it.
            utility = Assembly.GetAssembly(typeof(IMessage));
        }

        private void OnReceiveMessage(object sender, ReceiveMessageEventArgs e)
        {
            Logger.JalrenorMaster.InfoFormat("Receaved message of type - {0} from sender with id = {1}", e.Message.MessageType, e.Message.SenderID.Value);

            IpcNotifType notificationId = IpcNotifType.NOTIF_INVALID;
            string messageStr = "Undefined";

            // AsyncStringMessage and SyncStringMessage both carry a notification id and text. Any
            // other message type keeps NOTIF_INVALID and "Undefined".
            if (e.Message is AsyncStringMessage)
            {
                notificationId = ((AsyncStringMessage)e.Message).NotificationID;
                messageStr = ((AsyncStringMessage)e.Message).StrData;
            }

            if (e.Message is SyncStringMessage)
            {
                notificationId = ((SyncStringMessage)e.Message).NotificationID;
                messageStr = ((SyncStringMessage)e.Message).StrData;
            }

            Logger.JalrenorMaster.InfoFormat("Notification Id : {0}, Message : {1}", notificationId, messageStr);

            Utility.JsonAPI.JsonToHashtable(messageStr);

            Logger.JalrenorMaster.ErrorFormat("NotifyAgentStr :: Invalid notification Id : {0}", notificationId);
        }

        public IPCDispatchResult SendMessage(string receiver, string message, IpcNotifType notifyType,
            IpcMessageType messageType)
        {
            IPCDispatchResult dispatchResult = IPCDispatchResult.UNKNOWN_ERROR;

            try
            {
                ReceiverGuid rcvGuid = new ReceiverGuid(receiver);
                // For IpcMessageType.AsyncStringMessage this looks up
                // "Utility.Ipc.Messages.AsyncStringMessage". An unknown name gives null, so
                // CreateInstance then throws, and the catch below handles it.
                Type messageClass = utility.GetType(messageClassString + messageType);

                using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(rcvGuid))
                {
                    // The message class needs a constructor that takes (ReceiverGuid, string,
                    // IpcNotifType) in that order; otherwise CreateInstance throws
                    // MissingMethodException.
                    IMessage msgToSend = (IMessage)Activator.CreateInstance(messageClass, rcvGuid, message, notifyType);
                    dispatchResult = dispatcher.Dispatch(msgToSend);
                }

                Logger.JalrenorMaster.InfoFormat("message {0} to {1}", dispatchResult, receiver);
            }
            catch (Exception e)
            {
                Logger.JalrenorMaster.ErrorFormat(e.ToString());
                Logger.JalrenorMaster.ErrorFormat("Error {0} while dispatch to {1} -  {2}, {3}",
                    dispatchResult, receiver, message, messageType);
            }
            // Stays UNKNOWN_ERROR when anything throws before Dispatch returns.
            return dispatchResult;
        }
    }
}
