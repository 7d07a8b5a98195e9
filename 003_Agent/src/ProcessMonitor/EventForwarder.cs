/*
 * Background sender that drains processed audit events to the server. The static constructor
 * starts the loop thread once, on first use of the class. Each pass takes the next data string
 * from EventProcessor.GetEvents and sends it as ENDPOINT_REPORTS or AGENT_REPORTS, depending on
 * Initializer.isEndpoint. If the channel is not alive after the send, the data is written to a
 * file by DumpEvent.
 */
using System;
using System.Threading;
using Agent.Communication;
using Agent.Log;
using Agent.Reports;
using Agent.StartUp;
using Newtonsoft.Json;
using Utility;

namespace Agent.ProcessMonitor
{
    public class EventForwarder
    {
        static EventForwarder()
        {
            try
            {
                Thread sendThread;
                sendThread = new Thread(SendProcessedAuditData);
                sendThread.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// The body only logs; the call matters because it runs the static constructor first, which
        /// starts the sender thread.
        /// </summary>
        public static void Initialize()
        {
            Console.WriteLine("EventForwarder Started...");
        }

        public static void SendProcessedAuditData()
        {
            while (true)
            {
                try
                {
                    string data = EventProcessor.GetEvents();
                    if (data != null)
                    {
                        Console.WriteLine("-------------->");
                        if (Initializer.isEndpoint)
                        {
                            Messenger.Out.SendMessage(Constants.AgentToServerMsgType.ENDPOINT_REPORTS, data);
                        }
						else
						{
							Messenger.Out.SendMessage(Constants.AgentToServerMsgType.AGENT_REPORTS, data);
						}

						if (!Messenger.Out.IsChannelAlive)
						{
							Logger.Event.ErrorFormat("EXCEPTION :: Event data can't be sent to FapServer, dumping to file...");
							EventProcessor.DumpEvent(data);
						}
                    }
                    else
                    {
                        // Sleeps only when nothing is waiting, so the loop sends back to back
                        // while data keeps arriving.
                        Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception in SendProcessedAuditData : " + ex);
                }
            }
        }
    }
}
