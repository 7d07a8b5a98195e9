/*
 * Lists the files opened on a server through the Win32 NetFileEnum call at information level 3,
 * and reports one row per open file. GenerateReport reads the FILE_INFO_3 array that the call
 * allocates. It copies each record into a Hashtable tagged with reportId, logs it as JSON and
 * hands it to AddReportData, then frees the buffer with NetApiBufferFree.
 */
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Utility;
using System.Collections;

namespace FileAnalysisAgent.DataCollectors
{
    class OpenFilesReport : OndemandCollector
    {
        /// <summary>
        /// Matches the native level-3 record field by field: identifier, permissions, lock count,
        /// path and user. The order matters because records are read straight from the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct FILE_INFO_3
        {
            public int fi3_id;
            public int fi3_permission;
            public int fi3_num_locks;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FileFolderName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserName;

            public static readonly int SIZE_OF = Marshal.SizeOf(typeof(FILE_INFO_3));
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetFileEnum(
            string servername,
            string basepath,
            string username,
            int level,
            ref IntPtr bufptr,
            int prefmaxlen,
            out int entriesread,
            out int totalentries,
            IntPtr resume_handle);
        [DllImport("netapi32.dll")]
        public static extern uint NetApiBufferFree(IntPtr Buffer);

        public OpenFilesReport(Hashtable _reportConf) : base(_reportConf)
        {
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams inputObject)
        {
            int entriesRead;
            int totalEntries;
            IntPtr bufPtr = IntPtr.Zero;
            string serverName = null;
            if (this.serverName != null)
            {
                serverName = this.serverName;
            }
            
            // A null server means the local computer, and a null base path and user return every
            // open file. A zero return means success, and only then does bufPtr hold a buffer to
            // walk and free.
            if (NetFileEnum(serverName, null, null, 3, ref bufPtr, NetSessionsReport.MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, IntPtr.Zero) == 0)
            {
                for (int i = 0; i < entriesRead; i++)
                {
                    if (isRun)
                    {
                        // Record i starts i * SIZE_OF bytes past the start of the array.
                        FILE_INFO_3 structure = (FILE_INFO_3)Marshal.PtrToStructure(new IntPtr(bufPtr.ToInt64() + (i * FILE_INFO_3.SIZE_OF)), typeof(FILE_INFO_3));
                        Hashtable map = JsonAPI.ObjectToHashtable(structure);
                        map.Add("ReportID", this.reportId);
                        Logger.FileAnalysisAgent.InfoFormat(JsonAPI.HashtableToJsonString(map));
                        AddReportData(map, serverid);
                    }
                }
                NetApiBufferFree(bufPtr);
            }
            else
            {
                return SAConstants.ScheduleStatus.ERROR;
            }
            return SAConstants.ScheduleStatus.SUCCESS;
        }
    }
}
