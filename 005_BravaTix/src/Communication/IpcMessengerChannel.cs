/*
 * Carries string messages between this process and other processes over the Utility.Ipc receiver
 * and dispatcher classes. Initialize creates the single instance under a fixed receiver name, and
 * its constructor subscribes OnReceiveMessage to incoming messages. Each incoming message is
 * reduced to a notification type and a string payload. The switch then routes that payload to file
 * classification, configuration, the property store or USB blocking. Handlers that notify other
 * components start their own threads, so the receive callback can return without waiting for them.
 * SendMessage works in the other direction: it resolves a message class by name through reflection
 * and dispatches one instance of it to the receiver given by its GUID string.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;

using Utility.Ipc;
using Utility.Ipc.Receivers;
using Utility.Ipc.Dispatchers;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;

using BravaTix.Common;
using BravaTix.Log;
using BravaTix.StorageControl;
using Newtonsoft.Json.Linq;

namespace BravaTix.Communication
{
    internal class IpcMessengerChannel
    {
        /// <summary>
        /// Stays null until Initialize runs; volatile lets threads that read IpcChannel see the
        /// instance Initialize assigned.
        /// </summary>
        static private volatile IpcMessengerChannel ipcChannel;

        /// <summary>
        /// A static reference keeps the receiver, and with it the event subscription, reachable
        /// after the constructor returns. Each new instance replaces it.
        /// </summary>
        static private BaseReceiverImpl recipient;

        /// <summary>
        /// The name of the IpcMessageType value is appended to this prefix: a value named X
        /// resolves to the class Utility.Ipc.Messages.X.
        /// </summary>
        static private string messageClassString = "Utility.Ipc.Messages.";

        /// <summary>
        /// The assembly that defines IMessage, searched by SendMessage for the message class named
        /// by the type.
        /// </summary>
        private Assembly utility;

        public IpcMessengerChannel( string name )
        {
            recipient = new BaseReceiverImpl( name );
            recipient.OnReceiveIPCMessage += new ReceiveIPCMessageEventHandler( OnReceiveMessage );
            utility = Assembly.GetAssembly( typeof( IMessage ) );
        }

        public static IpcMessengerChannel IpcChannel
        {
            get
            {
                return ipcChannel;
            }
            set
            {
                // The instance can only be set through Initialize; any assignment through the
                // property throws.
                throw new System.InvalidOperationException();
            }
        }

        //Handles the message sent to agent from JalrenorEndpointRunner
        private void OnReceiveMessage(object sender, ReceiveMessageEventArgs e)
        {
            Logger.Endpoint.InfoFormat("Receaved message of type - {0} from sender with id = {1}", e.Message.MessageType, e.Message.SenderID.Value);

            // A message that is neither an async nor a sync string message keeps IpcOpUndefined
            // and falls to the default case, so it is ignored.
            Constants.IpcNotifType notiType = Constants.IpcNotifType.IpcOpUndefined;
            string msg = "Undefined";

            AsyncStringMessage asyncMsg = e.Message as AsyncStringMessage;
            if (asyncMsg != null)
            {
                notiType = asyncMsg.NotificationID;
                msg = asyncMsg.StrData;
            }

            SyncStringMessage syncMsg = e.Message as SyncStringMessage;
            if (syncMsg != null)
            {
                notiType = syncMsg.NotificationID;
                msg = syncMsg.StrData;
            }

            switch (notiType)
            {
                case Constants.IpcNotifType.IpcOpScanningReq:
                    AddinMonitor.FileClassification.Instance.SendConfigurationFromFile();
                    break;
                case Constants.IpcNotifType.IpcOpAddingClassification:
                    // When the endpoint is disabled the payload is only logged as an error and
                    // then discarded.
                    if (ConfigurationManager.isEndpointEnabled)
                    {
                        Hashtable classificationData = Utility.JsonAPI.JsonToHashtable(msg);
                        // A payload that carries AppName is queued whole as its JSON string.
                        // Otherwise only its NewFileName value is used; the Hashtable indexer
                        // returns null for a missing key, so such a payload must carry
                        // NewFileName.
                        if (classificationData.ContainsKey("AppName"))
                        {
                            AddinMonitor.FileClassification.Instance.AddToPropertyQueue(msg);
                        }
                        else
                            AddinMonitor.FileClassification.Instance.AddPropToFile(classificationData["NewFileName"].ToString());

                    }
                    else
                    {
                        Logger.Endpoint.ErrorFormat("isEndpointEnabled false");
                    }
                    break;
                case Constants.IpcNotifType.IpcOpFileMetaData:
                    if (ConfigurationManager.isEndpointEnabled)
                    {
                        // The payload must be a JSON array of objects. Each object gets three
                        // extra fields and is queued separately, and JObject.Add throws if any of
                        // those keys is already present.
                        JArray arr = JArray.Parse(msg);
                        foreach (JObject filemetadata in arr)
                        {
                            filemetadata.Add("ProfileType", "Classification");
                            filemetadata.Add("IS_ENDPOINT", true);
                            filemetadata.Add("IS_DATA", true);
                            Hashtable classificationData = Utility.JsonAPI.JsonToHashtable(filemetadata.ToString());
                            AddinMonitor.FileClassification.Instance.AddToFileWriteQueue(classificationData);
                        }
                    }
                    else
                    {
                        Logger.Endpoint.ErrorFormat("isEndpointEnabled false");
                    }
                    break;
                case Constants.IpcNotifType.IpcOpSetProperty:
                    // The message is applied first and the registry values afterwards, in this
                    // order.
                    FapDataStore.Update(msg);
                    FapDataStore.UpdateFromRegistry();
                    break;
                case Constants.IpcNotifType.IpcOpPolicyStatus:
                    ConfigurationManager.ParseConfigurationFromResponse(msg);
                    ConfigurationManager.NotifyJalrenorAgent();
                    // Configuration is parsed and the agent notified on this thread; only the
                    // add-in notification runs on its own thread.
                    Thread outlookNotifyThread = new Thread(() => ConfigurationManager.NotifyOutlookAddin());
                    outlookNotifyThread.Start();
                    break;
                case Constants.IpcNotifType.IpcOpUSBResponse:
                    JObject responseObj = JObject.Parse(msg);
                    // The payload must hold a boolean usbBlockRestrict, because the cast throws
                    // when the value is missing.
                    Logger.Endpoint.InfoFormat("Inside USBResponse IPCMsngrCall() : {0}", (bool)responseObj.GetValue("usbBlockRestrict"));
                    Thread threadUsb = new Thread(() => StartNotifyUSBEventCall(responseObj));
                    // The USB handler runs on a new single-threaded-apartment thread rather than
                    // on the receive callback's thread.
                    threadUsb.SetApartmentState(System.Threading.ApartmentState.STA);
                    threadUsb.Start();
                    break;
                // These two types are received and deliberately ignored, the same as any unknown
                // type.
                case Constants.IpcNotifType.IpcOpScanningResp:
                case Constants.IpcNotifType.IpcOpAddonStatus:
                default:
                    break;
            }
        }

        private static void StartNotifyUSBEventCall(JObject responseObj)
        {
            // isUSBBlocked is set to true whatever the flag says. The plug-out notification is
            // sent only when usbBlockRestrict is true.
            ConfigurationManager.isUSBBlocked = true;
            EndpointNotifyUSBEvents.SetBlockRestrictAll((bool)responseObj.GetValue("usbBlockRestrict"));
            if ((bool)responseObj.GetValue("usbBlockRestrict"))
            {
                EndpointNotifyUSBEvents.NotifyPluginPlugOut();
            }
        }

        //Message call to JalrenorEndpointRunner from Agent
        public IPCDispatchResult SendMessage(string receiver, string message, Constants.IpcNotifType notifyType, Constants.IpcMessageType messageType)
        {
            // This error value is returned unchanged when message is null, because nothing is
            // dispatched, and also when any step throws.
            IPCDispatchResult result = IPCDispatchResult.Error_OperationFailed;
            try
            {
                ReceiverGuid receiverGuid = new ReceiverGuid( receiver );

                // Type.GetType returns null for an unknown name, and Activator.CreateInstance then
                // throws. The catch turns that into the default error result.
                Type type = utility.GetType(messageClassString + messageType.ToString());

                if (message != null)
                {
                    // Each send uses its own dispatcher, which the using block disposes as soon as
                    // the message is dispatched.
                    using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(receiverGuid))
                    {
                        // The message class must have a constructor taking a ReceiverGuid, a
                        // string and an IpcNotifType, in that order.
                        IMessage msg = ( IMessage ) Activator.CreateInstance( type, receiverGuid, message, notifyType );
                        result = dispatcher.Dispatch( msg );
                    }
                }
            }
            catch( Exception ex )
            {
                Logger.Endpoint.ErrorFormat( "Send message exception: {0}", ex );
                Logger.Endpoint.ErrorFormat( "Error {0} while dispatch to {1} - {2}, {3}", result, receiver, message, messageType.ToString() );
            }
            return result;
        }
    
        internal static void Initialize()
        {
            // Calling this again replaces both the instance and the static receiver.
            ipcChannel = new IpcMessengerChannel( "BravaTix" );
        }
    }
}
