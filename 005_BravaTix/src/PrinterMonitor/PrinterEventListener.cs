/*
 * Buffers printer events that could not be sent and hands them back for sending. DumpEvent writes
 * each event to its own numbered file in a PrinterDump folder next to the base directory and
 * queues that path. GetEvents, while the outgoing channel is alive, returns the text of the oldest
 * queued file and deletes the file, or else reads the monitor's live queue. Initialize should run
 * first, so that the folder exists and the files left from an earlier run are queued with the
 * counter moved past them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using Utility;
using BravaTix.Communication;
using BravaTix.Log;

namespace BravaTix.PrinterMonitor
{
	class PrinterEventListener
	{
		/// <summary>
		/// Held while dump files are written, deleted or listed.
		/// </summary>
		private static object syncEventDumpFileRW = new object();
		private static object syncFilesToBeSent = new object();

		/// <summary>
		/// The suffix for the next dump file name; DumpEvent raises it under syncEventDumpFileRW
		/// and LoadPrinterDump raises it at start-up.
		/// </summary>
		private static long filesTobeSentCounter = 0;

		/// <summary>
		/// Full paths of dump files waiting to be resent, oldest first, guarded by
		/// syncFilesToBeSent.
		/// </summary>
		private static Queue<string> filesTobeSent = new Queue<string>();
		private static Queue<string> printerEvent = new Queue<string>();

		public static void Initialize()
		{
			string dumpPath = AppDomain.CurrentDomain.BaseDirectory;
			// Adds the separator so that ..\PrinterDump\ joins correctly; DumpEvent builds its
			// paths without this check.
			if (!dumpPath.EndsWith("\\"))
				dumpPath += "\\";

			dumpPath += "..\\PrinterDump\\";

			if (Directory.Exists(dumpPath))
			{
				//load the dumped files
				LoadPrinterDump(dumpPath);
			}
			else
			{
				// A new folder has no dumps, so loading is skipped.
				System.IO.Directory.CreateDirectory(dumpPath);
			}
		}

		public static String GetEvents()
		{
			bool eventLoaded = false;
			string firstFile = null;
			String Events = null;

			try
			{
				if (Messenger.Out.IsChannelAlive)
				{
					lock (syncFilesToBeSent)
					{
						if (filesTobeSent.Count > 0)
						{
							firstFile = filesTobeSent.Dequeue();
							eventLoaded = true;
						}
					}

					// A queued dump file takes priority, and the live printer queue is read only
					// when no file is waiting.
					if ((eventLoaded) && (firstFile!=null))
					{
						//read the file as string
						Events = FileAPI.GetFileAsString(firstFile);

						//delete the first file only after processing it
						lock (syncEventDumpFileRW)
						{
							FileAPI.DeleteFile(firstFile);
						}//lock streamRW
					}//if eventloaded
					else
					{
						//get all the printer log events that might help to find some information on the computer
						Events = PrinterEventMonitor.EmptyPrinterQueue();

					}
				}//if  Messenger.Out.IsChannelAlive
				else
				{
					Logger.Endpoint.ErrorFormat("PrinterEventListener.GetEvents :: Messenger.Out is not alive!!");
				}

			}
			
			catch (Exception ex)
			{
				Logger.Endpoint.ErrorFormat(ex.StackTrace);
			}

			// Null when the channel is down or an exception was caught.
			return Events;
		}


		private static void AddFileToQueue(string fileName)
		{
			lock (syncFilesToBeSent)
			{
				filesTobeSent.Enqueue(fileName);
			}
		}

		public static void DumpEvent(String eventJsonStr)
		{
			lock (syncEventDumpFileRW)
			{
				// With the counter at 4, the event goes to PrinterEventDump_4.txt and the counter
				// becomes 5; a failed write leaves the counter as it was, so the next dump reuses
				// that name.
				string fileName = AppDomain.CurrentDomain.BaseDirectory +
					"..\\PrinterDump\\" + "PrinterEventDump_" + filesTobeSentCounter + ".txt";

				if (FileAPI.CreateOrOverwriteFile(fileName, eventJsonStr))
				{
					Logger.Endpoint.InfoFormat("## DUMPING PrinterData into file '{0}'", fileName);

					// Takes syncFilesToBeSent while syncEventDumpFileRW is held; keep this order
					// wherever both locks are needed.
					AddFileToQueue(fileName);
					filesTobeSentCounter++;
				}
				else
					Logger.Endpoint.ErrorFormat("EXCEPTION :: Failed to dump file '{0}'", fileName);
			}
		}


		public static void LoadPrinterDump(string dumpPath)
		{
			FileSystemInfo[] fileinfo;

			lock (syncEventDumpFileRW)
			{
				DirectoryInfo dirInfo = new DirectoryInfo(dumpPath);
				fileinfo = dirInfo.GetFileSystemInfos("PrinterEventDump_*");

				// Sorting by creation time queues the oldest files first, so resent events keep
				// the order in which they were dumped.
				Array.Sort(fileinfo, (a, b) => a.CreationTime.CompareTo(b.CreationTime));
                
				Logger.Endpoint.InfoFormat("# LOADING {0} AddInDump Files...", fileinfo.Length);
			}//lock 

			foreach (FileSystemInfo dumpFile in fileinfo)
			{
				try
				{

					//PrinterEventListener.PrinterEventDump_0.txt

					int start = dumpFile.Name.LastIndexOf("_") + 1;
					int end = dumpFile.Name.LastIndexOf(".");
					// The suffix between the last underscore and the last dot is parsed, so
					// PrinterEventDump_12.txt gives 12; a name that fails to parse is logged and
					// not queued. The highest suffix is kept and raised by one after the loop, so
					// new dumps do not overwrite the loaded files.
					long fileCounter = Convert.ToInt64(dumpFile.Name.Substring(start, end - start));

					//determine the largest suffix count
					if (filesTobeSentCounter < fileCounter)
						filesTobeSentCounter = fileCounter;

					AddFileToQueue(dumpFile.FullName);

					Logger.Endpoint.InfoFormat("## ADDING AddInDump File :: '{0}'", dumpFile.FullName);
				}
				catch (Exception ex)
				{
					Logger.Endpoint.ErrorFormat("EXCEPTION :: AddInDump.LoadEventsFromFile :: {0}", ex);
				}

			}//for every file load all events

			//we need to continue from where we left, so setting a file counter 
			filesTobeSentCounter++;
		}
	}
}
