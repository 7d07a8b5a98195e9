/*
 * Builds one report row for each drive that passes the configured criteria, and stamps each row
 * with the drive's storage media type, which it reads through an NTFS reader. The criteria manager
 * is rebuilt from the configuration at construction and again on every UpdateConf, so
 * GenerateReport filters with the newest settings. Each drive is handled inside its own try block,
 * so a failure on one drive is logged and the loop moves on to the next.
 */
using FileAnalysisAgent.Common;
using Constants;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using Scheduler;
using Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Filesystem.Ntfs;
using System.Linq;
using FileAnalysisAgent.DataCollectors.Criteria;

namespace FileAnalysisAgent.DataCollectors
{
    class DiskUsageReport : DefaultCollector
    {
        public DiskUsageReport(Hashtable reportConf) : base(reportConf)
        {
            Update(reportConf);
        }

        public override void UpdateConf(Hashtable collectorMap)
        {
            base.UpdateConf(collectorMap);
            Update(collectorMap);
        }

        private void Update(Hashtable collectorMap)
        {
            // Replaces the criteria manager outright, so no criteria from an earlier configuration
            // survive an update.
            this.criteriaManager = new CriteriaManager(collectorMap);
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams inputObject)
        {
            Logger.FileAnalysisAgent.InfoFormat("starting disk usage");
            SAConstants.ScheduleStatus status = SAConstants.ScheduleStatus.RUNNING;

            try
            {
                List<DriveInformation> allDrives = AllDrives.GetAllDrives();
                if (allDrives.Count < 1)
                {
                    status = SAConstants.ScheduleStatus.ERROR;
                    Logger.FileAnalysisAgent.Error("All Drives Count is 0");
                }
                foreach (DriveInformation drive in allDrives)
                {
                    try
                    {
                        if (criteriaManager.CheckCriteria(drive))
                        {
                            // RetrieveMode.None opens the reader only to ask for the media type,
                            // and the using block closes it before the row is stored.
                            NtfsReader rdr = new NtfsReader(drive.DriveLetter, RetrieveMode.None);
                            using (rdr)
                            {
                                drive.driveInfo["MediaType"] = rdr.GetStorageMediaType().ToString();
                            }
                            // The agent id is read from the shared data store for each drive; if
                            // it cannot be converted to a long, the catch below logs the error and
                            // no row is added for that drive.
                            AddReportData(drive.ToMap(), Convert.ToInt64(FapDataStore.Get("AgentId").ToString()));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.FileAnalysisAgent.ErrorFormat("Error in storing mediatype of drives {0}", e);
                    }
                    
                }                
                // Reached once the loop ends, so errors on single drives leave the overall status
                // at SUCCESS.
                status = SAConstants.ScheduleStatus.SUCCESS;
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Error in genrating disk usage report {0}", e);
                // ERROR is returned only when something outside the per-drive blocks throws, such
                // as the drive lookup.
                status = SAConstants.ScheduleStatus.ERROR;
            }

            return status;
        }

    }
}
