/*
 * Buffers events delivered by native callbacks, one listener instance each, and spills them to
 * disk when memory fills. Each instance keeps its own event queue. When that queue reaches 1000
 * events, the batch is turned into JSON strings and written as RawEventDump_N.txt, and the path
 * goes into a file queue shared by all instances. Each instance registers with EventProcessor once
 * per batch. Buffered events are pulled through GetEvents, and spilled batches through
 * GetFileEvents, one file per call. The static constructor reloads dumps from earlier runs before
 * initializing EventProcessor and EventForwarder, so pending files are queued by the time
 * processing starts.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Utility;
using Utility.Helpers;
using Utility.ProcessMonitor;
using Agent.Reports.Exclude;
using Agent.StartUp;
using Agent.Log;

namespace Agent.ProcessMonitor
{
	public class EventListener
	{
		/// <summary>
		/// Paths of dump files waiting to be processed, shared by every listener and guarded by
		/// syncFileQueue.
		/// </summary>
		private static volatile Queue<string> fileQueue = new Queue<string>();
		
		private static readonly object syncFileQueue = new object();

		private static readonly object syncRawFileCounter = new object();
		
		/// <summary>
		/// The last dump suffix handed out. Outside the static constructor it changes only through
		/// GetNextFileCount.
		/// </summary>
		private static long rawFileCounter = 0;
		
		/// <summary>
		/// True while this instance has a batch registered with EventProcessor. GetEvents clears
		/// it, so the next event registers again.
		/// </summary>
		private volatile bool _IsDataAvailableInEvtQ;
		
		/// <summary>
		/// Set when a path is queued and cleared when the file queue empties, so callers can poll
		/// IsFileDataAvailableForProcessing without locking.
		/// </summary>
		private static volatile bool _IsDataAvailableInFileQ = false;
		
		public bool IsDataAvailableForProcessing
		{
			get { return this._IsDataAvailableInEvtQ; }
		}
		
		public static bool IsFileDataAvailableForProcessing
		{
			get { return _IsDataAvailableInFileQ; }
		}
		
		public uint ObjectID;

		private static long rawEventDumpSize = 0L;
		
		/// <summary>
		/// Once dump files total 2 GiB, further spills are logged and not written.
		/// </summary>
		private static long rawEventDumpSizeThreshold = 2147483648L; //2048MB == 2147483648

		private static readonly object syncRawEventDumpFileRW = new object();


		static EventListener()
		{
			//if folder does not exist, create it at first time installation of agent
			if (!Directory.Exists("..\\RawEventDump\\"))
			{
				Directory.CreateDirectory("..\\RawEventDump\\");
			}
			else
			{
				LoadRawEventDump();
			}

			EventProcessor.Initialize();
			EventForwarder.Initialize();
		}
		
		private Queue<Event> evtQueue = new Queue<Event>();

		private readonly object syncEvtQueue = new object();
		
		#region Constructor
		public EventListener(uint threadID)
		{			
			this.ObjectID = threadID;
		}
		#endregion
		
		/// <summary>
		/// Increments before reading under the lock, so concurrent dumps from different listeners
		/// get distinct suffixes.
		/// </summary>
		private static long GetNextFileCount()
		{
			long fileCounter = 0;
			lock(syncRawFileCounter)
			{
				rawFileCounter++;
				fileCounter = rawFileCounter;
			}
			return fileCounter;
		}

		#region Native DLL Callback methods
		public int EventCallback(Hashtable eventMap)
		{
			try
			{
				Event tempEvent = new Event(eventMap);
				bool isEventFiltered = false;
				bool isFolderExcluded = false;

				// An event is queued only when the checks return true. On an endpoint either check
				// counts, otherwise only the configured-folder check, and every other event is
				// dropped here.
				if (StartUp.Initializer.isEndpoint)
				{
					isFolderExcluded = ExcludeConf.IsConfiguredFolder(tempEvent);
					isEventFiltered = ExcludeConf.IsPasteEvent(tempEvent) || isFolderExcluded;
				}
				else
				{
					isFolderExcluded = ExcludeConf.IsConfiguredFolder(tempEvent);
					isEventFiltered = isFolderExcluded;
				}

				if (isEventFiltered)
				{
					AddEventToQueue(tempEvent);
				}
			}
			catch(Exception exc)
			{
				Logger.Event.ErrorFormat("Exception in EventCallback: " + JsonAPI.HashtableToJson(eventMap) + "\n" + exc.Message);
			}
			return 50;
		}
		
		/// <summary>
		/// This method will be used to receive callbacks from Native dlls
		/// These DLLs will make call to this method through Marshalling
		/// </summary>
		/// <param name="eventJSONString">
		/// Event data in JSON string
		/// </param>		
		public int EventCallbackFromNative(string eventJSONString)
		{
			try
			{
				// Every backslash is doubled before parsing, so a bare path such as C:\dir inside
				// the string becomes the valid JSON escape C:\\dir.
				Hashtable eventMap = JsonAPI.JsonToHashtable(eventJSONString.Replace("\\", "\\\\"));
				EventCallback(eventMap);
			}
			catch (Exception exc)
			{
				Logger.Event.ErrorFormat("Exception in EventCallbackFromNative : " 
					+ eventJSONString + "\n" + exc.Message);
			}
			return 50;
		}
		#endregion
		
		public void AddEventToQueue(Event evt)
		{
			bool flagDumpEvent = false;
			Queue<string> _evtQueue = null;
			
			lock (syncEvtQueue)
			{
				try
				{
					this.evtQueue.Enqueue(evt);
					
					// At 1000 events the whole queue is turned into JSON strings under the lock.
					// The file write happens after the lock is released, so other callbacks aren't
					// held up by disk I/O.
					if (this.evtQueue.Count >= 1000)
					{
						flagDumpEvent = true;
						_evtQueue = new Queue<string>();
						
						while (this.evtQueue.Count != 0)
						{
							_evtQueue.Enqueue(JsonAPI.HashtableToJsonString(this.evtQueue.Dequeue().eventMap));
						}
						
						this.evtQueue = new Queue<Event>();
					}
					
					// Registers only on the change from false to true, so EventProcessor is told
					// once per batch however many events arrive before it calls GetEvents.
					if (this._IsDataAvailableInEvtQ == false)
					{
						this._IsDataAvailableInEvtQ = true;
						
						EventProcessor.RegisterForEventProcessing(this);
					}
				}
				catch (Exception exc)
				{
					Logger.Event.ErrorFormat("EXCEPTION :: EventListener.AddEventToQueue :: {0}", exc);
				}
			}

			if (flagDumpEvent && _evtQueue != null)
			{
				EventListener.DumpEvent(_evtQueue);
			}
		}
		
		private static void LoadRawEventDump()
		{
			try
			{
				//Retrieve ListOfEventFiles
				FileData[] listOfEventFiles;
				lock(syncRawEventDumpFileRW)
				{
					listOfEventFiles = FastDirectoryEnumerator.GetFiles("..\\RawEventDump\\", "RawEventDump_*", SearchOption.TopDirectoryOnly);
				}
				
				//Sort OldestEventFiles First
				Array.Sort(listOfEventFiles, (a,b)=>(a.CreationTime).CompareTo(b.CreationTime));
				
				//LoadFiles
				foreach (FileData file in listOfEventFiles)
				{
					try
					{
						// Zero-length files hold no events, so they are deleted instead of queued.
						if (file.Size > 0)
						{
							int crIndex = file.Name.LastIndexOf("_") + 1;
							int exIndex = file.Name.LastIndexOf(".");
							
							long fileCount = Convert.ToInt64(file.Name.Substring(crIndex, exIndex - crIndex));

							if (rawFileCounter < fileCount)
							{
								rawFileCounter = fileCount;
							}
							rawEventDumpSize += file.Size;

							AddFileToQueue(file.Path);							
							
							Logger.Event.InfoFormat("## ADDING RawEventDump File :: '{0}'", file.Path);
						}
						else
						{
							Logger.Event.InfoFormat("##Deleting 0kb RawEventDump File :: '{0}'", file.Path);
							FileAPI.DeleteFile(file.Path);
						}
					}
					catch (Exception exc)
					{
						Logger.Event.ErrorFormat("EXCEPTION :: EventListener.LoadRawEventDump :: {0}", exc);
					}
				}

				// Called only to advance the counter. With files 3 and 9 on disk the counter goes
				// from 9 to 10, so the first new dump is RawEventDump_11.txt, and with no files it
				// is RawEventDump_2.txt.
				GetNextFileCount();

				Logger.Event.InfoFormat("# LOADING {0} RawEventDump Files of size {1}...", listOfEventFiles.Length, rawEventDumpSize);
			}
			catch (Exception exc)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.LoadRawEventDump :: {0}", exc);
			}
		}
		
		public static void DumpEvent(Queue<string> evtQueue)
		{
			try
			{
				// The cap is checked before the write, so one dump can take the total past it.
				if (rawEventDumpSize < rawEventDumpSizeThreshold)
				{					
					// The file holds a JSON array whose elements are the event JSON strings
					// themselves, and GetFileEvents undoes both layers.
					string eventSnapShot = JsonConvert.SerializeObject(evtQueue, Newtonsoft.Json.Formatting.Indented);

					long fileCount = GetNextFileCount();

					string filePath = "..\\RawEventDump\\" + "RawEventDump_" + fileCount + ".txt";
					
					bool isWriteSuccessful = false;
					lock(syncRawEventDumpFileRW)
					{
						isWriteSuccessful = FileAPI.CreateOrOverwriteFile(filePath, eventSnapShot);
					}
					
					if(isWriteSuccessful)
					{
						Logger.Event.InfoFormat("## DUMPING " + evtQueue.Count + " raw events into '" + filePath + "'" );
						// The size is added and the path queued only after a successful write. A
						// failed write still uses up its suffix.
						rawEventDumpSize += new FileInfo(filePath).Length;
						
						AddFileToQueue(filePath);
					}
					else
					{
						Logger.Event.ErrorFormat("EXCEPTION :: EventListener.DumpEvent :: Failed to dump '{0}'", filePath);
					}

					evtQueue = new Queue<string>();					
				}
				else
				{
					Logger.Default.ErrorFormat("rawEventDumpSize {0} is greater than rawEventDumpSizeThreshold {1}", 
					                           rawEventDumpSize, rawEventDumpSizeThreshold);
				}
			}
			catch (Exception exc)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.DumpEvent :: {0}", exc);
			}
		}
		
		private static void AddFileToQueue(string fileName)
		{
			lock(syncFileQueue)
			{
				fileQueue.Enqueue(fileName);
			}
			_IsDataAvailableInFileQ = true;
		}
		
		private static string GetFileFromQueue()
		{
			string evtFile = null;
			try
			{
				lock(syncFileQueue)
				{
					if (fileQueue.Count > 0)
					{
						evtFile = fileQueue.Dequeue();
					}

					// Cleared in the same lock as the dequeue, so the flag goes false only when no
					// path is left.
					if (fileQueue.Count == 0)
					{
						_IsDataAvailableInFileQ = false;
					}
				}
			}
			catch (Exception exc)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetFileFromQueue :: {0}", exc);
			}
			return evtFile;
		}

		public Queue<Event> GetEvents()
		{
			Queue<Event> tempQ = null;
			
			try
			{
				lock (syncEvtQueue)
				{
					// Swaps in a new queue so the caller owns the returned batch, which may be
					// empty.
					tempQ = this.evtQueue;
					this.evtQueue = new Queue<Event>();
					
					this._IsDataAvailableInEvtQ = false;

					Logger.Event.InfoFormat("## SENDING raw events to EventProcessor, ObjectID [{0}], Count [{1}] ", 
					                       this.ObjectID, tempQ.Count);
				}
			}
			catch (Exception exc)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetEvents :: {0}", exc);
			}
			
			return tempQ;
		}
		
		public static Queue<Event> GetFileEvents()
		{
			string evtFile = null;
			Queue<string> _tempQ = null;
			// Starts empty and is returned as is when no dump file is pending, so this method
			// never returns null.
			Queue<Event> tempQ = new Queue<Event>();
			
			try
			{
				evtFile = EventListener.GetFileFromQueue();
				
				if (evtFile != null)
				{
					_tempQ = JsonAPI.JsonArrayToStringQueue(FileAPI.GetFileAsString(evtFile));
					
					foreach (string _evt in _tempQ)
					{
						Event evt = new Event(JsonAPI.JsonToHashtable(_evt));
						tempQ.Enqueue(evt);
					}

					FileInfo fileInfo = new FileInfo(evtFile);
					// The file's size comes off the running total before the file is deleted.
					rawEventDumpSize -= fileInfo.Length;

					Logger.Event.InfoFormat("## SENDING RawDumpFile to EventProcessor, Count [{0}], File : '{1}'", _tempQ.Count, evtFile);
					FileAPI.DeleteFile(evtFile);
				}
			}
			catch (Exception exc)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetFileEvents :: {0}", exc);
			}
			
			return tempQ;
		}
	}
}
