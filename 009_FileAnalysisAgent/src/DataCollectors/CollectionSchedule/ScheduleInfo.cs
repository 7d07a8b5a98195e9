/*
 * Holds one schedule's configuration and decides on each check whether to start a full scan,
 * resume a paused one, or do nothing. The decision combines the in-memory next run time from the
 * frequency scheduler, the status file the previous run left behind, and the business-hour
 * settings. RunReport hands the work to CollectorManager. It then advances the next run time on
 * success or error and rewrites the status file with it, which the next check reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using FileAnalysisAgent.DataCollectors.BusinessHours;
using Utility;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors.CollectionSchedule
{
    public class ScheduleInfo
    {
        public ReportsScheduler ReportSchedulerObject;

        public string scheduleName;
        public long scheduleId;
        public long CollectorId;
        public Hashtable InputObject = new Hashtable();
        public bool IsEnabled;
        public bool TrialRun;
        public Hashtable ReportStatus;
        /// <summary>
        /// Set only while RunReport runs, so a check that arrives during a run does nothing.
        /// </summary>
        bool IsRunning = false;
        public Boolean pauseDuringBusinessHours;
        public ScheduleInfo(Hashtable scheduleConf)
        {
            initialize(scheduleConf);
        }

        /// <summary>
        /// Builds the scheduler type from schedule_frequency, for example "DailyScheduler". The
        /// scheduler is recreated on every update, which recomputes NextRunTime from the current
        /// time. All steps run in order inside one try, so if one throws, the later fields keep
        /// their earlier values (or defaults on first creation) and the error is only logged.
        /// </summary>
        private void initialize(Hashtable scheduleConf)
        {
            var schedulerObjectName = "FileAnalysisAgent.DataCollectors.CollectionSchedule." + (string)scheduleConf["schedule_frequency"];
            try
            {
                ReportSchedulerObject = (ReportsScheduler)Activator.CreateInstance(Type.GetType(schedulerObjectName), new object[] { scheduleConf });
                this.scheduleId = (long)scheduleConf[SAConstants.SCHEDULE_ID];
                this.CollectorId =  (long)scheduleConf[SAConstants.COLLECTOR_ID];
                this.scheduleName = (string)scheduleConf[SAConstants.SCHEDULE_NAME];
                // InputObject is replaced only when the conf has INPUT_OBJECT, which must be a
                // JSON string; otherwise the previous map is kept.
                if (scheduleConf.ContainsKey(SAConstants.INPUT_OBJECT))
                {
                    this.InputObject = JsonAPI.JsonToHashtable(scheduleConf[SAConstants.INPUT_OBJECT].ToString());
                }
                if (scheduleConf.ContainsKey("report_status"))
                {
                    var repStatus = (Hashtable)scheduleConf["report_status"];
                }
                this.IsEnabled = (bool)scheduleConf[SAConstants.IS_ENABLED];
                if (scheduleConf.ContainsKey(SAConstants.PAUSE_DURING_BUSINESS_HOURS))
                {
                    pauseDuringBusinessHours = (bool)scheduleConf[SAConstants.PAUSE_DURING_BUSINESS_HOURS];
                }
                // Written after InputObject is set, so the flag is present for any reader of
                // InputObject even when the conf omits it.
                InputObject[SAConstants.PAUSE_DURING_BUSINESS_HOURS] = pauseDuringBusinessHours;


            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.InfoFormat("error while creating schedule info {0} " + e, scheduleId);
            }
        }
        public void updateSchedule(Hashtable scheduleConf)
        {
            initialize(scheduleConf);
        }

        /// <summary>
        /// Checks whether the schedule can be run and runs it
        /// - If NextRunTime or the planned run time from the status file has passed, a full scan is run
        /// - A paused scan is resumed when business hours allow it
        /// - If IsRunning is true(i.e. Schedule is already in running state) then it will be skipped.
        /// 
        /// </summary>
        public void RunReport()
        {
            Logger.FileAnalysisAgent.InfoFormat(
                        "NextRunTime {0} for {1} {2}", GetNextRunTime(), scheduleId, scheduleName);
            if (!IsRunning)
            {
                // getStatusInfoFromFile reads this same file.
                var statusFilePath = SAConstants.SA_STATUS_LOC + "\\" + "SCH_" + scheduleId + ".txt";
                var collectionParams = new CollectionParams(this);
                var scanMode = CanBeRun();
                if (!scanMode.Equals(SAConstants.ScanMode.INVALID))
                {
                    collectionParams.SetScanMode(scanMode);
                    IsRunning = true;
                    try
                    {
                        Logger.FileAnalysisAgent.InfoFormat("task started at " + DateTime.Now.ToLongTimeString()
                            + "  " + ReportSchedulerObject.GetNextRunTime().ToLongTimeString() + "  " + TrialRun.ToString());

                    
                        this.TrialRun = false;
                        var status = CollectorManager.Instance.RunReport(CollectorId, collectionParams);
                        if (status != null)
                        {
                            if (status.ContainsKey("cs_status"))
                            {
                                var currentStatus = (SAConstants.ScheduleStatus)Enum.Parse(typeof(SAConstants.ScheduleStatus), status["cs_status"].ToString());
                                // Only SUCCESS and ERROR advance the schedule. After RUNNING or
                                // PAUSED, the saved next_run_time stays in the past.
                                if (currentStatus.Equals(SAConstants.ScheduleStatus.SUCCESS) || currentStatus.Equals(SAConstants.ScheduleStatus.ERROR))
                                {
                                    ReportSchedulerObject.SetNextRunTime();
                                }

                            }
                            // Stored as a FILETIME long, which CanBeRun compares against
                            // DateTime.Now.ToFileTime(). A null status writes nothing and leaves
                            // the next run time unchanged.
                            status["next_run_time"] = GetNextRunTime();
                            FileAPI.OverwriteFile(statusFilePath, JsonAPI.HashtableToJsonString(status));
                        }
                        Thread.Sleep(2000);
                    }
                    finally
                    {
                        // Marked idle even when the run throws, so the schedule runs again.
                        IsRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Example: with no status file, a full scan is chosen. With a PAUSED status during
        /// business hours, on a schedule that pauses then, INVALID is returned; RESUME is returned
        /// once business hours end. A planned full scan starts even during business hours; only a
        /// resume waits for them to end.
        /// </summary>
        private SAConstants.ScanMode CanBeRun()
        {

            if (!IsEnabled)
            {
                return SAConstants.ScanMode.INVALID;
            }

            SAConstants.ScanMode canRun = SAConstants.ScanMode.INVALID;
            var plannedRun = false;
            var bhCl = true;
            var shouldResume = false;
            var statusMap = getStatusInfoFromFile(); //if statusmap is null means no previous scan ran

            if (statusMap != null)
            {
                shouldResume = this.shouldResume(statusMap);
                // Either time being in the past makes the run planned. The saved time catches a
                // run missed while the agent was stopped, because the in-memory time is recomputed
                // at startup.
                if (this.GetNextRunTime() < DateTime.Now.ToFileTime())
                {
                    Logger.FileAnalysisAgent.InfoFormat("Scheduled scan time reached scheduleiID {0}", scheduleId);
                    plannedRun = true;
                }
                if (statusMap.ContainsKey("next_run_time"))
                {
                    // This unboxing cast needs the JSON parser to return a long.
                    var previousRun = (long) statusMap["next_run_time"];
                    if (previousRun < DateTime.Now.ToFileTime())
                    {
                        Logger.FileAnalysisAgent.InfoFormat(
                            "Possible missed scan for scheduleId {0}. Planned run was at {1}", scheduleId, previousRun);
                        plannedRun = true;
                    }
                }

                //in case of upgrade where previous scan happened before v6040 an its marked as completed/paused then we need to set the plannedRun = true
                if ((!statusMap.ContainsKey("next_run_time")) && CollectorId == 1 && !shouldResume)
                {
                    Logger.FileAnalysisAgent.InfoFormat(
                            "Nextruntime was not found for schedule. Previous scan ran before v6040.");
                    plannedRun = true;
                }

            }
            else
            {
                plannedRun = true;
            }

            // A paused scan keeps its past run time, and is resumed rather than planned again.
            plannedRun = plannedRun && !shouldResume;

            // bhCl stays true when pausing is off, so business hours play no part.
            if (pauseDuringBusinessHours)
            {
                bhCl = isNonBusinessHour();
            }

            if (bhCl)
            {
                if(plannedRun)
                {
                    canRun = SAConstants.ScanMode.FULL_SCAN;
                }
                else if(shouldResume)
                {
                    canRun = SAConstants.ScanMode.RESUME;
                }
            }
            else if(plannedRun)
            {
                canRun = SAConstants.ScanMode.FULL_SCAN;
            }

            return canRun;
        }

        /// <summary>
        /// Enum.Parse accepts a name or a number, so both "PAUSED" and "4" resume. An unknown value
        /// throws out of CanBeRun before IsRunning is set.
        /// </summary>
        private bool shouldResume(Hashtable statusMap)
        {
            var shouldResume = false;
            if (statusMap.ContainsKey("cs_status"))
            {
                var currentStatus = (SAConstants.ScheduleStatus)Enum.Parse(typeof(SAConstants.ScheduleStatus), statusMap["cs_status"].ToString());
                if (currentStatus.Equals(SAConstants.ScheduleStatus.PAUSED))
                {
                    shouldResume = true;
                }
            }
            return shouldResume;
        }
       

        /// <summary>
        /// Throws when the business-hour settings file is missing, because BHS loads that file on
        /// first use.
        /// </summary>
        private bool isNonBusinessHour()
        {
            var ret = BusinessHoursManager.Instance.BHS.isBusinessHour(DateTime.Now);
            Logger.FileAnalysisAgent.InfoFormat("IsBusinessHour " + ret.ToString());
            return !ret;
        }

        /// <summary>
        /// Parses the file fresh on every call, so the latest status written by RunReport is used.
        /// </summary>
        public Hashtable getStatusInfoFromFile()
        {
            Hashtable statusHash = null;
            var statusFilePath = SAConstants.SA_STATUS_LOC + "\\" + "SCH_" + scheduleId + ".txt";
            Console.WriteLine(statusFilePath);
            if (File.Exists(statusFilePath))
            {
                statusHash = JsonAPI.JsonToHashtable(FileAPI.GetFileAsString(statusFilePath));
            }
            else
            {
                Logger.FileAnalysisAgent.InfoFormat("Status file for schedule ID - {0} not found. Triggerimg trial run", scheduleId);
            }

            return statusHash;
        }

        //returns the next run time in file time format
        public long GetNextRunTime()
        {
            // The result is comparable with DateTime.Now.ToFileTime(), which is how CanBeRun and
            // the status file use it.
            return this.ReportSchedulerObject.GetNextRunTime().ToFileTime();
        }

        public void UpdateStatus(Hashtable reportStatus)
        {
            this.ReportStatus = reportStatus;
        }
    }
}
