/*
 * Reports, for a single file or folder, each allow entry in its access list whose rights match the
 * collector's accessRights. CheckCondition reads the security descriptor and walks both the
 * explicit and the inherited rules, with identities given as SIDs. For each matching rule it
 * builds one Hashtable holding a permission summary, the SID, a readable account name and the full
 * path, and passes it to AddReportData. The FileRecord overload unwraps its FileSystemInfo and
 * follows the same path.
 */
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using System;
using System.Collections;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Utility;

namespace FileAnalysisAgent.DataCollectors
{
    class PrivilegedUsersReport : OndemandCollector
    {
        private SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        public PrivilegedUsersReport(Hashtable _reportConf) : base(_reportConf)
        {
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams inputObject)
        {
            return base.GenerateReport(inputObject);
        }

        public override void CheckCondition(FileSystemInfo file)
        {
            FileSystemSecurity fileSecurity = null;
            // Folders and files expose their access control through different types, so the
            // directory attribute decides which cast is used.
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                fileSecurity = ((DirectoryInfo)file).GetAccessControl();
            }
            else
            {
                fileSecurity = ((FileInfo)file).GetAccessControl();
            }
            // Get the ACL and iterate over all the ACEs for the file or folder
            var rules = fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                Hashtable map = new Hashtable();
                AccessRights actualRight = new AccessRights(rule.FileSystemRights);
                // Rules that fail the rights match, or that deny access, produce no row.
                if (actualRight.Matches(accessRights))
                {
                    if (rule.AccessControlType.Equals(AccessControlType.Allow))
                    {
                        Hashtable permissionMap = new Hashtable();
                        // The top four bits are generic rights that FileSystemRights has no names
                        // for, so such masks are named through FolderPermissionsReport.AccessMask
                        // instead. The cast needs unchecked because 0xF0000000 exceeds
                        // int.MaxValue.
                        if (((int)rule.FileSystemRights & unchecked((int)0xF0000000)) != 0)
                        {
                            permissionMap.Add("access", ((FolderPermissionsReport.AccessMask)rule.FileSystemRights).ToString("G"));
                        }
                        else if ((rule.FileSystemRights & (FileSystemRights)0x01000000) == (FileSystemRights)0x01000000)
                        {
                            // Bit 0x01000000 is removed before the rest is named. For example,
                            // 0x011F01FF becomes 0x001F01FF, which formats as FullControl.
                            int Right1 = (int)rule.FileSystemRights - 0x01000000;
                            permissionMap.Add("access", ((FileSystemRights)Right1).ToString("G"));
                            Logger.FileAnalysisAgent.InfoFormat(Right1 + ((FileSystemRights)Right1).ToString("G"));

                        }
                        else
                        {
                            permissionMap.Add("access", rule.FileSystemRights.ToString("G"));
                        }
                        permissionMap.Add("accessType", rule.AccessControlType.ToString());
                        string isInherited = (rule.IsInherited) ? "True" : "False";
                        permissionMap.Add("isInherited", isInherited);
                        // Only folders get an appliesTo entry, built from the rule's propagation
                        // and inheritance flags.
                        if((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            permissionMap.Add("appliesTo", FolderPermissionsReport.GetAppliesTo((int)rule.PropagationFlags, (int)rule.InheritanceFlags));
                        }
                        map.Add("ReportID", this.reportId);
                        map.Add("SecurityPermissions", permissionMap);
                        map.Add("Sid", rule.IdentityReference.Value);
                        try
                        {
                            // An identity that cannot be mapped to an account name falls back to
                            // its SID string.
                            map.Add("UserName", rule.IdentityReference.Translate(typeof(NTAccount)).Value);
                        }
                        catch (IdentityNotMappedException)
                        {
                            map.Add("UserName", rule.IdentityReference.Translate(typeof(SecurityIdentifier)).Value);
                        }
                        map.Add("FileFolderName", file.FullName);
                        AddReportData(map, serverid);
                    }

                }

            }

        }
        public override void CheckCondition(FileRecord file)
        {
            CheckCondition(file.fileRecordStruct.fileSystemInfo);
        }
    }
}
