/*
 * Holds the inputs and resume state of one collection run, and records per-drive progress so an
 * interrupted scan can continue. CollectionParams wraps the run's input map, whose statusMap entry
 * holds a status per drive. That status is loaded from and saved to an interim file named after
 * the schedule id. verifyScanMode switches to RESUME when the interim state belongs to a newer
 * generation than the schedule's last recorded status, and to FULL_SCAN when no usable interim
 * state exists. ConcreteDriveBasedCollector writes drive statuses through DriveProcessed, and in
 * RESUME mode it reuses the paused generation id.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Constants;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Communication;
using FileAnalysisAgent.DataCollectors;
using FileAnalysisAgent.Common;
using System.IO;
using Utility;
using FileAnalysisAgent.Log;
using FileAnalysisAgent.DataForwarders;
namespace FileAnalysisAgent.DataCollectors
{
    public class CollectionParams
    {
        public Int64 ScheduleId = 0;
        public SAConstants.ScanMode ScanMode;

        /// <summary>
        /// Run input; its statusMap key, when present, maps each drive to that drive's saved
        /// status.
        /// </summary>
        private Hashtable InputMap = new Hashtable();
        /// <summary>
        /// The schedule's last recorded status, compared with the interim state in verifyScanMode;
        /// null skips that check.
        /// </summary>
        private Hashtable oldStatusMap = new Hashtable();

        public CollectionParams()
        {
        }

        public CollectionParams(Hashtable map)
        { 
            InputMap = map;
        }

        /// <summary>
        /// Loads the interim file before reading the old status, so statusMap reflects the last
        /// saved progress from the start.
        /// </summary>
        public CollectionParams (CollectionSchedule.ScheduleInfo cs)
        {
            ScheduleId = cs.scheduleId;
            InputMap = cs.InputObject;
            UpdateInterimStatusFromFile();
            oldStatusMap = cs.getStatusInfoFromFile();
        }

        /// <summary>
        /// Any failure of the lookup, such as no schedule with this id, yields false and is written
        /// only to the console.
        /// </summary>
        public bool pauseDuringBusinessHour()
        {
            bool shouldPause = false;
            try
            {
               shouldPause =  CollectionSchedule.CollectionScheduleManager.Instance.CollectionSchedules[ScheduleId].pauseDuringBusinessHours;
            }
            catch(Exception ex)
            {
                Console.WriteLine("Issue getting pause during business hours " + ex.Message);
            }
            return shouldPause;
        }
        public bool shouldPauseNow()
        {
            // Pauses only when the schedule asks for it and the current local time is a business
            // hour.
            return pauseDuringBusinessHour() && BusinessHours.BusinessHoursManager.Instance.BHS.isBusinessHour(DateTime.Now);
        }
        /// <summary>
        /// Example: an old status with generation 5 and interim generation 7 give RESUME, while
        /// equal generations leave ScanMode as the schedule set it. When no interim generation can
        /// be read, the mode falls back to FULL_SCAN.
        /// </summary>
        public void verifyScanMode ()
        {
            if (oldStatusMap != null)
            {
                Int64 generationId = Int64.Parse(oldStatusMap["ReportGenerationID"].ToString());
                Logger.FileAnalysisAgent.InfoFormat("Scan mode set by schedule Object - " + ScanMode.ToString());
                try
                {
                    
                    if (getPausedReportGenerationId() > generationId)
                    {
                        ScanMode = SAConstants.ScanMode.RESUME;
                    }
                }
                catch (Exception ex)
                {
                    Logger.FileAnalysisAgent.ErrorFormat(ex.Message);
                    ScanMode = SAConstants.ScanMode.FULL_SCAN;
                }
            }
            Logger.FileAnalysisAgent.InfoFormat("scanmode after verification - " + ScanMode.ToString());
        }

        /// <summary>
        /// Takes ReportGenerationID from the first drive entry enumerated; Hashtable order is
        /// unspecified, but DriveProcessed writes the same id into every entry. Throws when
        /// statusMap is missing or empty or the id is 0.
        /// </summary>
        public Int64 getPausedReportGenerationId()
        {
            Int64 generationId = 0;
            if (InputMap.ContainsKey("statusMap"))
            {
                Hashtable statusMap = (Hashtable)InputMap["statusMap"];
                foreach (DictionaryEntry pair in statusMap)
                {
                    generationId = Int64.Parse((JsonAPI.JsonToHashtable(pair.Value.ToString()))["ReportGenerationID"].ToString());
                    break;
                }
            }
            if (generationId == 0)
            {
                throw new Exception ("Interim status file not found. Interim status file");
            }

            Logger.FileAnalysisAgent.InfoFormat("Resuming reportGenerationId - " + generationId);
            return generationId;
        }
        public Hashtable getMap()
        {
            return InputMap;
        }

        /// <summary>
        /// Returns 0 except in RESUME mode for a drive whose saved status is RUNNING or PAUSED and
        /// has a NodeIndex; for example, NodeIndex 3500 gives 3500. Parse errors are logged and
        /// also give 0, so that drive starts from the beginning.
        /// </summary>
        public UInt32 getStartIndexFromMap(string driveInfo)
        {
            UInt32 startIndex = 0;

            if (!ScanMode.Equals(SAConstants.ScanMode.RESUME))
                return startIndex;

            try
            {
                //get interim start index

                if (InputMap.ContainsKey("statusMap"))
                {
                    Hashtable statusMap = (Hashtable)InputMap["statusMap"];
                    if (statusMap.ContainsKey(driveInfo))
                    {
                        Hashtable driveStatus = JsonAPI.JsonToHashtable(statusMap[driveInfo].ToString());
                        if (driveStatus.ContainsKey("cs_status"))
                        {
                            // Case-insensitive, and numeric text such as the int stored by
                            // DriveProcessed parses as well.
                            SAConstants.ScheduleStatus driveStatusCode = (SAConstants.ScheduleStatus)Enum.Parse(
                                typeof(SAConstants.ScheduleStatus),
                                driveStatus["cs_status"].ToString(),
                                true);

                            if (driveStatusCode.Equals(SAConstants.ScheduleStatus.RUNNING) ||
                                driveStatusCode.Equals(SAConstants.ScheduleStatus.PAUSED))
                            {
                                if (driveStatus.ContainsKey("NodeIndex"))
                                {
                                    startIndex = UInt32.Parse(driveStatus["NodeIndex"].ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Error while trying to get start index" + ex.ToString());
            }
            Logger.FileAnalysisAgent.InfoFormat("Start index for " + driveInfo + " is " + startIndex);
            return startIndex;
        }

        /// <summary>
        /// Returns null when the file does not exist, and the caller then keeps its current
        /// statusMap.
        /// </summary>
        public Hashtable getInterimStatusMapFromFile()
        {
            Hashtable InterimStatusMap = null;
            String filePath = getInterimStatusFileName();
            if(File.Exists(filePath))
                InterimStatusMap = JsonAPI.JsonToHashtable(FileAPI.GetFileAsString(filePath));
            return InterimStatusMap;
        }
        /// <summary>
        /// For example, ScheduleId 42 gives ..\SAStatus\ScheduleInterimState\SCH_42.
        /// </summary>
        public string getInterimStatusFileName()
        {
            return "..\\SAStatus\\ScheduleInterimState\\SCH_" + ScheduleId;
        }

        /// <summary>
        /// Overwrites the file with the whole map and mirrors it into InputMap, so later calls in
        /// the same run see the new state without rereading the file.
        /// </summary>
        public void UpdateInterimStatusFile (Dictionary<string, Hashtable> statusMap)
        {
            if (!Directory.Exists("..\\SAStatus\\ScheduleInterimState\\"))
            {
                Directory.CreateDirectory("..\\SAStatus\\ScheduleInterimState\\");
            }
            FileAPI.CreateOrOverwriteFile(getInterimStatusFileName(), JsonAPI.ObjectToJsonString(statusMap));
            InputMap["statusMap"] = new Hashtable(statusMap);
        }

        public void UpdateInterimStatusFromFile()
        {
            Hashtable map = getInterimStatusMapFromFile();
            if (map != null)
            {
                InputMap["statusMap"] = map;
            }
        }

        public void SetScanMode (SAConstants.ScanMode scanMode)
        {
            ScanMode = scanMode;
        }

        /// <summary>
        /// A drive with no saved entry keeps the default true; unlike in getStartIndexFromMap,
        /// parse errors here are not caught and reach the caller.
        /// </summary>
        public bool ShouldRun(string drive)
        {
            bool shouldRun = true;

            // In resume mode, a drive with saved status is rescanned only if it was paused or was
            // still running when the agent stopped. Drives with no saved status always run.
            if (ScanMode.Equals(SAConstants.ScanMode.FULL_SCAN))
                return true;

            if (InputMap.ContainsKey("statusMap"))
            {
                Hashtable statusMap = (Hashtable)InputMap["statusMap"];
                if (statusMap.ContainsKey(drive))
                {
                    Hashtable driveStatus = JsonAPI.JsonToHashtable(statusMap[drive].ToString());
                    SAConstants.ScheduleStatus driveStatusCode = (SAConstants.ScheduleStatus)Enum.Parse(typeof(SAConstants.ScheduleStatus), driveStatus["cs_status"].ToString());

                    if (!driveStatusCode.Equals(SAConstants.ScheduleStatus.PAUSED) && !driveStatusCode.Equals(SAConstants.ScheduleStatus.RUNNING))
                    {
                        shouldRun = false;
                    }
                }                        
            }

            Logger.FileAnalysisAgent.InfoFormat("Should run for " + drive + "? " + shouldRun);
            return shouldRun;
        }
    }
   
    public class ConcreteDriveBasedCollector : DefaultCollector, IDriveBasedCollector
    {
        /// <summary>
        /// Status of every drive handled by this collector instance; the whole map is rewritten to
        /// the interim file each time one drive changes.
        /// </summary>
        public Dictionary<string, Hashtable> statusMap = new Dictionary<string, Hashtable>();
        public ConcreteDriveBasedCollector(Hashtable _reportConf):base(_reportConf)
        {
        }

        /// <summary>
        /// A null recentlyProcessedNode records index 0 and file id 0, which getStartIndexFromMap
        /// turns into a restart from the first record.
        /// </summary>
        public void DriveProcessed(string driveInfo, uint maxInode, FileRecord recentlyProcessedNode, SAConstants.ScheduleStatus status)
        {
            Logger.FileAnalysisAgent.InfoFormat("updating interim status to file");
            Hashtable driveStatus = new Hashtable();
            driveStatus["MAX_INODE"] = maxInode;
            driveStatus["DRIVE_LETTER"] = driveInfo;

            if(recentlyProcessedNode == null)
            {
                driveStatus["NodeIndex"] = 0;
                driveStatus["FILE_ID"] = 0;
            }
            else
            {
                driveStatus["NodeIndex"] = recentlyProcessedNode.fileRecordStruct.nodeIndex;
                driveStatus["FILE_ID"] = recentlyProcessedNode.fileRecordStruct.FileID;
            }
            
            // Stored as the enum's integer value; CollectionParams parses it back from its text.
            driveStatus["cs_status"] = (int)status;
            driveStatus["ReportGenerationID"] = ReportGenerationID;
            statusMap[driveInfo] = driveStatus;
            CollectionParamsObj.UpdateInterimStatusFile(statusMap);

        }

        /// <summary>
        /// After the base step, reloads the interim file and settles the scan mode; always reports
        /// SUCCESS.
        /// </summary>
        public override SAConstants.ScheduleStatus GenerateReport (CollectionParams InputObject)
        {
            base.GenerateReport(InputObject);
            CollectionParamsObj.UpdateInterimStatusFromFile();
            CollectionParamsObj.verifyScanMode();

            return SAConstants.ScheduleStatus.SUCCESS;
        }

        /// <summary>
        /// In RESUME mode the base id is replaced by the paused one, so new status entries and dump
        /// file names carry that generation's id.
        /// </summary>
        public override void SetReportGenerationID()
        {
            base.SetReportGenerationID();
            if (CollectionParamsObj.ScanMode.Equals(SAConstants.ScanMode.RESUME))
            {
                ReportGenerationID = CollectionParamsObj.getPausedReportGenerationId();
            }
        }

    }
}
