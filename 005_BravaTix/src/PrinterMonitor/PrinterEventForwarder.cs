using System;
using System.Management;
using System.Threading;
using BravaTix.Communication;
using BravaTix.Log;
using Constants;
using Newtonsoft.Json;
using Utility;

namespace BravaTix.PrinterMonitor
{
    class PrinterEventForwarder
	{
		/// <summary>
		/// The sender thread starts on first use of the class and is not a background thread, so it
		/// keeps running for the life of the process.
		/// </summary>
		static PrinterEventForwarder()
		{
			try
			{
				Thread thread = new Thread(new ThreadStart(SendProcessedPrinterData));

				thread.Start();
			}
			catch (Exception ex)
			{
				// Log this exception
				Logger.Endpoint.ErrorFormat("PrinterEventForwarder Exception: {0}", ex);
			}
		}

		public static void Initialize()
		{
			// Log the status that printDriver service is new started.
			Logger.Endpoint.ErrorFormat("PrinterEventForwarder Started...");
		}

		/// <summary>
		/// Sends one batch per pass: each dumped file first, then live events. It sleeps 3 seconds
		/// only when idle or disconnected.
		/// </summary>
		public static void SendProcessedPrinterData()
		{

			while (true) 
			{

				try
				{
					if (Messenger.Out.IsChannelAlive)
					{
						String printEvent = PrinterEventListener.GetEvents();

						//send event if there is an event
						if (printEvent != null)
						{
							//write to the server
							Messenger.Out.SendMessage(AgentToServerMsgType.PrinterDriverEvent, printEvent);

                            Logger.Endpoint.InfoFormat("printer message: {0}", printEvent);
							//failed to sent event (err: mainly due to messenger channel down)
							if (!Messenger.Out.IsChannelAlive)
							{
								Logger.Endpoint.ErrorFormat("EXCEPTION :: Addin Event data can't be sent to FapServer, dumping to file...");
								//dump it in a file
								PrinterEventListener.DumpEvent(printEvent);
							}
						}
						else
						{
							Thread.Sleep(3 * 1000);
						}
					}
					else
					{
						Thread.Sleep(3 * 1000);
					}
				}
				catch (Exception ex)
				{
					// Errors are logged and the loop keeps going, so one bad event does not stop
					// forwarding.
					Logger.Endpoint.ErrorFormat("Exception in SendProcessedAuditData : " + ex);
				}
			}//while
		}

	}
}
