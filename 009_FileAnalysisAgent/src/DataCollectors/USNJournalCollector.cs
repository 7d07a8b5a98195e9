/*
 * Reports file records from all configured drives that pass the criteria, and marks each record as
 * stale or not by its last access time. The stale cutoff is worked out once, in the constructor,
 * as Unix seconds. GenerateReport enumerates the configured drives unless this is a trial run.
 * CheckCondition sets the stale flag and then filters FileRecord items through the criteria
 * manager.
 */
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Utility;

namespace FileAnalysisAgent.DataCollectors
{
    class USNJournalCollector: FileMetadataCollector
    {
        long staleThreshold;
        public USNJournalCollector(Hashtable _reportConf ) : base(_reportConf)
        {
            // Files last read before the threshold (STALE_FILES days from now, else a year ago)
            // are stale.
            long staleInterval = _reportConf.ContainsKey(Constant.STALE_FILES) ? (long)_reportConf[Constant.STALE_FILES] : -365;
            // Example: with the default of -365, the cutoff is the Unix seconds of the moment
            // exactly one year before construction. The unboxing cast needs STALE_FILES to be
            // stored as a long; a boxed int would throw InvalidCastException.
            staleThreshold = (long)DateTime.Now.AddDays(staleInterval).Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }



        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams InputObject)
        {
            var status = SAConstants.ScheduleStatus.SUCCESS;
            // A trial run returns SUCCESS without reading any drive.
            if (!TrialRun)
            {
                // The enumerator receives the values of the collector manager's configured drive
                // map.
                List<string> driveUUID = CollectorManager.Instance.ConfiguredDrives.Values.ToList();
                status = FSEnumerator.LoopThroughFiles(driveUUID, InputObject);
            }
            return status;
        }

        public override void CheckCondition(object fileRecord, Type objectType, Hashtable inputMap, Hashtable outputMap)
        {
            // Records last read before staleThreshold are stale.
            if (((FileRecord)fileRecord).fileRecordStruct.LastAccessedTime < this.staleThreshold)
                ((FileRecord)fileRecord).fileRecordStruct.IsStale = true;
            else
                ((FileRecord)fileRecord).fileRecordStruct.IsStale = false;


            // Staleness is set before this dispatch, so the record already carries IsStale when
            // the criteria are checked and when it is mapped into a row.
            if (objectType.Equals(typeof(Common.FileRecord)))
            {
                this.CheckCondition((FileRecord)fileRecord);
            }

            else
                base.CheckCondition(fileRecord, objectType, inputMap, outputMap);

        }

        public virtual void CheckCondition(FileRecord file)
        {
            // Only records that pass the criteria become report rows.
            if (criteriaManager.CheckCriteria(file))
            {
               AddReportData(file.ToMap());
            }
        }


        public override void stopReport() {
            // Stops the enumerator directly, without going through the base class's stopReport.
            FSEnumerator.stopEnumeration();
        }
    }
}
