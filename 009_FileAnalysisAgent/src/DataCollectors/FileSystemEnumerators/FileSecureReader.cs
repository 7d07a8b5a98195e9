/*
 * Opens NTFS volumes through NtfsReader and passes each security descriptor read, wrapped in a
 * SecurityDescriptor, to the report's CheckCondition. A run covers the named folders or drives, or
 * every drive when the list is empty. Each drive gets fresh record and type maps. A failure on one
 * drive is logged and marks the run ERROR, while the other drives still run.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Filesystem;
using System.IO.Filesystem.Ntfs;
using System.Security.AccessControl;
using System.Security.Principal;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataCollectors.IncidentProfiles;
using FileAnalysisAgent.Log;
using Utility;
using Utility.Native;

#endregion

namespace FileAnalysisAgent.DataCollectors.FileSystemEnumerators
{
    internal class FileSecureReader : IFSEnumerator
    {
        #region Constructors

        public SecurityDescriptorReport ReportObject;

        public FileSecureReader(SecurityDescriptorReport _reportObject)
        {
            ReportObject = _reportObject;
        }

        /// <summary>
        /// The collector must be a SecurityDescriptorReport, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public FileSecureReader(Hashtable reportInput, DefaultCollector _reportObject)
        {
            ReportObject = (SecurityDescriptorReport)_reportObject;
        }

        private FileSecureReader()
        {
        }

        #endregion

        #region IFSEnumerator

        public bool StopFlag { get; set; }

        public void setInput(Hashtable reportInputs)
        {
        }

        public void stopEnumeration()
        {
        }

        /// <summary>
        /// Scans every drive with default parameters and returns SUCCESS whatever each drive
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

        public SAConstants.ScheduleStatus LoopThroughFiles(List<string> folderList, CollectionParams inputObj)
        {
            var status = SAConstants.ScheduleStatus.SUCCESS;
            if (folderList.Count > 0)
            {
                foreach (var folder in folderList)
                {
                    if (LoopThroughFiles(folder, inputObj) == SAConstants.ScheduleStatus.ERROR)
                        status = SAConstants.ScheduleStatus.ERROR;
                }
            }
            else
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (LoopThroughFiles(drive.Name, inputObj) == SAConstants.ScheduleStatus.ERROR)
                        status = SAConstants.ScheduleStatus.ERROR;
                }
            }
            return status;
        }

        /// <summary>
        /// The reader is disposed when the loop ends, even on error. An exception is logged with
        /// the drive name and sets the status to ERROR, which the list overload folds into its own
        /// result.
        /// </summary>
        public SAConstants.ScheduleStatus LoopThroughFiles(string driveInfo, CollectionParams map)
        {
            var status = SAConstants.ScheduleStatus.SUCCESS;
            try
            {
                Logger.FileAnalysisAgent.InfoFormat("Running analysis for drive " + driveInfo);
                using (var ntfsReader = new NtfsReader(driveInfo, RetrieveMode.All))
                {
                    // Created fresh per drive, so whatever CheckCondition gathers in these maps
                    // does not carry over from one drive to the next.
                    var driveRecordMap = new Hashtable();
                    var typeMap = new Hashtable();

                    foreach (Hashtable secDesMap in ntfsReader.GetSecurityDescriptors())
                    {
                        var secDes = new SecurityDescriptor(secDesMap);
                        ReportObject.CheckCondition(secDes, typeof(SecurityDescriptor), driveRecordMap, typeMap);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("exception while running analysis for drive {0}" + e, driveInfo);
                status = SAConstants.ScheduleStatus.ERROR;
            }
            return status;
        }

        #endregion
    }
}
