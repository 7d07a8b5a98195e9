/*
 * Scans the NTFS master file table of each selected drive with NtfsReader, turning every named
 * node into a FileRecord for the collector's CheckCondition. A scan starts from an index supplied
 * by the run parameters. Every 10000 nodes it checks for a pause and reports progress through
 * DriveProcessed with the last node handled. It reports once more when the drive ends. A drive
 * scanned without stop, pause or error becomes SUCCESS and saves the current USN journal state,
 * which the journal reader needs before it can read changes for that drive. stopEnumeration sets a
 * flag that ends the current drive with ERROR.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Filesystem;
using System.IO.Filesystem.Ntfs;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataCollectors.IncidentProfiles;
using FileAnalysisAgent.Log;
using Utility;
using Utility.Native;
using DriveInfo = System.IO.DriveInfo;

#endregion

namespace FileAnalysisAgent.DataCollectors.FileSystemEnumerators
{
    internal class MFTReader : IFSEnumerator
    {
        #region Constructors

        /// <summary>
        /// Resolved against the process's current directory; the journal reader loads its saved
        /// state from the same folder.
        /// </summary>
        private const string JournalStateFolder = "..\\JournalState\\";

        public ConcreteDriveBasedCollector ReportObject;

        /// <summary>
        /// The collector must be a ConcreteDriveBasedCollector or the cast throws; the journal
        /// state folder is created up front if missing.
        /// </summary>
        public MFTReader(DefaultCollector _reportObject)
        {
            ReportObject = (ConcreteDriveBasedCollector) _reportObject;
            if (!Directory.Exists(JournalStateFolder))
            {
                Logger.FileAnalysisAgent.InfoFormat("Creating status folder : {0}", 
                JournalStateFolder);
                Directory.CreateDirectory(JournalStateFolder);
            }
        }

        public MFTReader(Hashtable reportInput, DefaultCollector _reportObject) : this(_reportObject)
        {
            ReportObject = (ConcreteDriveBasedCollector) _reportObject;
        }

        private MFTReader()
        {
        }

        #endregion

        #region IFSEnumerator

        public bool StopFlag
        {
            get { return stopFlag; }
            set { stopFlag = value; }
        }

        public void setInput(Hashtable reportInputs)
        {
        }

        /// <summary>
        /// Scans every drive with default parameters; the result is only the last drive's status,
        /// or RUNNING when there are no drives.
        /// </summary>
        public SAConstants.ScheduleStatus LoopThroughFiles()
        {
            SAConstants.ScheduleStatus status = SAConstants.ScheduleStatus.RUNNING;
            foreach (var drive in DriveInfo.GetDrives())
            {
                status = LoopThroughFiles(drive.Name, new CollectionParams());
            }
            return status;
        }

        /// <summary>
        /// Items that ShouldRun rejects are skipped and leave the status unchanged. A PAUSED result
        /// stops the remaining items. Otherwise the status of the last item scanned is returned, so
        /// ERROR on C: followed by SUCCESS on D: returns SUCCESS.
        /// </summary>
        public SAConstants.ScheduleStatus LoopThroughFiles(List<string> folderList, CollectionParams inputObj)
        {
            var status = SAConstants.ScheduleStatus.RUNNING;
            // A stop ends the run it was given in; the next run scans again.
            stopFlag = false;
            if (folderList.Count > 0)
            {
                foreach (var folder in folderList)
                {
                    if (inputObj.ShouldRun(folder))
                        status = LoopThroughFiles(folder, inputObj);
                    if (status.Equals(SAConstants.ScheduleStatus.PAUSED))
                        break;
                }
            }
            else
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (inputObj.ShouldRun(drive.Name))
                        status = LoopThroughFiles(drive.Name, inputObj);
                    if (status.Equals(SAConstants.ScheduleStatus.PAUSED))
                        break;
                }
            }
            return status;
        }

        public SAConstants.ScheduleStatus LoopThroughFiles(string driveInfo, CollectionParams InputObj)
        {
            var status = SAConstants.ScheduleStatus.RUNNING;
            try
            {
                
                Logger.FileAnalysisAgent.InfoFormat("Processing drive " + driveInfo);
                var ntfsReader = new NtfsReader(driveInfo, RetrieveMode.All);
                var driveRecordMap = new Hashtable();
                var typeMap = new Hashtable();
                int count = 0;
                NtfsReader.NodeWrapper lastNode = null;
                // Nodes are read from this index onward, so a scan can begin partway through the
                // table.
                uint startIndex = InputObj.getStartIndexFromMap(driveInfo);
                using (ntfsReader)
                {
                    try
                    {
                        foreach (var node in ntfsReader.GetNodes(null, startIndex))
                        {
                            if (stopFlag)
                            {
                                status = SAConstants.ScheduleStatus.ERROR;
                                break;
                            }
                            // Also runs on the first node (count 0), reporting with no last node.
                            // At count 10000 the node reported is the 10000th one. A pause found
                            // here stops before the current node is processed.
                            if (count%10000 == 0)
                            {
                                if (ReportObject.CollectionParamsObj.shouldPauseNow())
                                {
                                    status = SAConstants.ScheduleStatus.PAUSED;

                                    break;
                                }
                                if (lastNode == null)
                                {
                                    ReportObject.DriveProcessed(driveInfo, ntfsReader.maxInode, null, status);
                                }
                                else
                                {
                                    ReportObject.DriveProcessed(driveInfo, ntfsReader.maxInode,
                                        new FileRecord(lastNode), status);
                                }
                            }    
                            
                            // Nameless nodes are skipped but are still counted and still become
                            // lastNode. A failure building or checking one record is logged at
                            // info level and the scan goes on.
                            if (node.Name != null) {
                                try {
                                    ReportObject.CheckCondition(new FileRecord(node), typeof(FileRecord), driveRecordMap, typeMap);
                                } catch (Exception e) {
                                    Logger.FileAnalysisAgent.InfoFormat("Failed to create FileRecord object from NodeWrapper - " + e.ToString());
                                    Logger.FileAnalysisAgent.InfoFormat("NodeWrapper object is - " + node.ToString());
                                }
                            }
                            count++;
                            lastNode = node;
                        }
                    }
                    catch (Exception ex2)
                    {
                        // An enumeration error ends the drive with ERROR but still falls through
                        // to the final DriveProcessed report below.
                        Logger.FileAnalysisAgent.ErrorFormat("Error when trying to run mft scan for " + driveInfo, ex2);
                        status = SAConstants.ScheduleStatus.ERROR;
                    }
                }
                // Only an uninterrupted scan saves journal state; paused, stopped or failed scans
                // leave the saved state as it was.
                if (status.Equals(SAConstants.ScheduleStatus.RUNNING))
                {
                    status = SAConstants.ScheduleStatus.SUCCESS;
                    USNJournalReader.UpdateUsnJournalStateToFile(driveInfo);
                }
                // Final report for the drive with its end status, however the loop ended.
                if (lastNode == null)
                {
                    ReportObject.DriveProcessed(driveInfo, ntfsReader.maxInode, null, status);
                }
                else
                {
                    ReportObject.DriveProcessed(driveInfo, ntfsReader.maxInode, new FileRecord(lastNode), status);
                }
            }
            catch (Exception e)
            {
                // Reached when opening the volume, saving journal state or the final report
                // throws; in that case no final DriveProcessed call is made.
                Logger.FileAnalysisAgent.ErrorFormat("error while looping through MFT " + e.ToString());
                status = SAConstants.ScheduleStatus.ERROR;
            }
            return status;
        }

        public void stopEnumeration()
        {
            Logger.FileAnalysisAgent.InfoFormat("stopping thread");
            stopFlag = true;
        }

        /// <summary>
        /// Set by stopEnumeration, checked before each node, and cleared when a folder-list run
        /// begins.
        /// </summary>
        private bool stopFlag;

        #endregion
    }
}
