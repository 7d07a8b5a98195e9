/*
 * Walks file-system entries and hands each one, wrapped as a FileRecord, to a collector's
 * CheckCondition. SpecificInodeReader opens a drive's NTFS master file table and asks it for the
 * records numbered in the INODE_LIST input. DirectoryEnumerator recurses through folders, limited
 * by the depth and monitor type that setInput reads from the report inputs. In the directory walk
 * each folder's children are visited before its own files and the folder itself, and the
 * statistics map each level returns is folded into its parent's, so totals roll up from the
 * leaves. Setting StopFlag or calling stopEnumeration makes the directory walk throw
 * ThreadInterruptedException at its next check, which unwinds the whole run.
 */
using System;
using System.IO.Filesystem.Ntfs;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Utility.Native.Structs;
using System.Linq;
using System.IO;
using Utility;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;

namespace FileAnalysisAgent.DataCollectors.FileSystemEnumerators
{
    internal class SpecificInodeReader : IFSEnumerator
    {
        public static Dictionary<string, USN_JOURNAL_DATA> journalStateMap = new Dictionary<string, USN_JOURNAL_DATA>();
        public UpdateSpecificINodeCollector ReportObject;

        static readonly object journalFileRW = new object();
        bool stopFlag = false;

        public bool StopFlag
        {
            set
            {
                stopFlag = value;
            }
            get
            {
                return stopFlag;
            }
        }

        public void setInput(Hashtable reportInputs)
        {
            
        }
        /// <summary>
        /// A collector that is not an UpdateSpecificINodeCollector makes this cast throw
        /// InvalidCastException, so the reader is never built.
        /// </summary>
        public SpecificInodeReader(Hashtable reportInput, DefaultCollector _reportObject)
        {
            ReportObject = (UpdateSpecificINodeCollector)_reportObject;
        }

        public SpecificInodeReader(DefaultCollector _reportObject)
        {
            ReportObject = (UpdateSpecificINodeCollector)_reportObject;
        }
        private SpecificInodeReader()
        {
        }

