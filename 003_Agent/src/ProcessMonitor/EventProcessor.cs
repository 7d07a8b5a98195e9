/*
 * Runs a single background worker that pulls file-activity events from registered listeners and
 * filters them through PreProcessor, AuditAction and EventCorrelator. Each event that survives is
 * matched against the audit, alert (non-endpoint only) and incident report profiles. Matched
 * events are grouped in memory by server ID; when a server's batch reaches the collection
 * threshold it is serialized to JSON, written to a numbered file under ..\EventDump, and the
 * file's path is queued. GetEvents hands out one payload per call while the messenger channel is
 * alive, taking dump files first and in-memory batches after. The static constructor sets
 * everything up and starts the worker, so the first access to any static member, such as
 * Initialize, starts processing.
 */
namespace Agent.ProcessMonitor
{
    #region

	using Constants;
    using Agent.Log;
	using Agent.Reports;
	using Agent.StartUp;
	using Newtonsoft.Json;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Threading;
	using Utility;
	using Utility.ProcessMonitor;
	using Utility.Helpers;
    using Agent.Common;
    using Agent.Reports.AuditReport;
    using Agent.Reports.Incident;
    using Utility.LocalPolicy;
    using Utility.RootTerminal;
    using Agent.Reports.Exclude;
    using System.Threading.Tasks;
    
	#endregion

    /// <summary>
    /// All state is static except eventQueue, which belongs to the worker instance created in the
    /// static constructor; the static public methods can be called from any thread and are guarded
    /// by the sync objects below.
    /// </summary>
    public class EventProcessor
    {
		/// <summary>
		/// Number of worker threads the static constructor starts; each gets its own EventProcessor
		/// instance and so its own eventQueue.
		/// </summary>
		private static readonly int maxThreadCount = 1;

        private static Object usbEvent = new Object();

        /// <summary>
        /// Batch currently drained by ProcessEvents; it is replaced wholesale by whatever a
        /// listener returns and is touched only by the worker thread.
        /// </summary>
        private Queue<Event> eventQueue = new Queue<Event>();

        /// <summary>
        /// Snapshots keyed by profile ID, copied from ReportProfileManager in the static
        /// constructor and by UpdateProfiles; values are cast to ReportProfile when matching.
        /// AlertProfiles stays null on endpoints, where the worker never asks for alerts.
        /// </summary>
        private static Dictionary<Int64, Object> AuditProfiles = null;
        private static Dictionary<Int64, Object> AlertProfiles = null;
        private static Dictionary<Int64, Object> IncidentProfiles = null;

        /// <summary>
        /// Guards dump-file creation, listing and deletion together with the eventDumpSize updates
        /// made alongside them.
        /// </summary>
        private static Object syncEventDumpFileRW = new Object();

        /// <summary>
        /// Pending matched events per server ID, each list holding eventMap tables; read and
        /// written only under syncEventDataStoreRW.
        /// </summary>
        private static Dictionary<Int64, System.Collections.ArrayList> eventDataTable = new Dictionary<Int64, System.Collections.ArrayList>();
        private static Object syncEventDataStoreRW = new Object();

        /// <summary>
        /// Number used in the next dump file name, EventDump_&lt;n&gt;.txt; after startup it is one
        /// above the highest number found on disk, so new files do not overwrite queued ones.
        /// </summary>
        private static long filesTobeSentCounter = 0;
        /// <summary>
        /// Paths of dump files awaiting delivery, in the order they were queued; GetEvents dequeues
        /// one per call.
        /// </summary>
        private static Queue<String> filesTobeSent = new Queue<String>();
        /// <summary>
        /// Listeners with pending data, served in turn by the worker; a listener that still has
        /// data after being read goes back to the end.
        /// </summary>
        private static Queue<EventListener> listenerQueue = new Queue<EventListener>();

        private static readonly Object syncFilesToBeSent = new Object();

        private static readonly Object syncListenerQueue = new Object();

