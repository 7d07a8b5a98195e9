/*
 * Lists the SMB sessions open on a server through the Win32 NetSessionEnum call at information
 * level 502, and turns each session into a report row. GenerateReport gets one buffer of
 * SESSION_INFO_502 records and walks it with a fixed stride. It copies each record into a
 * Hashtable, swaps the client name for its DNS host name where a lookup works, and rewrites the
 * two second counts as clock times through GetTimeFormat. Each row is tagged with reportId, logged
 * as JSON and passed to AddReportData, and the native buffer is released with NetApiBufferFree
 * once the loop ends.
 */
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Utility;

namespace FileAnalysisAgent.DataCollectors
{
    class NetSessionsReport : OndemandCollector
    {
        /// <summary>
        /// Passed as prefMaxLen, where -1 asks the network API to allocate a buffer large enough
        /// for all the data in one call. OpenFilesReport uses this constant too.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;

        private const int NERR_Success = 0;

        /// <summary>
        /// Return codes of NetSessionEnum. On failure, status.ToString() logs the member name for a
        /// listed code and the bare number for any other.
        /// </summary>
        public enum NET_API_STATUS : uint
        {
            NERR_Success = 0,
            NERR_InvalidComputer = 2351,
            NERR_NotPrimary = 2226,
            NERR_SpeGroupOp = 2234,
            NERR_LastAdmin = 2452,
            NERR_BadPassword = 2203,
            NERR_PasswordTooShort = 2245,
            NERR_UserNotFound = 2221,
            ERROR_ACCESS_DENIED = 5,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_NAME = 123,
            ERROR_INVALID_LEVEL = 124,
            ERROR_MORE_DATA = 234,
            ERROR_SESSION_CREDENTIAL_CONFLICT = 1219
        }

        private enum NetError : uint
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
        }


        /// <summary>
        /// Fills bufPtr with a system-allocated array of entriesRead session records, and that
        /// buffer has to be released with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", SetLastError = true)]
        public static extern NET_API_STATUS NetSessionEnum(
         [In, MarshalAs(UnmanagedType.LPWStr)] string serverName,
         [In, MarshalAs(UnmanagedType.LPWStr)] string uncClientName,
         [In, MarshalAs(UnmanagedType.LPWStr)] string userName,
         uint level,
         out IntPtr bufPtr,
         int prefMaxLen,
         out uint entriesRead,
         out uint totalEntries,
         ref IntPtr resume_handle);

        [DllImport("netapi32.dll")]
        public static extern uint NetApiBufferFree(IntPtr Buffer);

        public NetSessionsReport(Hashtable _reportConf) : base(_reportConf)
        {
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams inputObject)
        {
            IntPtr resume_handle = IntPtr.Zero;
            uint entriesRead, totalEntries;
            IntPtr bufPtr = IntPtr.Zero;
            // A null server name makes NetSessionEnum enumerate the sessions on the local
            // computer.
            string serverName = null;
            if (this.serverName != null)
            {
                serverName = this.serverName;
            }
            
            // Level 502 selects the SESSION_INFO_502 layout, so the struct below must match it.
            // The null client and user filters return the sessions of every client and user.
            NET_API_STATUS status = NetSessionEnum(serverName, null, null, 502, out bufPtr, MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, ref resume_handle);
            if (status == NET_API_STATUS.NERR_Success)
            {
                try
                {
                    if (entriesRead == 0)
                    {
                        Logger.FileAnalysisAgent.InfoFormat("no active sessions");
                    }
                    // When isRun is false the remaining entries are skipped, but the loop still
                    // ends normally, so the finally block frees the buffer.
                    for (int i = 0; i < entriesRead; i++)
                    {
                        if (isRun)
                        {
                            // The records sit back to back, so record i starts SIZE_OF * i bytes
                            // past bufPtr. For example, if SIZE_OF were 40, entry 2 would be read
                            // at offset 80.
                            SESSION_INFO_502 structure = (SESSION_INFO_502)Marshal.PtrToStructure(new IntPtr(bufPtr.ToInt64() + (SESSION_INFO_502.SIZE_OF * i)), typeof(SESSION_INFO_502));
                            Hashtable map = JsonAPI.ObjectToHashtable(structure);
                            try
                            {
                                // Reverse lookup of the client name. Any failure, such as a name
                                // that does not resolve, falls back to the name taken from the
                                // native record.
                                System.Net.IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(map["ClientHostList"].ToString());
                                map["ClientHostList"] = hostEntry.HostName;
                            }
                            catch (Exception)
                            {
                                map["ClientHostList"] = structure.ClientHostList;
                            }
                            // Both fields hold seconds counted back from now, so they become the
                            // time the session started and the time of its last activity.
                            map["ConnectedTime"] = GetTimeFormat((int)structure.ConnectedTime);
                            map["IdleTime"] = GetTimeFormat((int)structure.IdleTime);
                            map.Add("ReportID", this.reportId);
                            Logger.FileAnalysisAgent.InfoFormat(JsonAPI.HashtableToJsonString(map));
                            AddReportData(map, serverid);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    Logger.FileAnalysisAgent.ErrorFormat(ex.ToString());
                }
                finally
                {
                    // Runs even when a row throws, so the buffer from a successful enumeration is
                    // freed once in every case.
                    NetApiBufferFree(bufPtr);
                }
            }
            else
            {
                Logger.FileAnalysisAgent.ErrorFormat("ERROR: " + status.ToString());
                return SAConstants.ScheduleStatus.ERROR;
            }

            return SAConstants.ScheduleStatus.SUCCESS;
        }
        /// <summary>
        /// Subtracts the seconds from the current local time and joins the short date and the short
        /// time with two spaces. For example, 3600 seconds at 14:30 gives today's date followed by
        /// 13:30.
        /// </summary>
        private string GetTimeFormat(int seconds)
        {
            DateTime dt = DateTime.Now;
            dt = dt.Subtract(new System.TimeSpan(0, 0, seconds));
            return dt.ToShortDateString() + "  " + dt.ToShortTimeString();
        }
        public enum SESSION_INFO_502_USER_FLAGS : uint
        {
            SESS_GUEST = 0x00000001,
            SESS_NOENCRYPTION = 0x00000002,
        }

        /// <summary>
        /// Sequential layout with Unicode strings mirrors the native record field for field, so the
        /// field order must not change. The string fields are marshaled from the pointers stored in
        /// the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SESSION_INFO_502
        {
            public string ClientHostList;             // LPTSTR sesi502_cname
            public string UserName;                    // LPTSTR sesi502_username
            public uint OpenFilesCount;                  // DWORD sesi502_num_opens
            public uint ConnectedTime;                 // DWORD sesi502_time
            public uint IdleTime;                      // DWORD sesi502_idle_time
            public SESSION_INFO_502_USER_FLAGS sesi502_user_flags;     // DWORD sesi502_user_flags
            public string sesi502_cltype_name;         // LPTSTR sesi502_cltype_name
            public string sesi502_transport;           // LPTSTR sesi502_transport

            /// <summary>
            /// Stride used to step through the buffer, computed once from the marshaled size of the
            /// struct.
            /// </summary>
            public static readonly int SIZE_OF = Marshal.SizeOf(typeof(SESSION_INFO_502));
        }
    }
}