        /// <summary>
        /// Opens the volume with NtfsReader and hands the records for the INODE_LIST numbers to the
        /// collector. One tempHashtable and one childStatisticsMap are shared across the whole
        /// drive. Any exception is logged, added to the collector as UNKNOWN_ERROR and turns the
        /// result into ERROR rather than propagating; this includes an INODE_LIST that fails the
        /// cast.
        /// </summary>
        public SAConstants.ScheduleStatus LoopThroughFiles(string driveInfo, CollectionParams InputObj)
        {
            var status = SAConstants.ScheduleStatus.SUCCESS;

            try
            {
                Log.Logger.FileAnalysisAgent.InfoFormat("Processing drive " + driveInfo);


                NtfsReader drive = new NtfsReader(driveInfo, RetrieveMode.Minimal | RetrieveMode.Deleted | RetrieveMode.FileNameAndAttributes);

                Hashtable tempHashtable = new Hashtable();
                Hashtable childStatisticsMap = new Hashtable();

                List<uint> inodelist = (List<uint>)InputObj.getMap()["INODE_LIST"];

                using (drive)
                {
                    foreach (NtfsReader.NodeWrapper nodeWrapper in drive.GetNodes(inodelist))
                    {

                        if (nodeWrapper.Name == null) continue;
                        ReportObject.CheckCondition(new FileRecord(nodeWrapper), typeof(FileRecord), tempHashtable, childStatisticsMap);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("error while looping through SpecifcInodeReader MFT " + e.ToString());
                ReportObject.AddMessage(SAConstants.ErrorCode.UNKNOWN_ERROR.ToString(), e.Message);
                status = SAConstants.ScheduleStatus.ERROR;
            }
            return status;
        }

        /// <summary>
        /// Every drive is processed even after one fails, and the result is ERROR if any drive
        /// returned ERROR. So C: succeeding and D: failing gives ERROR, with C: still fully
        /// reported.
        /// </summary>
        public SAConstants.ScheduleStatus LoopThroughFiles(List<string> folderList, CollectionParams inputObj)
        {
            var status = SAConstants.ScheduleStatus.SUCCESS;
            foreach (string drive in folderList)
            {
                if (LoopThroughFiles(drive, inputObj) == SAConstants.ScheduleStatus.ERROR)
                {
                    status = SAConstants.ScheduleStatus.ERROR;
                }
            }
            return status;
        }

        public void stopEnumeration()
        {
            stopFlag = true;
        }
    }
    internal class DirectoryEnumerator : IFSEnumerator
    {
        public DefaultCollector reportObject;
        /// <summary>
        /// Drive root paths, consulted so that a drive root carrying the reparse-point attribute is
        /// still walked.
        /// </summary>
        private List<string> allDrivePaths = new List<string>();
        bool stopFlag = false;
        public bool StopFlag
        {
            set
            {
                stopFlag = value;
            }
            get { return stopFlag; }
        }

        public enum Sublevel
        {
            AllSublevel=-1,
            NoSublevel = 0,
            OneSublevel = 1,
            TwoSublevel = 2,
            CustomSublevel = 3
        }
        public enum MonitorType
        {
            Both = 1,
            FilesOnly = 2,
            FoldersOnly = 3
        }
        /// <summary>
        /// Depth limit below the starting folder; the default -1 means no limit.
        /// </summary>
        protected long sublevel = -1;
        public MonitorType monitorType = MonitorType.Both;

        public DirectoryEnumerator(DefaultCollector _reportObject)
        {
            reportObject = _reportObject;
            allDrivePaths = Common.AllDrives.GetDrivePath();
        }

        public DirectoryEnumerator(Hashtable reportInputs, DefaultCollector _reportObject)
        {
            setInput(reportInputs);
            reportObject = _reportObject;
            allDrivePaths = Common.AllDrives.GetDrivePath();
        }

        /// <summary>
        /// SUBLEVEL arrives as a JSON object whose ALIAS_NAME names a Sublevel member.
        /// CustomSublevel takes its depth from SUBLEVEL_VALUE, and any other member uses its own
        /// number, so OneSublevel gives 1 and AllSublevel gives -1. MONITORTYPE is parsed by name
        /// the same way. An unknown name makes Enum.Parse throw ArgumentException, which is not
        /// caught here, so the constructor calling this fails too.
        /// </summary>
        public void setInput(Hashtable reportInputs)
        {
            foreach (DictionaryEntry pair in reportInputs)
            {
                if (pair.Key.Equals("SUBLEVEL"))
                {
                    Hashtable sublevelInfo = JsonAPI.JsonToHashtable(pair.Value.ToString());
                    Sublevel sublevelValue = (Sublevel)Enum.Parse(typeof(Sublevel), sublevelInfo["ALIAS_NAME"].ToString());
                    if (sublevelValue == Sublevel.CustomSublevel)
                    {
                        sublevel = long.Parse(sublevelInfo["SUBLEVEL_VALUE"].ToString());
                    }
                    else
                    {
                        sublevel = (int)sublevelValue;
                    }

                }
                if (pair.Key.Equals("MONITORTYPE"))
                {
                    monitorType = (MonitorType)Enum.Parse(typeof(MonitorType), pair.Value.ToString());
                }
            }
        }

        public SAConstants.ScheduleStatus LoopThroughFiles(List<string> folderList, CollectionParams inputObj)
        {
            // A stop ends the run it was given in; the next run walks again.
            stopFlag = false;
            foreach (string folderpath in folderList)
            {
                
                // The per-folder status is not consulted, so this returns SUCCESS. The exception
                // is a stop: its ThreadInterruptedException escapes and skips the remaining
                // folders.
                LoopThroughFiles(folderpath, inputObj);
            }
            return SAConstants.ScheduleStatus.SUCCESS;




        }
        /// <summary>
        /// Starts a walk at depth 0 from one path and turns failures into collector messages. A
        /// missing directory gives DIRECTORY_NOT_FOUND, and other errors give UNKNOWN_ERROR with
        /// the path appended. A stop is recorded as SCAN_STOPPED and rethrown so the caller's
        /// folder loop ends. An AggregateException is rethrown as an interrupt only if it wraps
        /// one; otherwise it is dropped without a message.
        /// </summary>
        public SAConstants.ScheduleStatus LoopThroughFiles(string folderPath, CollectionParams inputObj)
        {
            try
            {
                // A bare drive such as C: is its own path root and on Windows means that drive's
                // current directory. Appending a backslash turns it into C:\ so the walk starts at
                // the drive root.
                if (Path.GetPathRoot(folderPath).Equals(folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    folderPath = folderPath + "\\";
                }
                DirectoryInfo rootDirectory = new DirectoryInfo(folderPath);


                LoopThroughFiles(rootDirectory, inputObj.getMap(), 0);
            }
            catch (DirectoryNotFoundException)
            {
                FileAnalysisAgent.Log.Logger.FileAnalysisAgent.ErrorFormat("directory {0} not found", folderPath);
                reportObject.AddMessage(SAConstants.ErrorCode.DIRECTORY_NOT_FOUND.ToString(), folderPath);
            }
            catch (ThreadInterruptedException e)
            {
                FileAnalysisAgent.Log.Logger.FileAnalysisAgent.ErrorFormat("Ondemand Run stopped" + e.Message);
                reportObject.AddMessage(SAConstants.ErrorCode.SCAN_STOPPED.ToString(), e.Message);
                throw new ThreadInterruptedException();
            }
            catch (AggregateException e)
            {
                foreach (Exception variable in e.Flatten().InnerExceptions)
                {
                    if (variable is ThreadInterruptedException)
                    {
                        throw new ThreadInterruptedException();
                    }
                }
            }
            catch (Exception e)
            {
                FileAnalysisAgent.Log.Logger.FileAnalysisAgent.ErrorFormat("error while looping through " + folderPath, e.ToString());
                reportObject.AddMessage(SAConstants.ErrorCode.UNKNOWN_ERROR.ToString(), e.Message + " - " + folderPath);
            }
            return SAConstants.ScheduleStatus.SUCCESS;
        }
        public void LoopThroughFiles(DirectoryInfo rootDirectory, Hashtable inputMap)
        {
            LoopThroughFiles(rootDirectory, inputMap, 0);
        }
        /// <summary>
        /// Handles one folder at depth parentSublevel and returns the statistics gathered for it,
        /// which the caller merges into its own map. Children are recursed first, then this
        /// folder's files are checked, then the folder record itself. An error other than a stop,
        /// such as access denied while listing, is only logged; the map built so far is returned
        /// and the folder's own record is not checked.
        /// </summary>
        private Hashtable LoopThroughFiles(DirectoryInfo parentDirectory, Hashtable inputMap, long parentSublevel) // This one will have the checkCondition implementation
        {
            Hashtable childStatisticsMap = new Hashtable();
            Object statisticsLock = new Object();
            try
            {
                // Reparse points such as junctions and symbolic links are not entered, so the walk
                // is not led into other trees through links. The exception is a folder whose
                // FullName plus a backslash matches a drive path, compared case-insensitively. The
                // folder record further down is still checked for a skipped reparse point.
                if ((parentDirectory.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint || allDrivePaths.Contains(parentDirectory.FullName + "\\", StringComparer.OrdinalIgnoreCase))
                {
                    if (parentSublevel.Equals(0))
                    {
                        // The root's full path is written into the shared input map, so every
                        // CheckCondition call in this walk can see which root it belongs to.
                        inputMap["parent"] = parentDirectory.FullName;
                    }
                    // A negative sublevel means no depth limit; otherwise children are entered
                    // only while the current depth is below it and each folder reached lists its
                    // own files, so 0 lists just the root's own files.
                    if (sublevel < 0 || parentSublevel <= sublevel)
                    {
                        // For example, with sublevel 1 the root at depth 0 enters its children.
                        // Each child at depth 1 lists its own files but enters nothing further, so
                        // grandchildren are never visited.
                        if (sublevel < 0 || parentSublevel < sublevel)
                        foreach (DirectoryInfo childDirectory in parentDirectory.EnumerateDirectories())
                        {
                            Hashtable childStatistics = LoopThroughFiles(childDirectory, inputMap, parentSublevel + 1);
                            // Each child's returned map is folded into this folder's
                            // childStatisticsMap, so a folder's totals cover its whole visited
                            // subtree.
                            lock (statisticsLock)
                            {
                                reportObject.AccumulateChildDirectoryProperties(childStatistics, childStatisticsMap);
                            }
                        }
                        FileInfo[] childFileList = parentDirectory.GetFiles();
                        if (monitorType != MonitorType.FoldersOnly)
                        {
                            foreach (FileInfo file in childFileList)
                            {
                                // The flag is tested before every file, so a stop takes effect
                                // within one file rather than at the end of a folder.
                                if (stopFlag == true)
                                {
                                    throw new ThreadInterruptedException();
                                }
                                reportObject.CheckCondition(new FileRecord(file), typeof(FileRecord), inputMap, childStatisticsMap);
                            }
                           
                        }
                    }
                }

                // This runs outside the depth and reparse checks, so each folder reached gets its
                // own record after its children and files, unless an earlier step threw.
                if (monitorType != MonitorType.FilesOnly)
                {
                    if (stopFlag == true)
                    {
                        throw new ThreadInterruptedException();
                    }
                    reportObject.CheckCondition(new FileRecord(parentDirectory), typeof(FileRecord), inputMap, childStatisticsMap);
                }
            }
            catch (ThreadInterruptedException)
            {
                throw new ThreadInterruptedException();
            }
            catch (AggregateException e)
            {
                foreach (Exception variable in e.Flatten().InnerExceptions)
                {
                    if (variable is ThreadInterruptedException)
                    {
                        throw new ThreadInterruptedException();
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("error while looping through " + parentDirectory.FullName + exc.ToString());
            }

            return childStatisticsMap;
        }

        public void stopEnumeration()
        {
            Log.Logger.FileAnalysisAgent.InfoFormat("stopping thread");
            stopFlag = true;
        }
    }
}
