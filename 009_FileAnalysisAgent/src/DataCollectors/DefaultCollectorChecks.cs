using System;
using System.Collections;
using System.IO;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.DataCollectors.Criteria;
using FileAnalysisAgent.Constants;

namespace FileAnalysisAgent.DataCollectors
{
    /// <summary>
    /// A collector that works drive by drive and records each drive's progress.
    /// </summary>
    public interface IDriveBasedCollector
    {
        void DriveProcessed(string driveInfo, uint maxInode, FileRecord recentlyProcessedNode, SAConstants.ScheduleStatus status);
    }

    public abstract partial class DefaultCollector
    {
        /// <summary>
        /// Called by the enumerator for each object it reads; collectors decide what to report.
        /// </summary>
        public virtual void CheckCondition(object fileObject, Type objectType, Hashtable inputMap, Hashtable outputMap)
        {
        }

        public virtual void CheckCondition(FileSystemInfo fileSystemInfo)
        {
        }

        public virtual void stopReport()
        {
            if (FSEnumerator != null)
            {
                FSEnumerator.stopEnumeration();
            }
        }
    }

    /// <summary>
    /// Reports the metadata of every file of the configured drives that the criteria keep: the
    /// enumerator (the MFT reader for a full scan) hands it each node.
    /// </summary>
    public class FileMetadataCollector : ConcreteDriveBasedCollector
    {
        public FileMetadataCollector(Hashtable _reportConf) : base(_reportConf)
        {
        }

        public override void UpdateConf(Hashtable _reportConf)
        {
            base.UpdateConf(_reportConf);
            criteriaManager = new CriteriaManager(_reportConf, true);
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams InputObject)
        {
            base.GenerateReport(InputObject);
            if (TrialRun || FSEnumerator == null)
            {
                return SAConstants.ScheduleStatus.SUCCESS;
            }
            return FSEnumerator.LoopThroughFiles(new System.Collections.Generic.List<string>(CollectorManager.Instance.ConfiguredDrives.Values), InputObject);
        }

        public override void CheckCondition(object fileObject, Type objectType, Hashtable inputMap, Hashtable outputMap)
        {
            FileRecord file = fileObject as FileRecord;
            if (file != null && criteriaManager.CheckCriteria(file))
            {
                AddReportData(file.ToMap());
            }
        }
    }
}
