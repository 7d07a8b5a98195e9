/*
 * Reads NTFS changes incrementally through the USN change journal. For each drive with a saved
 * journal state, it fetches the entries recorded since that state and rereads just the affected
 * MFT records through NtfsReader. It passes each named record to the collector's CheckCondition,
 * then saves the new state. Saved states live in a static map keyed by drive string and in one
 * JSON file per drive under the state folder. Constructors reload the map from those files, and
 * the MFT reader seeds them after a full scan. A static lock guards loading and saving.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Filesystem;
using System.IO.Filesystem.Ntfs;
using System.Linq;
using System.Security.AccessControl;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using UsnJournal;
using Utility;
using Utility.Native;
using USN_JOURNAL_DATA = Utility.Native.Structs.USN_JOURNAL_DATA;

#endregion

namespace FileAnalysisAgent.DataCollectors.FileSystemEnumerators
{
    internal class USNJournalReader : IFSEnumerator
    {
        public USNJournalCollector ReportObject;

        #region Constructors

        public bool StopFlag { get; set; }
        /// <summary>
        /// Shared by every reader instance and also updated through the public save method the MFT
        /// reader calls; keys are the drive string exactly as passed in, such as C:\.
        /// </summary>
        public static Dictionary<string, USN_JOURNAL_DATA> journalStateMap = new Dictionary<string, USN_JOURNAL_DATA>();

        public void setInput(Hashtable reportInputs)
        {
        }

        /// <summary>
        /// Both constructors do the same work. The collector must be a USNJournalCollector or the
        /// cast throws. The state folder is created if missing, and saved states are reloaded,
        /// replacing map entries with what the files hold.
        /// </summary>
        public USNJournalReader(Hashtable reportInput, DefaultCollector _reportObject)
        {
            ReportObject = (USNJournalCollector) _reportObject;
            if (!Directory.Exists(JournalStateFolder))
            {
                Logger.FileAnalysisAgent.InfoFormat("Creating jounral folder : {0}",
                    JournalStateFolder);
                Directory.CreateDirectory(JournalStateFolder);
            }
            UpdateUsnJournalStateFromFile();
        }

        public USNJournalReader(DefaultCollector _reportObject)
        {
            ReportObject = (USNJournalCollector) _reportObject;
            if (!Directory.Exists(JournalStateFolder))
            {
                Logger.FileAnalysisAgent.InfoFormat("Creating jounral folder : {0}",
                    JournalStateFolder);
                Directory.CreateDirectory(JournalStateFolder);
            }
            UpdateUsnJournalStateFromFile();
        }

        private USNJournalReader()
        {
        }

        #endregion

        #region IFSEnumerator

        /// <summary>
        /// The same relative folder the MFT reader creates, resolved against the current directory.
        /// </summary>
        private const string JournalStateFolder = "..\\JournalState\\";
        /// <summary>
        /// Guards reading and writing the state files together with the map updates made alongside
        /// them.
        /// </summary>
        private static object journalFileRW = new object();
        /// <summary>
        /// Reason filter passed to the journal query, limiting which change records it returns.
        /// </summary>
        private static uint reasonMask = 0x803FFF53u;

        /// <summary>
        /// Runs every drive with default parameters and returns SUCCESS whatever each drive
        /// returns.
        /// </summary>
        public SAConstants.ScheduleStatus LoopThroughFiles()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                LoopThroughFiles(drive.Name, new CollectionParams());
            }
            return SAConstants.ScheduleStatus.SUCCESS;
        }

        /// <summary>
        /// After each drive, even one that failed, the collector's gathered data is processed, so
        /// results are handed on drive by drive. Any failing drive makes the whole run ERROR.
        /// </summary>
        public SAConstants.ScheduleStatus LoopThroughFiles(List<string> folderList, CollectionParams inputObj)
        {
            var status = SAConstants.ScheduleStatus.SUCCESS;
            if (folderList.Count > 0)
            {
                foreach (var folder in folderList)
                {
                    if (LoopThroughFiles(folder, inputObj) == SAConstants.ScheduleStatus.ERROR)
                        status = SAConstants.ScheduleStatus.ERROR;
                    ReportObject.ProcessCollectedData();
                }
            }
            else
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (LoopThroughFiles(drive.Name, inputObj) == SAConstants.ScheduleStatus.ERROR)
                        status = SAConstants.ScheduleStatus.ERROR;
                    ReportObject.ProcessCollectedData();
                }
            }
            return status;
        }

        public SAConstants.ScheduleStatus LoopThroughFiles(string driveInfo, CollectionParams map)

        {
            var status = SAConstants.ScheduleStatus.SUCCESS;
            try {
                Logger.FileAnalysisAgent.InfoFormat("Processing drive " + driveInfo);
                // Without a saved state the journal has no starting point, so the drive is skipped
                // and still returns SUCCESS. A completed full MFT scan saves the first state.
                if (journalStateMap.ContainsKey(driveInfo)) {
                    var journalState = journalStateMap[driveInfo];
                    USN_JOURNAL_DATA newJournalState = new USN_JOURNAL_DATA();
                    // Fills newJournalState with the journal position after the entries read; a
                    // failed query throws, which skips the state save below.
                    var nActions = GetJournalEntries(driveInfo, journalState, ref newJournalState);
                    Logger.FileAnalysisAgent.InfoFormat("journal entries count : " + nActions.Count);
                    var driveRecordMap = new Hashtable();
                    var typeMap = new Hashtable();
                    // Opened in StandardInformations mode rather than the full mode the MFT scan
                    // uses.
                    NtfsReader ntfsReader = new NtfsReader(driveInfo, RetrieveMode.StandardInformations);
                    SortedSet<UInt32> recordNoList = new SortedSet<uint>();
                    foreach (var usn in nActions) {
                        // The cast keeps the low 32 bits of the file reference number, dropping
                        // the sequence number held in its top 16 bits, so 0x0005000000001234
                        // becomes record 0x1234. The sorted set merges repeated entries for one
                        // file, so each record is read once, in ascending order.
                        recordNoList.Add((uint)usn);
                        Logger.FileAnalysisAgent.InfoFormat(usn.ToString());
                    }
                    using (ntfsReader) {
                        foreach (var node in ntfsReader.GetNodes(recordNoList.ToList())) {
                            if (node.Name == null) {
                                Logger.FileAnalysisAgent.InfoFormat("name is null " + node.FileReferenceNumber);
                                continue;
                            }
                            try {
                                ReportObject.CheckCondition(new FileRecord(node), typeof(FileRecord), driveRecordMap, typeMap);
                            } catch (Exception e) {
                                Logger.FileAnalysisAgent.InfoFormat("Failed to create FileRecord object from NodeWrapper - " + e.ToString());
                                Logger.FileAnalysisAgent.InfoFormat("NodeWrapper object is - " + node.ToString());
                            }
                        }
                    }
                    // Saved only after every changed record has been passed on. An exception
                    // before this point keeps the old state, so the same changes are read again on
                    // the next run.
                    UpdateUsnJournalStateToFile(driveInfo, newJournalState);

                }
                else {
                    Logger.FileAnalysisAgent.InfoFormat("Journal not loaded for drive : " + driveInfo);
                }
            }
            catch (Exception e)

            {
                Logger.FileAnalysisAgent.ErrorFormat("exception while running analysis for drive {0}" + e, driveInfo);
                status = SAConstants.ScheduleStatus.ERROR;
            }

            return status;
        }

        /// <summary>
        /// Returns the distinct file reference numbers of all entries recorded since journalState,
        /// in ascending order; newJournalState comes out of the journal query and becomes the next
        /// saved state.
        /// </summary>
        private SortedSet<ulong> GetJournalEntries(String drive, USN_JOURNAL_DATA journalState,
            ref USN_JOURNAL_DATA newJournalState)
        {
            var actions = new SortedSet<ulong>();
            List<UsnEntry> entries = new List<UsnEntry>();
            using (NtfsUsnJournal ntfsUsnJournal = new NtfsUsnJournal(drive))
            {
                // A failed query ends the drive with ERROR and leaves the saved state as it was.
                var returnCode = ntfsUsnJournal.GetUsnJournalEntries(journalState, reasonMask, out entries, out newJournalState);
                if (returnCode != NtfsUsnJournal.UsnJournalReturnCode.USN_JOURNAL_SUCCESS)
                {
                    throw new IOException("Journal query for " + drive + " failed : " + returnCode);
                }
            }

            foreach (var entry in entries)
            {
                // Processing USN record
                actions.Add(entry.FileReferenceNumber);
            }
            return actions;
        }

        /// <summary>
        /// Loads every file in the state folder, whatever its name, skipping files that parse to a
        /// null or empty table. When two files name the same drive, the one read later wins. A file
        /// lacking one of the four USN values throws, since unboxing null fails. Missing journal
        /// ID, size or delta read as 0.
        /// </summary>
        private static void UpdateUsnJournalStateFromFile()
        {
            lock (journalFileRW)
            {
                var files = Directory.EnumerateFiles(JournalStateFolder);
                foreach (var jFile in files)
                {
                    var json = FileAPI.GetFileAsString(jFile);
                    var hash = JsonAPI.JsonToHashtable(json);
                    if (hash != null && hash.Keys.Count > 0)
                    {
                        // Get jouranl state
                        var journalState = new USN_JOURNAL_DATA();
                        journalState.FirstUsn = (long) hash["FirstUsn"];
                        journalState.LowestValidUsn = (long) hash["LowestValidUsn"];
                        journalState.MaxUsn = (long) hash["MaxUsn"];
                        journalState.NextUsn = (long) hash["NextUsn"];
                        journalState.UsnJournalID = Convert.ToUInt64(hash["UsnJournalID"]);
                        journalState.MaximumSize = Convert.ToUInt64(hash["MaximumSize"]);
                        journalState.AllocationDelta = Convert.ToUInt64(hash["AllocationDelta"]);

                        journalStateMap[(string) hash["DRIVE_LETTER"]] = journalState;
                        Logger.FileAnalysisAgent.InfoFormat("adding journal file to map for " + (string) hash["DRIVE_LETTER"]);
                    }
                }
            }
        }


        /// <summary>
        /// Saves the given state to the map and to the drive's file under the lock shared with
        /// loading. The file name comes from the drive string: C:\ trims to C and gives Journal_C,
        /// while D:\Mount\ trims to D:\Mount and gives Journal_D__Mount.
        /// </summary>
        private static void UpdateUsnJournalStateToFile(string driveInfo, USN_JOURNAL_DATA usnJournalState)
        {
            lock (journalFileRW)
            {
                var driveRecordMap = new Hashtable();
                driveRecordMap.Add("DRIVE_LETTER", driveInfo);
                driveRecordMap.Add("FirstUsn", usnJournalState.FirstUsn);
                driveRecordMap.Add("LowestValidUsn", usnJournalState.LowestValidUsn);
                driveRecordMap.Add("MaxUsn", usnJournalState.MaxUsn);
                driveRecordMap.Add("NextUsn", usnJournalState.NextUsn);
                driveRecordMap.Add("UsnJournalID", usnJournalState.UsnJournalID);
                driveRecordMap.Add("MaximumSize", usnJournalState.MaximumSize);
                driveRecordMap.Add("AllocationDelta", usnJournalState.AllocationDelta);
                journalStateMap[driveInfo] = usnJournalState;
                var driveName =
                    JournalStateFolder + "Journal_" +
                    driveInfo.TrimEnd(new[] {'\\', ':'}).Replace('\\', '_').Replace(':', '_');
                FileAPI.CreateOrOverwriteFile(driveName,
                    JsonAPI.HashtableToJson(driveRecordMap).ToString());
            }
        }

        /// <summary>
        /// Records the journal's current position rather than a position reached by reading
        /// entries, so the next incremental run starts from now; the MFT reader calls this after a
        /// complete scan. The query runs outside the lock, which covers only the map and file
        /// write.
        /// </summary>
        public static void UpdateUsnJournalStateToFile(string driveInfo)
        {
            var ntfsUsnJournal = new NtfsUsnJournal(driveInfo);
            USN_JOURNAL_DATA usnJournalState = new USN_JOURNAL_DATA();
            using (var journal = ntfsUsnJournal)
            {
                // A failed query leaves the saved state as it was.
                var returnCode = ntfsUsnJournal.GetUsnJournalState(ref usnJournalState);
                Logger.FileAnalysisAgent.InfoFormat(driveInfo + "  returnCode  " + returnCode);
                if (returnCode != NtfsUsnJournal.UsnJournalReturnCode.USN_JOURNAL_SUCCESS)
                {
                    return;
                }
                lock (journalFileRW)
                {
                    var driveRecordMap = new Hashtable();
                    driveRecordMap.Add("DRIVE_LETTER", driveInfo);
                    driveRecordMap.Add("FirstUsn", usnJournalState.FirstUsn);
                    driveRecordMap.Add("LowestValidUsn", usnJournalState.LowestValidUsn);
                    driveRecordMap.Add("MaxUsn", usnJournalState.MaxUsn);
                    driveRecordMap.Add("NextUsn", usnJournalState.NextUsn);
                    driveRecordMap.Add("UsnJournalID", usnJournalState.UsnJournalID);
                    driveRecordMap.Add("MaximumSize", usnJournalState.MaximumSize);
                    driveRecordMap.Add("AllocationDelta", usnJournalState.AllocationDelta);
                    journalStateMap[driveInfo] = usnJournalState;
                    var driveName = JournalStateFolder + "Journal_" + driveInfo.TrimEnd(new[] { '\\', ':' }).Replace('\\', '_').Replace(':', '_');

                    FileAPI.CreateOrOverwriteFile(driveName, JsonAPI.HashtableToJson(driveRecordMap).ToString());
                }
            }
        }

        public void stopEnumeration()
        {
        }

        #endregion
    }
}
