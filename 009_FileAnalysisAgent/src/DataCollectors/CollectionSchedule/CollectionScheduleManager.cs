/*
 * Keeps the in-memory set of collection schedules keyed by schedule ID. It fills this set from
 * per-schedule files at startup, merges server updates into it and saves them, and runs every
 * enabled schedule on each RunReports call. Saved schedule files are loaded only by Initialize.
 * UpdateConfToMap is the only way into CollectionSchedules: it attaches a schedule's saved status,
 * then either updates the existing ScheduleInfo in place or adds a new one. mapRWLock guards the
 * map, and fileRWLock serializes reads and writes of schedule files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Constants;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataCollectors.BusinessHours;
using FileAnalysisAgent.Log;
using Utility;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    internal class CollectionScheduleManager
    {
        /// <summary>
        /// FetchFromFile and UpdateConfToFile share this lock, so this class does not read a
        /// schedule file while it is rewriting one.
        /// </summary>
        private static object fileRWLock = new object();
        /// <summary>
        /// Guards CollectionSchedules against concurrent updates and against the copy RunReports
        /// takes.
        /// </summary>
        private static object mapRWLock = new object();

        private static volatile CollectionScheduleManager outInstance;
        private static object syncRoot = new object();

        /// <summary>
        /// Intialize profiles from file
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            try
            {
                if (!Directory.Exists(SAConstants.SA_SCHEDULE_LOC))
                {
                    Logger.FileAnalysisAgent.InfoFormat("Creating status folder : {0}", SAConstants.SA_SCHEDULE_LOC);
                    Directory.CreateDirectory(SAConstants.SA_SCHEDULE_LOC);
                }
                else
                {
                    FetchFromFile(SAConstants.SA_SCHEDULE_LOC);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION while accessing conf folder '{0}'\n{1}", SAConstants.SA_CONF_LOC, e);
                return false;
            }
        }

        /// <summary>
        /// Private, so the only instance is the one Instance creates.
        /// </summary>
        private CollectionScheduleManager()
        {
        }

        public static CollectionScheduleManager Instance
        {
            get
            {
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (outInstance == null)
                        {
                            outInstance = new CollectionScheduleManager();
                        }
                    }
                }
                return outInstance;
            }
        }

        /// <summary>
        /// Sorted by schedule ID. Entries are added or updated, but nothing in this class removes
        /// them.
        /// </summary>
        public SortedDictionary<long, ScheduleInfo> CollectionSchedules = new SortedDictionary<long, ScheduleInfo>();

        /// <summary>
        /// Fetch the Profiles from file
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        private bool FetchFromFile(string folderPath)
        {
            var success = false;
            try
            {
                foreach (var file in Directory.GetFiles(folderPath))
                {
                    Logger.FileAnalysisAgent.InfoFormat("Reading Configuration file - {0}", file);
                    try
                    {
                        string confAsJsonString;
                        lock (fileRWLock)
                        {
                            confAsJsonString = FileAPI.GetFileAsString(file);
                        }
                        UpdateConfToMap(confAsJsonString);
                    }
                    catch (Exception e)
                    {
                        Logger.FileAnalysisAgent.ErrorFormat(
                            "EXCEPTION :: CollectionScheduleManager.FetchProfilesFromFile,'{0}'\n{1}", file, e);
                    }
                }
                success = true;
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: \n{0}", e);
            }
            return success;
        }

        /// <summary>
        /// Update conf to Map
        /// </summary>
        /// <param name="schedulesAsJsonStr"></param>
        /// <example>       {
        //           "SCHEDULE_ID":5235,
        //           "COLLECTOR_ID":1,
        //           "BUSINESS_UNITS_ID":"77",
        //           "TASK_CONFIG":"main_folder",
        //           "SCHEDULE_NAME":"main_folder",
        //           "INPUT_OBJECT":{"DumpReadInterval":10, "DumpReadMaxInterval":30, CollectException:"",RunAsThread:{.....};
        //           "IS_ENABLED":true}
        //           }    </example>
        private void UpdateConfToMap(string schedulesAsJsonStr)
        {
            try
            {
                var scheduleConfMap = JsonAPI.JsonToHashtable(schedulesAsJsonStr);
                var scheduleID = (long)scheduleConfMap[SAConstants.SCHEDULE_ID];
                var cStatusInfo = getStatusInfo(scheduleID);
                if (cStatusInfo != null)
                {
                    // Hashtable.Add throws if the conf already has a report_status key, and the
                    // whole schedule is then skipped.
                    scheduleConfMap.Add("report_status", cStatusInfo); 
                }
                lock (mapRWLock)
                {
                    if (CollectionSchedules.ContainsKey(scheduleID))
                    {
                        CollectionSchedules[scheduleID].updateSchedule(scheduleConfMap);
                    }
                    else
                    {
                        var scheduleInfo = new ScheduleInfo(scheduleConfMap);
                        CollectionSchedules[scheduleID] = scheduleInfo;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: \n{0}", e);
            }

        }

        /// <summary>
        /// Returns null when no status file exists yet. The schedule then goes into the map without
        /// report_status.
        /// </summary>
        private Hashtable getStatusInfo(long scheduleID)
        {
            Hashtable statusHash = null;
            var statusFilePath = SAConstants.SA_STATUS_LOC + "\\SCH_" + scheduleID + ".txt";
            Console.WriteLine(statusFilePath);
            if (File.Exists(statusFilePath))
            {
                Logger.FileAnalysisAgent.InfoFormat("Reading status file for schedule ID - {0}", scheduleID);
                statusHash = JsonAPI.JsonToHashtable(FileAPI.GetFileAsString(statusFilePath));
            }
            else
            {
                Logger.FileAnalysisAgent.InfoFormat("Status file for schedule ID - {0} not found. Triggerimg trial run", scheduleID);
            }

            return statusHash;
        }

        /// <summary>
        /// Update conf 
        /// </summary>
        /// <param name="confAsJsonStr"></param>
        /// <example> {
        //     "SchedulesInfo":{
        //       "1493971545264":{
        //                   "SCHEDULE_ID":5235,
        //                   "COLLECTOR_ID":1,
        //                   "BUSINESS_UNITS_ID":"77",
        //                   "TASK_CONFIG":"main_folder",
        //                   "SCHEDULE_NAME":"main_folder",
        //                   "INPUT_OBJECT":{"DumpReadInterval":10, "DumpReadMaxInterval":30, CollectException:"";
        //                   "IS_ENABLED":true
        //                     }
        //       }
        // }    </example>

        public void UpdateConf(string confAsJsonStr)
        {
            try
            {
                if (confAsJsonStr == null || confAsJsonStr.Trim().Length == 0 || confAsJsonStr.Trim().StartsWith("{\"error"))
                {
                    Logger.FileAnalysisAgent.ErrorFormat(
                        "EXCEPTION :: ServerReportManager.UpdateProfiles,  Json empty/error : {0}",
                        confAsJsonStr);
                    return;
                }
                var updateMap = JsonAPI.JsonToHashtable(confAsJsonStr);
                if (updateMap.ContainsKey(SAConstants.SchedulesInfo))
                {
                    var schedulesMap = JsonAPI.JsonToHashtable(updateMap[SAConstants.SchedulesInfo].ToString());
                    foreach (DictionaryEntry schedule in schedulesMap)
                    {
                        var schedulesAsJsonStr = schedule.Value.ToString();
                        UpdateConfToMap(schedulesAsJsonStr);
                        UpdateConfToFile(schedulesAsJsonStr);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("updateConf failed {0}", e);
            }
        }

        /// <summary>
        /// Overwrites CollectionSchedule_&lt;id&gt; with the schedule's JSON as received, one file
        /// per ID. Initialize reads these files back at the next start.
        /// </summary>
        public void UpdateConfToFile(string collectorString)
        {
            try
            {
                var scheduleConfMap = JsonAPI.JsonToHashtable(collectorString);
                var scheduleId = (long)scheduleConfMap[SAConstants.SCHEDULE_ID];

                var confFilePath = SAConstants.SA_SCHEDULE_LOC + "\\" + "CollectionSchedule_" + scheduleId;
                Logger.FileAnalysisAgent.InfoFormat(
                    "CollectorScheduleManager UPDATING conf to file '{0}',", confFilePath);
                lock (fileRWLock)
                {
                    FileAPI.CreateOrOverwriteFile(confFilePath, collectorString);
                }
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: {0}", e);
            }
        }

        public void RunReports()
        {
            // Copying the map under its lock lets updates change CollectionSchedules while this
            // loop runs without breaking enumeration.
            Dictionary<long, ScheduleInfo> scheduleInfosClone;
            lock (mapRWLock) scheduleInfosClone = new Dictionary<long, ScheduleInfo>(CollectionSchedules);

            // Reads the IsFAnEnabled flag from FapDataStore on every call; when it is false, no
            // schedule runs.
            var faEnabled = bool.Parse(FapDataStore.Get("IsFAnEnabled").ToString());
            if (faEnabled)
            {
                foreach (KeyValuePair<long, ScheduleInfo> schedulePair in scheduleInfosClone)
                {
                    // Each schedule runs synchronously inside its own try, so one that throws is
                    // logged and the loop moves on to the next.
                    try
                    {
                        Logger.FileAnalysisAgent.InfoFormat("CollectionSchedule {0}", schedulePair.Key);

                        // Only the enabled flag is checked here; ScheduleInfo.RunReport decides
                        // whether the schedule is due.
                        if (schedulePair.Value.IsEnabled)
                        {
                            schedulePair.Value.RunReport();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.FileAnalysisAgent.InfoFormat("run reports failed {0}", e);

                    }
                }
            }
            else
            {
                Logger.FileAnalysisAgent.InfoFormat("FileAnalysis is disabled");
            }
        }

       
    }

}
