using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Utility;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors
{
    /// <summary>
    /// Flags files and folders whose owner SID no longer translates to an account name.
    /// </summary>
    class OwnerlessFilesReport : OndemandCollector
    {

        public OwnerlessFilesReport(Hashtable _reportConf) : base(_reportConf)
        {
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams inputObject)
        {
            return base.GenerateReport(inputObject);
        }

        public override void CheckCondition(FileSystemInfo file)
        {
            FileSystemSecurity fileSecurity = null;
            // The directory bit chooses which GetAccessControl overload applies.
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                fileSecurity = ((DirectoryInfo)file).GetAccessControl();
            }
            else
            {
                fileSecurity = ((FileInfo)file).GetAccessControl();
            }
            Hashtable map = new Hashtable();
            // Translating the owner to NTAccount throws IdentityNotMappedException when the
            // account cannot be resolved; that exception is the match signal.
            try {
                //get the owner of the given file or folder and then get the owner name in the IdentityReference format
                //which uses NTAccount
                string ownerName = fileSecurity.GetOwner(typeof(NTAccount)).Value;
            }
            //retrive the "Some or all identity references could not be translated" exception for the ownerless files/folders
            catch(IdentityNotMappedException)
            {
                Logger.FileAnalysisAgent.InfoFormat("matched");
                //add the owner sid to the collected map
                map.Add("OwnerSID", fileSecurity.GetOwner(typeof(SecurityIdentifier)).Value);
                map.Add("FileFolderName", file.FullName);
                map.Add("ReportID", this.reportId);
                AddReportData(map, serverid);
            }
            catch (Exception e)
            {
                // Other failures are logged and the item is skipped.
                Logger.FileAnalysisAgent.InfoFormat(e.Message);
            }
        }
        public override void CheckCondition(FileRecord file)
        {
            CheckCondition(file.fileRecordStruct.fileSystemInfo);
        }
    }
}
