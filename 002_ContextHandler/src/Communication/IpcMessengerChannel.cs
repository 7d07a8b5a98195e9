/*
 * Moves JSON-encoded requests between launches of this program, and sends results to another
 * receiver, over the Utility.Ipc library. One static channel is built by Initialize. With a name,
 * it also opens a receiver whose incoming classify requests are put on ContextUtil's shared file
 * queue. Without a name, it can only send. SendMessage builds a message object by reflection and
 * dispatches it, logging any failure.
 */
namespace ContextHandler.Communication
{
    using System;
    using System.Reflection;
    using Newtonsoft.Json;
    using Utility.Ipc;
    using Utility.Ipc.Dispatchers;
    using Utility.Ipc.Guids;
    using Utility.Ipc.Messages;
    using Utility.Ipc.Receivers;
    using ContextHandler.Log;
    using Constants;

    class IpcMessengerChannel
    {
        /// <summary>
        /// Set only through Initialize; the public property cannot assign it.
        /// </summary>
        static volatile IpcMessengerChannel ipcChannel;
        private Assembly utility;
        /// <summary>
        /// Shared static receiver, created only by the named constructor; Main disposes it once all
        /// queued files are done.
        /// </summary>
        public static BaseReceiverImpl recipient = null;
        /// <summary>
        /// Namespace prefix that SendMessage joins with an IpcMessageType member's name to find a
        /// message class in the assembly that defines IMessage.
        /// </summary>
        static string messageClassString = "Utility.Ipc.Messages.";

        public IpcMessengerChannel(string name)
        {
            recipient = new BaseReceiverImpl(name);
            recipient.OnReceiveIPCMessage += new ReceiveIPCMessageEventHandler(OnReceiveMessage);
            utility = Assembly.GetAssembly(typeof(IMessage));
        }

        public IpcMessengerChannel()
        {
            utility = Assembly.GetAssembly(typeof(IMessage));
        }

        public static IpcMessengerChannel IpcChannel
        {
            get
            {
                return ipcChannel;
            }
            set
            {
                // Assigning the property always throws, so code outside must call Initialize.
                throw new InvalidOperationException();
            }
        }

        private void OnReceiveMessage(object sender, ReceiveMessageEventArgs e)
        {
            IpcNotifType notifyId = IpcNotifType.UNDEFINED;
            string data = "Undefined";

            // Both checks run in turn, so a message matching both patterns keeps the values from
            // the sync branch. One matching neither is logged with UNDEFINED.
            if (e.Message is AsyncStringMessage asyncMessage)
            {
                notifyId = asyncMessage.NotificationID;
                data = asyncMessage.StrData;
            }
            if (e.Message is SyncStringMessage syncMessage)
            {
                notifyId = syncMessage.NotificationID;
                data = syncMessage.StrData;
            }
            if (notifyId == IpcNotifType.CONTEXT_CLASSIFY_FILE)
            {
                // Data must be a JSON string array in the launch-argument layout (path,
                // classification id, ...). The queued array is later taken by
                // ContextUtil.fileDequeue in Main's loop.
                ContextUtil.fileEnqueue(JsonConvert.DeserializeObject<String[]>(data));
            }
            else
            {
                LogHelper.Log(LogTarget.Log, "NotifyAgentStr :: Invalid notification Id : " + notifyId);
            }
        }

        /// <summary>
        /// Sends an ipc message and returns the result of the call to Dispatch().
        /// </summary>
        public IPCDispatchResult SendMessage(string receiver, string message, IpcNotifType notifyType, IpcMessageType messageType)
        {
            IPCDispatchResult dispatchResult = IPCDispatchResult.FailedUnknown;

            try
            {
                ReceiverGuid guid = new ReceiverGuid(receiver);

                // The enum value becomes its member name in the concatenation, so the type name
                // depends on the enum's spelling.
                Type t = utility.GetType(messageClassString + messageType);

                // A null message skips dispatch, and FailedUnknown is returned.
                if (message != null)
                {
                    using (BaseDispatcherImpl dispatch = new BaseDispatcherImpl(guid))
                    {
                        IMessage ipcMessage = (IMessage)Activator.CreateInstance(t, new object[] { guid, message, notifyType });

                        dispatchResult = dispatch.Dispatch(ipcMessage);
                        if (dispatchResult != IPCDispatchResult.Success)
                        {
                            // Only the body of a message that fails to dispatch goes to a separate
                            // dump file.
                            LogHelper.Log(LogTarget.Dump, message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.Log, "Send message exception: " + ex);
                // If the exception came before dispatch, the logged result is still FailedUnknown.
                LogHelper.Log(LogTarget.Log, "Error " + dispatchResult + " while dispatch to " + receiver + " -  " + message + "," + messageType.ToString());
            }


            return dispatchResult;
        }

        internal static void Initialize(bool newInstance)
        {
            if (newInstance)
            {
                // This name is the same receiver name that later launches send to in Main.
                ipcChannel = new IpcMessengerChannel("ContextMenuIpcChannel");
            }
            else
            {
                ipcChannel = new IpcMessengerChannel();
            }
        }
    }
}