        /// <summary>
        /// Events per server held in memory before a batch is written to disk: 100 here, raised to
        /// 400 on endpoints by the static constructor.
        /// </summary>
        private static int eventCollectionThreshold = 100;//per server
        /// <summary>
        /// Milliseconds the worker sleeps when no listener has events: 2000, or 20000 on endpoints;
        /// a static readonly field may still be assigned in the static constructor.
        /// </summary>
        private static readonly int eventCollectionSleepTime = 2000;
        /// <summary>
        /// Running byte total of dump files on disk; DumpEvent writes nothing more once it reaches
        /// eventDumpSizeThreshold.
        /// </summary>
        private static long eventDumpSize = 0;
        private static long eventDumpSizeThreshold = 2147483648;//2GB

        #region Constructor
        /// <summary>
        /// Runs once, before the first use of any static member. Dump files already on disk are
        /// reloaded before profiles are read and the worker starts, so older files stay ahead of
        /// newly written ones. Any exception is written to the console and skips the rest of the
        /// setup; for example, no worker thread starts if profile loading throws.
        /// </summary>
        static EventProcessor()
        {
            try
            {
                if (Initializer.isEndpoint)
                {
                    eventCollectionThreshold = 400;
                    eventCollectionSleepTime = 20000;
                }

                // The relative path resolves against the process's current directory, so every
                // dump path in this class depends on it.
                if (!System.IO.Directory.Exists("..\\EventDump\\"))
                {
                    System.IO.Directory.CreateDirectory("..\\EventDump\\");
                }
                else
                {
                    LoadEventDump();
                }

                AuditProfiles = new Dictionary<Int64, Object>(Reports.ReportProfileManager.Audit.GetProfiles());
                if (!Initializer.isEndpoint)
                    AlertProfiles = new Dictionary<Int64, Object>(Reports.ReportProfileManager.Alert.GetProfiles());
                IncidentProfiles = new Dictionary<Int64, Object>(Reports.ReportProfileManager.FileAuditIncident.GetProfiles());

                for (int index = 0; index < maxThreadCount; index++)
                {
                    // Each thread runs ProcessEvents on a fresh instance, which gives it a private
                    // eventQueue.
                    Thread thread = new Thread(new EventProcessor().ProcessEvents);
                    thread.Start();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        #endregion Constructor

        /// <summary>
        /// Replaces each profile dictionary with a new copy instead of changing it in place, so a
        /// worker already enumerating the old dictionary finishes on that snapshot.
        /// </summary>
        public static void UpdateProfiles()
        {
			AuditProfiles = new Dictionary<Int64, Object>(Reports.ReportProfileManager.Audit.GetProfiles());
            if (!Initializer.isEndpoint)
                AlertProfiles = new Dictionary<Int64, Object>(Reports.ReportProfileManager.Alert.GetProfiles());
            IncidentProfiles = new Dictionary<Int64, Object>(Reports.ReportProfileManager.FileAuditIncident.GetProfiles());
        }

        /// <summary>
        /// Adds the listener to the queue unless it is already there, so a listener that signals
        /// repeatedly still holds only one slot.
        /// </summary>
        public static void RegisterForEventProcessing(EventListener eventListenerObject)
        {
            lock (syncListenerQueue)
            {
                if (!listenerQueue.Contains(eventListenerObject))
                {
                    listenerQueue.Enqueue(eventListenerObject);
                    Logger.Event.InfoFormat("Listener [{0}] REGISTERED for event processing", eventListenerObject.ObjectID);
                }
            }
        }

        /// <summary>
        /// Appends the event's map to the server's batch, creating the batch on first use. When the
        /// batch reaches eventCollectionThreshold (for example the 100th event for a server on a
        /// non-endpoint), it is written to disk under the same lock and replaced by an empty list,
        /// so GetEvents never returns a batch that was also dumped.
        /// </summary>
        private static void AddEventToAuditDataList(Event evt, Int64 serverID)
        {
            lock (syncEventDataStoreRW)
            {
                ArrayList auditData;
                if (!eventDataTable.ContainsKey(serverID))
                {
                    auditData = new ArrayList();
                    eventDataTable[serverID] = auditData;
                }
                else
                {
                    auditData = eventDataTable[serverID];
                }
                
                auditData.Add(evt.eventMap);
                if (auditData.Count >= eventCollectionThreshold)
                {
                    DumpEvent(serverID, auditData);
                    auditData = new ArrayList();
                    eventDataTable[serverID] = auditData;
                }
            }
        }

        /// <summary>
        /// Rebuilds the delivery queue from dump files left on disk, queuing them oldest first by
        /// creation time. The number between the last '_' and the last '.' of each name raises
        /// filesTobeSentCounter; EventDump_3.txt and EventDump_7.txt leave it at 8 after the final
        /// increment. A name that does not parse is logged and neither counted in eventDumpSize nor
        /// queued.
        /// </summary>
        private static void LoadEventDump()
        {
            try
            {
                FileData[] files;
                lock (syncEventDumpFileRW)
                {
                    files = FastDirectoryEnumerator.GetFiles("..\\EventDump\\", "EventDump_*", System.IO.SearchOption.TopDirectoryOnly);
                }
                Array.Sort(files, delegate(FileData a, FileData b)
                {
                    return a.CreationTime.CompareTo(b.CreationTime);
                });
                foreach (FileData file in files)
                {
                    try
                    {
                        int start = file.Name.LastIndexOf("_") + 1;
                        int end = file.Name.LastIndexOf(".");
                        Int64 fileNumber = Convert.ToInt64(file.Name.Substring(start, end - start));
                        if (filesTobeSentCounter < fileNumber)
                        {
                            filesTobeSentCounter = fileNumber;
                        }
                        eventDumpSize += file.Size;
                        AddFileToQueue(file.Path);
                        Logger.Event.InfoFormat("## ADDING EventDump File :: '{0}'", file.Path);
                    }
                    catch (Exception e)
                    {
                        Logger.Event.ErrorFormat("EXCEPTION :: EventProcessor.LoadEventsFromFile :: {0}", e);
                    }
                }
                // Moves one past the highest number found; with no files the counter goes from 0
                // to 1.
                filesTobeSentCounter++;
                Logger.Event.InfoFormat("# LOADING {0} EventDump Files of size {1}...", files.Length, eventDumpSize);
            }
            catch (Exception e)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: EventProcessor.LoadEventDump :: {0}", e);
            }
        }

        /// <summary>
        /// Writes one JSON payload to the next numbered dump file and queues the file's path. Once
        /// eventDumpSize has reached 2147483648 bytes the payload is only logged and not written.
        /// The counter advances only after a successful write, so after a failed write the next
        /// call uses the same file name.
        /// </summary>
        public static void DumpEvent(String eventJsonStr)
        {
            try
            {
                if (eventDumpSize < eventDumpSizeThreshold)
                {
                    String filePath = "..\\EventDump\\EventDump_" + filesTobeSentCounter + ".txt";

                    Boolean fileDumped = false;
                    lock (syncEventDumpFileRW)
                    {
                        fileDumped = FileAPI.CreateOrOverwriteFile(filePath, eventJsonStr);
                    }
                    if (fileDumped)
                    {
                        AddFileToQueue(filePath);
                        // The size is read from the written file rather than taken from the
                        // string, so it counts the bytes actually on disk.
                        Int64 fileSize = new System.IO.FileInfo(filePath).Length;
                        lock (syncEventDumpFileRW) { eventDumpSize += fileSize; }
                        Logger.Event.InfoFormat("## DUMPING EventData into file '{0}' of size {1}", filePath, fileSize);
                        filesTobeSentCounter++;
                    }
                    else
                    {
                        Logger.Event.ErrorFormat("EXCEPTION :: Failed to dump file '{0}'", filePath);
                    }
                }
                else
                {
                    Logger.Default.ErrorFormat("eventDumpSize {0} is greater than {1}", eventDumpSize, eventDumpSizeThreshold);
                }
            }
            catch (Exception e)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: DumpEvent(eventJsonStr) '{0}'", e);
            }
        }

        /// <summary>
        /// Wraps a server's batch in Meta_Data (SERVER_ID, isEndpoint) and Report_Data, then dumps
        /// it as JSON. On endpoints Report_Data nests the list under ProfileEvent with ProfileType
        /// FileAudit; on other machines Report_Data is the list itself. GetEvents builds the same
        /// shape for in-memory batches, so both delivery paths give identical payloads.
        /// </summary>
        public static void DumpEvent(Int64 serverID, ArrayList auditData)
        {
            try
            {
                Hashtable outputData = new Hashtable();

                Hashtable metaData = new Hashtable();
                metaData.Add("SERVER_ID", serverID);
                metaData.Add("isEndpoint", Initializer.isEndpoint);
                if (Initializer.isEndpoint)
                {
                    Hashtable reportData = new Hashtable();
                    reportData.Add("ProfileType", "FileAudit");
                    reportData.Add("ProfileEvent", auditData);
                    outputData.Add("Report_Data", reportData);
                    outputData.Add("Meta_Data", metaData);
                }
                else
                {
                    outputData.Add("Report_Data", auditData);
                    outputData.Add("Meta_Data", metaData);
                }
                DumpEvent(JsonAPI.HashtableToJsonString(outputData));
            }
            catch (Exception e)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: DumpEvent(serverID,auditData) '{0}'", e);
            }
        }

