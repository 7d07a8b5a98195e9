/*
 * Reports folders that have no files beneath them, together with the owner and the file and
 * subfolder counts. GenerateReport switches the directory enumerator to folders-only mode and then
 * hands the run to the on-demand base class, which calls CheckCondition for each folder.
 * CheckCondition uses outputMap as running state: if it already holds counts, this folder's direct
 * counts are added to them; if not, the whole subtree is counted recursively. The new totals are
 * written back into outputMap whether or not a row is emitted.
 */
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataCollectors.FileSystemEnumerators;
using FileAnalysisAgent.Log;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Utility;

namespace FileAnalysisAgent.DataCollectors
{
    class EmptyFoldersReport : OndemandCollector
    {
        public EmptyFoldersReport(Hashtable _reportConf) : base(_reportConf)
        {
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams inputObject)
        {
            ((DirectoryEnumerator)FSEnumerator).monitorType = DirectoryEnumerator.MonitorType.FoldersOnly;
            // The cast above needs FSEnumerator to be a DirectoryEnumerator, otherwise it throws
            // InvalidCastException; FoldersOnly is set again on every call, before enumeration
            // starts.
            return base.GenerateReport(inputObject);
        }

        public override void CheckCondition(object directory, Type objectType, Hashtable inputMap, Hashtable outputMap)
        {
			FileRecord fileRecord = (FileRecord)directory;
			FileSystemInfo sysinfo = fileRecord.fileRecordStruct.fileSystemInfo;
			// File entries are skipped, so only directories are counted and reported.
			if (sysinfo is FileInfo)
            {
                return;
            }
            try
            {
                // Building this log line lists the folder's direct files and subfolders, so those
                // listings are done once more below.
                Logger.FileAnalysisAgent.InfoFormat("{0}  {1} {2} {3}", sysinfo.FullName, JsonAPI.HashtableToJsonString(outputMap), ((DirectoryInfo)sysinfo).EnumerateFiles().Count(), ((DirectoryInfo)sysinfo).EnumerateDirectories().Count());
                long fileCount = 0;
                long directoryCount = 0;
                // Example: if outputMap holds fileCount 3 and this folder has 2 direct files,
                // fileCount becomes 5. With no stored count, every file in the subtree is counted
                // instead.
                if (outputMap.ContainsKey("fileCount"))
                {
                    long pFileCount = long.Parse(outputMap["fileCount"].ToString());
                    fileCount = ((DirectoryInfo)sysinfo).EnumerateFiles().Count() + pFileCount;
                }
                else
                {
                    fileCount = ((DirectoryInfo)sysinfo).EnumerateFiles("*", SearchOption.AllDirectories).Count();
                }
                if (outputMap.ContainsKey("folderCount"))
                {
                    long pDirectoryCount = long.Parse(outputMap["folderCount"].ToString());
                    directoryCount = ((DirectoryInfo)sysinfo).EnumerateDirectories().Count() + pDirectoryCount;
                }
                else
                {
                    directoryCount = ((DirectoryInfo)sysinfo).EnumerateDirectories("*", SearchOption.AllDirectories).Count();
                }

                // Only the file count decides, so a folder whose subfolders are all empty still
                // produces a row, with a nonzero DirectoryCount.
                if (fileCount == 0)
                {
                    Hashtable row = fileRecord.ToMap();
                    DirectorySecurity dirSecurity = null;
                    try
                    {
                        // Only the owner section is requested, which is all that the two GetOwner
                        // calls below need.
                        dirSecurity = ((DirectoryInfo)sysinfo).GetAccessControl(AccessControlSections.Owner);
                        row.Add("OwnerSID", dirSecurity.GetOwner(typeof(SecurityIdentifier)).Value);
                        row.Add("OwnerName", dirSecurity.GetOwner(typeof(NTAccount)).Value);
                    }
                    catch (IdentityNotMappedException)
                    {
                        Logger.FileAnalysisAgent.ErrorFormat("Could not retrieve owner for directory : {0}", sysinfo.FullName);
                        // OwnerSID was already added before the name lookup threw, so OwnerName
                        // falls back to the SID string.
                        row.Add("OwnerName", dirSecurity.GetOwner(typeof(SecurityIdentifier)).Value);
                    }
                    row["FileCount"] = fileCount;
                    row["DirectoryCount"] = directoryCount;
                    AddReportData(row);
                }
                // Totals are stored even for folders that have files, so later calls can add onto
                // them.
                outputMap["fileCount"] = fileCount;
                outputMap["folderCount"] = directoryCount;
            }
            catch (Exception excep)
            {
                // Any other failure, such as access being denied, skips this folder and leaves
                // outputMap as it was.
                Logger.FileAnalysisAgent.ErrorFormat("Error while processing {0} {1}", sysinfo.FullName, excep);
            }
        }
    }
}
