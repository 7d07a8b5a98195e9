/*
 * Runs one sender thread that starts the first time the class is used. The thread loops forever,
 * pulling batched addin events from AddinEventProcessor and sending them to the server as
 * file-classification messages. It only sends while the outgoing channel reports alive and the
 * endpoint is enabled. Otherwise, or when no events are waiting, it waits three seconds before
 * checking again.
 */
using System;
using BravaTix.Log;
using Utility;
using BravaTix.Communication;
using BravaTix.Common;
using System.Threading;
using BravaTix.StorageControl;
using System.Management;
using Constants;

namespace BravaTix.AddinMonitor
{
    class AddinEventForwarder
    {
        /// <summary>
        /// The static constructor runs once per process, so only one sender thread is started. A
        /// failure to create or start it is only logged.
        /// </summary>
        static AddinEventForwarder()
        {
            try
            {

                Thread sendThread = new Thread(SendProcessedAuditData);
                sendThread.Start();

            }
            catch (Exception ex)
            {
                Logger.Endpoint.ErrorFormat("AddinEventForwarder Exception: {0}", ex);
            }
        }

        /// <summary>
        /// This method only logs, but calling it is enough to run the static constructor and start
        /// the thread.
        /// </summary>
        public static void Initialize()
        {
            Logger.Endpoint.InfoFormat("AddinEventForwarder Started...");
        }

        /// <summary>
        ///  Thread created at startup.
        ///  Sends the collected addin events to the server.
        /// </summary>
        public static void SendProcessedAuditData()
        {
            // Thread alive till the agent process is killed.
            while (true)
            {
                try
                {

                    if (Communication.Messenger.Out.IsChannelAlive && ConfigurationManager.isEndpointEnabled)
                    {

                        String message = AddinEventProcessor.GetEvents();
                        if (message != null)
                        {
                            Communication.Messenger.Out.SendMessage(AgentToServerMsgType.FILE_CLASSIFICATION, message);
                            Logger.Endpoint.InfoFormat("file classification message: {0}", message);
                            // Re-checking after the send catches a channel that went down during
                            // it. In that case the message is dumped to file rather than dropped.
                            if (!Communication.Messenger.Out.IsChannelAlive)
                            {
                                Logger.Endpoint.ErrorFormat("EXCEPTION :: Addin Event data can't be sent to FapServer, dumping to file...");
                                AddinEventProcessor.DumpEvent(message);
                            }
                        }
                        else
                        {
                            // After a successful send the loop goes round again without pausing,
                            // so waiting events are sent back to back.
                            Thread.Sleep(3 * 1000);
                        }
                    }
                    else
                    {
                        Thread.Sleep(3 * 1000);
                    }
                }
                catch (Exception e)
                {
                    Logger.Endpoint.ErrorFormat("Exception in SendProcessedAuditData : " + e);
                }
            }
        }

    }
}