        /// <summary>
        /// Every producer of the delivery queue goes through here, so the queue is only changed
        /// under syncFilesToBeSent.
        /// </summary>
        private static void AddFileToQueue(String fileName)
        {
            lock (syncFilesToBeSent)
            {
                filesTobeSent.Enqueue(fileName);
            }
        }

        #region Accessors
        /// <summary>
        /// Returns one JSON payload to send, or null when the messenger channel is down, nothing is
        /// pending, or an exception occurs. Queued dump files come first: a file is read, its size
        /// is subtracted from eventDumpSize, and it is deleted. Only when no file is queued is the
        /// first non-empty in-memory server batch serialized and removed from eventDataTable, so
        /// each call delivers at most one server's events.
        /// </summary>
        public static string GetEvents()
        {
            /*
             * check if file is present
             * if present, return contents of file and delete it
             * else return event list
             */
            Boolean eventFilePresent = false;
            String eventFileName = null;
            String returnEvent = null;
            ArrayList eventDataToBeSent = null;
            try
            {
                if(Agent.Communication.Messenger.Out.IsChannelAlive)
                {
                    lock (syncFilesToBeSent)
                    {
                        if (filesTobeSent.Count > 0)
                        {
                            // Dequeued under the lock but read outside it, so file I/O does not
                            // hold up AddFileToQueue.
                            eventFileName = filesTobeSent.Dequeue();
                            eventFilePresent = true;
                        }
                    }
                    if (eventFilePresent && eventFileName != null)
                    {
                        returnEvent = FileAPI.GetFileAsString(eventFileName);
                        Console.WriteLine("File to be sent : "+eventFileName);
                        lock (syncEventDumpFileRW)
                        {
                            // The length is read before deletion, which keeps the running total
                            // matched to what remains on disk.
                            System.IO.FileInfo dumpFileInfo = new System.IO.FileInfo(eventFileName);
                            eventDumpSize -= dumpFileInfo.Length;
                            FileAPI.DeleteFile(eventFileName);
                        }
                    }
                    else
                    {
                        lock (syncEventDataStoreRW)
                        {
                            Boolean dataFound = false;
                            Int64 sentServerID = 0;
                            // Stops at the first server with events; removal waits until after the
                            // loop because a Dictionary cannot be changed while it is being
                            // enumerated.
                            foreach (KeyValuePair<Int64, System.Collections.ArrayList> pair in eventDataTable)
                            {
                                System.Collections.ArrayList auditData = pair.Value;
                                if (auditData != null && auditData.Count > 0)
                                {
                                    eventDataToBeSent = auditData;
                                    Hashtable outputData = new Hashtable();

                                    Hashtable metaData = new Hashtable();
                                    metaData.Add("SERVER_ID", pair.Key);
                                    metaData.Add("isEndpoint", Initializer.isEndpoint);
                                    if (Initializer.isEndpoint)
                                    {
                                        Hashtable reportData = new Hashtable();
                                        reportData.Add("ProfileType", "FileAudit");
                                        reportData.Add("ProfileEvent", eventDataToBeSent);
                                        outputData.Add("Report_Data", reportData);
                                        outputData.Add("Meta_Data", metaData);
                                    }
                                    else
                                    {
                                        outputData.Add("Report_Data", eventDataToBeSent);
                                        outputData.Add("Meta_Data", metaData);
                                    }
                                    returnEvent = JsonAPI.HashtableToJsonString(outputData);
                                    Console.WriteLine("Data to be sent, Count : " + eventDataToBeSent.Count);
                                    sentServerID = pair.Key;
                                    dataFound = true;
                                    break;
                                }
                            }
                            if (dataFound)
                            {
                                eventDataTable.Remove(sentServerID);
                            }
                        }
                    }
                }
                else
                {
                    Logger.Event.InfoFormat("EventProcessor.GetEvents :: Messenger.Out is not alive!!");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("GetEvents exception:");
                Console.WriteLine(e.StackTrace);
            }
            return returnEvent;
        }
        #endregion Accessors

        public static void Initialize()
        {
            Console.WriteLine("Starting EventProcessor");
        }

        #region Private Methods
        /// <summary>
        /// Endless loop of the worker thread. It drains eventQueue and then refills it: a pending
        /// file-event batch from EventListener takes priority over the queued listeners, and when
        /// neither yields events it sleeps for eventCollectionSleepTime and tries again. An
        /// exception from a single event is logged and draining continues; any other exception is
        /// logged and the outer loop starts over.
        /// </summary>
        private void ProcessEvents()
        {
            while (true)
            {
                try
                {
                    while (eventQueue.Count > 0)
                    {
                        try
                        {
                            Utility.ProcessMonitor.Event currentEvent = eventQueue.Dequeue();
                            if (currentEvent != null)
                            {
                                Logger.Event.InfoFormat("#>> PROCESSING Event : {0}", Utility.JsonAPI.HashtableToJsonString(currentEvent.eventMap));
                                                               
                                // Events flagged as already processed skip PreProcessor, which
                                // otherwise normalizes paths, sets folder and source fields and
                                // applies exclusions.
                                if (currentEvent.alreadyProcessed() || PreProcessor.PreProcessEvent(currentEvent))
                                {
                                    Logger.Event.InfoFormat("valid");
                                    int validAction = 1;
                                    if (StartUp.Initializer.isEndpoint)
                                    {
                                        // On endpoints classification data is attached before
                                        // correlation, so it is present when profiles validate the
                                        // event.
                                        AuditAction.setClassificationData(currentEvent);
                                    }

                                    if (validAction != 0)
                                    {
                                        Logger.Event.InfoFormat("validAction");
                                        // Only events that pass correlation reach profile
                                        // matching. Audit runs first, then Alert on non-endpoints
                                        // only, then Incident; all three receive the same event,
                                        // and ValidateAndProcessEvent clones it for each profile.
                                        if (EventCorrelator.CorrelateEvent(currentEvent))
                                        {
                                            ValidateAndProcessEvent(currentEvent, ProfileType.Audit);

                                            if (!StartUp.Initializer.isEndpoint)
                                                ValidateAndProcessEvent(currentEvent, ProfileType.Alert);

                                            ValidateAndProcessEvent(currentEvent, ProfileType.Incident);
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.Event.InfoFormat("invalid");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Agent.Log.Logger.Event.Error("EXCEPTION while Dequeueing events : ", e);
                        }
                    }
                    Boolean fetchedNewEventData = true;
                    while (fetchedNewEventData)
                    {
                        if (EventListener.IsFileDataAvailableForProcessing)
                        {
                            // The returned queue replaces the current one outright; the drain
                            // above has already emptied it.
                            eventQueue = EventListener.GetFileEvents();
                        }
                        else if (listenerQueue.Count > 0)
                        {
                            EventListener eventListenerObject;
                            lock (syncListenerQueue)
                            {
                                eventListenerObject = listenerQueue.Dequeue();
                            }
                            eventQueue = eventListenerObject.GetEvents();

                            // A listener that still has data is re-queued at the back, so
                            // listeners take turns instead of one of them holding the worker.
                            if (eventListenerObject.IsDataAvailableForProcessing)
                            {
                                RegisterForEventProcessing(eventListenerObject);
                            }
                        }
                        // A null or empty batch keeps the fetch loop going after a sleep; any
                        // non-empty batch ends the loop so the outer loop can drain it.
                        if (eventQueue == null || eventQueue.Count == 0)
                        {
                            Thread.Sleep(eventCollectionSleepTime);
                        }
                        else
                        {
                            fetchedNewEventData = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    Agent.Log.Logger.Event.Fatal("Exception in ProcessEvents : ", e);
                }
            }
        }

        /// <summary>
        /// Matches the event against every profile of the given type and stores each match in that
        /// profile's server batch, so one event can be stored several times. Each profile works on
        /// a fresh Clone, so fields set for one profile, such as USB status or device path, do not
        /// carry into the next. Cluster events are compared only with profiles whose server ID
        /// equals the event's CapServerID. A failure in one profile is logged and the loop goes on
        /// to the next.
        /// </summary>
        private void ValidateAndProcessEvent(Event evt, ProfileType profileType)
        {
            Dictionary<Int64, Object> profiles = null;
            if (profileType == ProfileType.Audit)
            {
                profiles = AuditProfiles;
            }
            else if (profileType == ProfileType.Alert)
            {
                profiles = AlertProfiles;
            }
            else if (profileType == ProfileType.Incident)
            {
                profiles = IncidentProfiles;
            }

			if (profiles == null)
			{
				Agent.Log.Logger.Event.InfoFormat("profiles are null for {0}", profileType.ToString());
			}

            if (profiles != null)
            {
                foreach (KeyValuePair<Int64, Object> item in profiles)
                {
                    try
                    {
                        Utility.ProcessMonitor.Event matchEvt = evt.Clone();
                        ReportProfile profile = (ReportProfile)item.Value;

                        if ((bool)matchEvt.eventMap["IsClusterEvent"])
                        {
                            Int64 capServerID = (Int64)matchEvt.eventMap["CapServerID"];
                            Logger.Event.InfoFormat("CapserverID {0} ID : Matched with : {1}", capServerID, profile.getServerID());
                            if (!capServerID.Equals(profile.getServerID()))
                                continue;
                        }

                        Logger.Event.InfoFormat("MATCHING event with {0} ID : {1}, Event Action : {2}", profileType.ToString(), profile.ID, (Int64)matchEvt.eventMap["ActionID"]);
                        if (profile.Validate(matchEvt))
                        {
                            String strOldFileName = matchEvt.eventMap["OldFileName"].ToString();
                            String strNewFileName = matchEvt.eventMap["NewFileName"].ToString();
                            // When the matched incident is a USB response and the response token
                            // is granted, the device is blocked: every USB disk when the block-all
                            // policy is set, otherwise only drives whose letter appears in either
                            // file name. The clone is then stamped with the block status, the
                            // device path and name, and a fixed user name.
                            if (IncidentProfile.isUSBResponse(item.Key, DriveVolumeMapInformation.getDriveInfo(), strOldFileName, strNewFileName))
                            {
                                WMIQuery.Instance.RefreshDeviceManager();
                                Agent.Log.Logger.Event.InfoFormat("Inside IsUSBResponse success.");
                                // Reading Result waits on the task synchronously, so this worker
                                // thread blocks until the token request completes.
                                Task<Boolean> globTaskresult = IncidentResponse.GetIncidentResponseToken();
                                Agent.Log.Logger.ServerReports.InfoFormat("TAsk ResULt : {0}", globTaskresult.Result);
                                if (globTaskresult.Result)
                                {
                                    if (IncidentProfile.isBlockRestrictAll)
                                    {
                                        Agent.Log.Logger.Event.InfoFormat("Inside DEVICE_DISABLE call : {0}", GPOConstants.USB_IS_BLOCK_RESTRICT_ALL);
                                        WMIQuery.Instance.WMIQueryForDeviceMgr(GPOConstants.DEV_MGR_DISK_DRIVE, PolicyConstants.SCConstants.DEVICE_DISABLE, GPOConstants.USB_IS_BLOCK_RESTRICT_ALL, null); //All USB blocked
                                    }
                                    matchEvt.eventMap["USBBlockStatus"] = IncidentProfile.isBlockRestrictAll ? PolicyConstants.SCConstants.ALL_USB_BLOCKED : PolicyConstants.SCConstants.BLOCKED_CONNECTED_ONLY;
                                    matchEvt.eventMap["UserName"] = "DataSecurity Plus Server";
                                    // Drive letters are matched by a plain substring test on the
                                    // old and new file names; each matching drive overwrites the
                                    // device fields, so the last match wins.
                                    foreach (String driveLetter in DriveVolumeMapInformation.getDriveInfo().Keys)
                                    {
                                        if (strOldFileName.Contains(driveLetter) || strNewFileName.Contains(driveLetter))
                                        {
                                            Newtonsoft.Json.Linq.JObject driveNameJSON = (Newtonsoft.Json.Linq.JObject)DriveVolumeMapInformation.getDriveInfo()[driveLetter];
                                            matchEvt.eventMap["DeviceInstancePath"] = driveNameJSON.GetValue("DeviceInstancePath");
                                            matchEvt.eventMap["DeviceName"] = driveNameJSON.GetValue("DeviceName");
                                            if (IncidentProfile.isBlockRestrictConnected)
                                            {
                                                WMIQuery.CallRootTerminal(driveNameJSON.GetValue("DeviceInstancePath").ToString(), PolicyConstants.SCConstants.DEVICE_DISABLE);
                                                WMIQuery.Instance.UpdateBlockedDevices(driveNameJSON.GetValue("DeviceInstancePath").ToString(), "USBSTOR", 1);
                                            }
                                        }
                                    }
                                    WMIQuery.Instance.RefreshDeviceManager();
                                }
                                Agent.Log.Logger.ServerReports.InfoFormat("Events After USBblockStatus Key : {0}", Utility.JsonAPI.HashtableToJsonString(matchEvt.eventMap));
                            }
                            //If No DeviceInstancePath Found for USB events, Add device Instance path to the usb events.
                            if (!matchEvt.eventMap.ContainsKey("DeviceInstancePath") && matchEvt.eventMap.ContainsKey("IsUSBEvent"))
                            {
                                // Same substring matching as above, but only DeviceInstancePath is
                                // added here, not DeviceName.
                                foreach (String driveLetter in DriveVolumeMapInformation.getDriveInfo().Keys)
                                {
                                    if (strOldFileName.Contains(driveLetter) || strNewFileName.Contains(driveLetter))
                                    {
                                        Newtonsoft.Json.Linq.JObject driveNameJSON = (Newtonsoft.Json.Linq.JObject)DriveVolumeMapInformation.getDriveInfo()[driveLetter];
                                        matchEvt.eventMap["DeviceInstancePath"] = driveNameJSON.GetValue("DeviceInstancePath");
                                    }
                                }
                            }
                            // A correlated event may carry a queue under SuspiciousEvents; those
                            // events are stored in its place, each under this profile's server ID,
                            // and the carrying event itself is not stored.
                            if (matchEvt.eventMap.ContainsKey("SuspiciousEvents"))
                            {
                                Logger.Event.InfoFormat("@@ Sending suspicious events with TUID : " + matchEvt.eventMap["TUID"]);
                                Queue<Utility.ProcessMonitor.Event> suspiciousEventList = (Queue<Utility.ProcessMonitor.Event>)matchEvt.eventMap["SuspiciousEvents"];
                                matchEvt.eventMap.Remove("SuspiciousEvents");
                                foreach (Utility.ProcessMonitor.Event evtm in suspiciousEventList)
                                {
                                    AddEventToAuditDataList(evtm, profile.getServerID());
                                }
                            }
                            else
                            {
                                AddEventToAuditDataList(matchEvt, profile.getServerID());
                            }                                                        
                            Logger.Event.InfoFormat("@@ Event MATCHED with {0} ID : {1}, Event Action : {2}", profileType.ToString(), profile.ID, (Int64)matchEvt.eventMap["ActionID"]);
                        }
                    }                                        
                    catch (Exception e)
                    {
                        Logger.Event.FatalFormat("EXCEPTION :: EventProcessor.ValidateAndProcessEvent : {0}", e);
                    }
                }
            }
            else
            {
                Logger.Event.ErrorFormat("EXCEPTION :: EventProcessor.ValidateAndProcessEvent : Invalid Action :: {0}", JsonAPI.HashtableToJsonString(evt.eventMap));
            }
        }
        #endregion
    }
}
