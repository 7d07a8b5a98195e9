/*
 * Turns incoming IPC string messages into a clipboard configuration update, and builds and
 * dispatches outgoing messages. Initialize creates the single instance. Its constructor creates a
 * receiver and hooks OnReceiveMessage, which hands SET_NOTIFY_USER_CONFIGURATION_FOR_CLIPBOARD
 * payloads to JalrenorUIMain. SendMessage finds the message class by name through reflection and
 * sends it through a short-lived dispatcher. IpcChannel returns null until Initialize has run.
 */
using System;
using System.Reflection;

using Control = System.Windows.Forms.Control;
using Utility.Ipc;
using Utility.Ipc.Guids;
using Utility;
using Utility.Ipc.Dispatchers;
using Utility.Ipc.Receivers;
using Utility.Ipc.Messages;
using JalrenorUI.Log;
using Constants;

namespace JalrenorUI.Communication
{
    /// <summary>
    /// Process-wide IPC endpoint named "JalrenorUI" plus the process id, which receives configuration
    /// from the agent and sends events to it.
    /// </summary>
    public class IpcMessengerChannel
    {
        /// <summary>
        /// Volatile, so other threads (such as the announcement thread in JalrenorUIMain) see the
        /// instance that Initialize assigned.
        /// </summary>
        private static volatile IpcMessengerChannel ipcChannel;
        private Assembly utility = null;
        private static readonly string messageClassString = "Utility.Ipc.Messages.";
        private static BaseReceiverImpl recipient;

        public IpcMessengerChannel(string name)
        {
            recipient = new BaseReceiverImpl(name);
            // The assembly that defines IMessage; SendMessage looks up concrete message classes in
            // it by name.
            utility = Assembly.GetAssembly(typeof(IMessage));
            recipient.OnReceiveIPCMessage += new ReceiveIPCMessageEventHandler(this.OnReceiveMessage);
        }
        public static IpcMessengerChannel IpcChannel
        {
            get { return ipcChannel; }
            // Only Initialize assigns the instance, so any attempt to set it from outside throws.
            set { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// Receives calls from agent using IPC
        /// Invokes specific functions for appropirate IPC requests
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnReceiveMessage(Object sender, ReceiveMessageEventArgs e)
        {
            // These defaults remain when the payload is neither an async nor a sync string
            // message, so the message is only logged as UNKNOWN_NOTIFICATION.
            IpcNotifType notifyType = IpcNotifType.UNKNOWN_NOTIFICATION;
            string message = "Undefined";
            AsyncStringMessage receivedMessage = e.Message as AsyncStringMessage;
            if (receivedMessage != null)
            {
                notifyType = receivedMessage.NotificationID;
                message = receivedMessage.StrData;
            }

            SyncStringMessage receivedSyncMessage = e.Message as SyncStringMessage;
            if (receivedSyncMessage != null)
            {
                notifyType = receivedSyncMessage.NotificationID;
                message = receivedSyncMessage.StrData;
            }
            Logger.JalrenorUI.InfoFormat("Recieved message from {0} of type {1}", e.Message.SenderID.Value, notifyType.ToString());

            // This is the only notification type that is acted on; all others are only logged.
            if (notifyType == IpcNotifType.SET_NOTIFY_USER_CONFIGURATION_FOR_CLIPBOARD)
            {
                JalrenorUIMain.SetNotifyUserConfigurationForClipboard(message);
            }

        }

        public IPCDispatchResult SendMessage(string receiver, string message, IpcNotifType notifyType, IpcMessageType messageType)
        {
            IPCDispatchResult result = IPCDispatchResult.Error;

            try
            {
                ReceiverGuid receiverID = new ReceiverGuid(receiver);
               
                // For example, IpcMessageType.AsyncStringMessage resolves to
                // "Utility.Ipc.Messages.AsyncStringMessage". If no such type exists, GetType
                // returns null, CreateInstance then throws, and the result stays Error.
                Type messageClass = utility.GetType(messageClassString + messageType.ToString());

                using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(receiverID))
                {
                    // The resolved class must have a constructor taking (ReceiverGuid, string,
                    // IpcNotifType) in this order.
                    IMessage ipcMessage = (IMessage)Activator.CreateInstance(messageClass, new object[] { receiverID, message, notifyType });
                    result = dispatcher.Dispatch(ipcMessage);
                }
            }
            catch (Exception Ex)
            {
                // Any failure is logged, and the caller receives IPCDispatchResult.Error.
                Logger.JalrenorUI.InfoFormat("Exception in sendMessage: {0}", Ex);
            }
            return result;
        }

        /// <summary>
        /// Initializes fixed name and guid channel for all communication
        /// </summary>
        /// <param name="ClipboardProcessId"></param>
        internal static void Initialize( int ClipboardProcessId)
        {
            ipcChannel = new IpcMessengerChannel("JalrenorUI" + ClipboardProcessId);
        }
    }
}
