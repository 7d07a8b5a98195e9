/*
 * Finds which remote computer a file event came from, using the logon session recorded on the
 * event. GetSourceIP rebuilds the logon ID and reads that session from LSA. For network logons it
 * lists the user's server sessions with NetSessionEnum, estimates when each began, and picks the
 * one closest to the LSA logon time, with idle time as the tie-breaker. Results go to ClientIpList
 * and ClientHostList and are cached per logon ID on the single shared instance. Other logons
 * resolve to the local host.
 */
namespace Agent.Reports.AuditReport
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Utility;
    using Event = Utility.ProcessMonitor.Event;

    public class EventSourceResolver
    {
        private static object syncInstance = new object ();

        [DllImport ("netapi32.dll", EntryPoint = "NetSessionEnum", SetLastError = true)]
        public static extern EventSourceResolver.NET_API_STATUS NetSessionEnum ([In,MarshalAs(UnmanagedType.LPWStr)] string serverName, [In,MarshalAs(UnmanagedType.LPWStr)] string uncClientName, [In,MarshalAs(UnmanagedType.LPWStr)] string userName, uint level, out IntPtr bufPtr, int prefMaxLen, out uint entriesRead, out uint totalEntries, ref IntPtr resume_handle);

        /// <summary>
        /// Maps the logon ID number built in GetSourceIP to its resolved client, so each logon is
        /// resolved once until the map is cleared.
        /// </summary>
        private Dictionary<long, Client> sessionLogonidMap = new Dictionary<long, Client>();

        private Dictionary<string, string> sidNameMapping = new Dictionary<string, string>();

        [DllImport ("secur32.dll", EntryPoint = "LsaFreeReturnBuffer")]
        private static extern uint LsaFreeReturnBuffer(IntPtr buffer);

        [DllImport ("Secur32.dll", EntryPoint = "LsaEnumerateLogonSessions")]
        private static extern uint LsaEnumerateLogonSessions(out ulong LogonSessionCount, out IntPtr LogonSessionList);

        [DllImport("Secur32.dll", EntryPoint = "LsaGetLogonSessionData")]
        private static extern uint LsaGetLogonSessionData(IntPtr luid, out IntPtr ppLogonSessionData);
        private static volatile EventSourceResolver instance;

        [DllImport ("netapi32.dll")]
        public static extern uint NetApiBufferFree(IntPtr Buffer);
        private Dictionary<string, string> ipHostNameMapping = new Dictionary<string, string>();
        /// <summary>
        /// Created with the singleton, so the local address is resolved once; it serves as the
        /// client for non-network logons.
        /// </summary>
        public Client localHost = new Client();

        /// <summary>
        /// Passed as prefMaxLen so NetSessionEnum allocates a buffer large enough to return every
        /// entry in one call.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;

        private EventSourceResolver()
        {
        }

        /// <summary>
        /// Lazy singleton: the volatile field and the second null check inside the lock mean the
        /// lock is taken only until the instance exists.
        /// </summary>
        public static EventSourceResolver Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncInstance)
                    {
                        if (instance == null)
                        {
                            instance = new EventSourceResolver();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Without LuidHighPart on the event, both LUID parts stay 0.
        /// </summary>
        public void GetSourceIP(Event evt)
        {
            LUID luid = new LUID();
            if (evt.eventMap.ContainsKey("LuidHighPart"))
            {
                 Int32.TryParse(evt.eventMap["LuidHighPart"].ToString(), out luid.HighPart);
                 UInt32.TryParse(evt.eventMap["LuidLowPart"].ToString(), out luid.LowPart);

            }
            // The parts are joined as decimal text, not combined numerically: HighPart 0 and
            // LowPart 999 give "0999", parsed as 999.
            string id = luid.HighPart.ToString() + luid.LowPart.ToString();
            long sessionid = -1;
            Client resolvedClient;

			 try
            {
                Int64.TryParse(id, out sessionid);
            }
            catch (Exception ex)
            {
                Log.Logger.Driver.ErrorFormat("luid string format exception" + "{0}", ex);
                return;
            }
            resolvedClient = null;
            // A cached logon returns at once without calling LSA or NetSessionEnum.
            if (sessionLogonidMap.ContainsKey(sessionid))
            {
                resolvedClient = sessionLogonidMap[sessionid];
                evt.eventMap["ClientIpList"] = resolvedClient.ip;
                evt.eventMap["ClientHostList"] = resolvedClient.getHost();
                return;
            }
   
            if (sessionid != -1L)
            {
                 IntPtr session_data = IntPtr.Zero;
                 // LsaGetLogonSessionData takes a pointer to the LUID, so it is copied into
                 // unmanaged memory; the finally block frees it along with the LSA result buffer.
                 IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(luid));
                 long logontime = 0;
                 System.Runtime.InteropServices.Marshal.StructureToPtr(luid, ptr, true);
                SECURITY_LOGON_SESSION_DATA data = new SECURITY_LOGON_SESSION_DATA();
                long logonType = 0;
                try
                {
                    String username = null;

                    LsaGetLogonSessionData(ptr, out session_data);
                    // When the session has no SID, nothing is written or cached, so the event's
                    // client fields are left as they were.
                    data = (SECURITY_LOGON_SESSION_DATA)Marshal.PtrToStructure(session_data, typeof(SECURITY_LOGON_SESSION_DATA));

                    // memory pointer to the structure 
                    if (data.PSiD != IntPtr.Zero)
                    {
                        username = Marshal.PtrToStringUni(data.Username.buffer).Trim();
                        logontime = (long)data.LoginTime;
                        logonType = data.LogonType;
                        // Only Network (3) and NetworkCleartext (8) logons with a user name and a
                        // positive logon time are matched against server sessions; every other
                        // logon is attributed to localHost.
                        if (username != null && logontime > 0 &&
                            (logonType == (long)SECURITY_LOGON_TYPE.Network || logonType == (long)SECURITY_LOGON_TYPE.NetworkCleartext))
                        {
                            Log.Logger.Driver.InfoFormat("luid " + Marshal.ReadIntPtr(ptr).ToString() + " User: " + username + "LogonTime:" + logontime);
                            // The cache is emptied once it holds 1000 entries, a limit checked
                            // only on this path, before the new entry is added.
                            if (sessionLogonidMap.Count >= 1000)
                            {
                                sessionLogonidMap.Clear();
                            }
                            resolvedClient = getClientInformation(username, logontime);
                            Log.Logger.Driver.InfoFormat("clientiplist : {0}. Map count is {1}", JsonAPI.ObjectToJsonString(resolvedClient), sessionLogonidMap.Count);
                        }
                        else
                        {
                            Log.Logger.Event.InfoFormat("no logon session for luid {0}", Marshal.PtrToStructure(ptr, typeof(LUID)));
                            resolvedClient = localHost;

                        }
                        evt.eventMap["ClientIpList"] = resolvedClient.ip;
                        evt.eventMap["ClientHostList"] = resolvedClient.getHost();
                        // Caching here lets later events of the same logon skip the LSA and
                        // NetSessionEnum calls.
                        sessionLogonidMap.Add(sessionid, resolvedClient);
                    }
 
                }
                catch (Exception ex)
                {
                    // Any failure, including a null client when no server session matched, writes
                    // "-" to both fields and leaves the ID uncached, so the next event for it
                    // tries again.
                    Log.Logger.Driver.InfoFormat("exception while getting client ip {0}", ex);
                    evt.eventMap["ClientIpList"] = "-";
                    evt.eventMap["ClientHostList"] = "-";
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                    LsaFreeReturnBuffer(session_data); 
                }

            }

        }

        /// <summary>
        /// Lists the user's server sessions, then picks the one whose estimated start is nearest to
        /// the LSA logon time.
        /// </summary>
        private Client getClientInformation(String userName, long logonTime)
        {
            Dictionary<long, Client> netSessions = updateUserSessionInformation(userName);
            return getBestMatch(netSessions, logonTime);

        }

        /// <summary>
        /// Keys are estimated session start times in FILETIME ticks (100 ns), and LogonTime is the
        /// LSA logon time in the same unit; the smallest absolute difference wins, the first one on
        /// ties. Example: differences of 3,000,000 and 40,000,000 pick the first.
        /// </summary>
        private Client getBestMatch(Dictionary<long, Client> netSessions, long LogonTime)
        {

            Dictionary<long, Client> bestMatchs = new Dictionary<long, Client>();
            Client bestMatch = null;
            long delta = -1L;
            foreach (KeyValuePair<long, Client> entry in netSessions)
            {
                long absolute_difference = Math.Abs(entry.Key - LogonTime);
                Log.Logger.Driver.InfoFormat("absolute _difference " + absolute_difference + " netSession " + entry.Key);
                // Candidates within one second collect in bestMatchs; more than one means the start
                // times cannot tell them apart.
                if (absolute_difference <= 10000000L)
                {
                    bestMatchs[entry.Key] = entry.Value;
                }
                if (absolute_difference < delta || delta == -1L)
                {
                    delta = absolute_difference;
                    bestMatch = entry.Value;
                }
            }
            // When two or more sessions start within one second of the logon,
            // getBestMatchByIdleTime chooses among all of netSessions, not only those candidates;
            // an empty dictionary yields null.
            if (bestMatchs.Count != 1 && bestMatchs.Count > 0)
            {
                bestMatch = getBestMatchByIdleTime(netSessions, LogonTime);

            }
            return bestMatch;
        }

        /// <summary>
        /// An idle time of 0 or 1 takes the entry outright, so the last such entry wins; otherwise
        /// the smallest idle time wins, the first one on ties. Example: idle times 5, 1, 0 pick the
        /// third; 5, 0, 3 pick the second.
        /// </summary>
        private Client getBestMatchByIdleTime(Dictionary<long, Client> netSessions, long LogonTime)
        {
            Client bestMatch = null;

            long idleTimeDelt = -1L;
            foreach (KeyValuePair<long, Client> entry in netSessions)
            {

                long idleTime = entry.Value.IdleTime;
                Log.Logger.Driver.InfoFormat("idleTime " + idleTime + " netSession " + entry.Key);
                if (idleTime <= 1)
                {
                    bestMatch = entry.Value;
                    idleTimeDelt = idleTime;
                }
                else if ((idleTimeDelt == -1L) || (idleTime < idleTimeDelt))
                {
                    bestMatch = entry.Value;
                    idleTimeDelt = idleTime;
                }
            }
            return bestMatch;
        }

        private Dictionary<long, Client> updateUserSessionInformation(String userName)
        {
            Dictionary<long, Client> netSessions = new Dictionary<long, Client>();
            IntPtr dataPoint = IntPtr.Zero;
            IntPtr resume_handle = IntPtr.Zero;
            try
            {

                // Level 502 returns SESSION_INFO_502 records for userName on the local server; any
                // status other than success throws, and the catch returns whatever dictionary has
                // been filled, here empty.
                var status =
                    NetSessionEnum(null, null, userName, 502, out dataPoint,
                                   MAX_PREFERRED_LENGTH, out uint entriesRead,
                                   out uint totalEntries, ref resume_handle);
                if (status != NET_API_STATUS.NERR_Success)
                {
                    throw new InvalidOperationException(status.ToString());
                }
                if (entriesRead == 0)
                {

                    Log.Logger.Event.InfoFormat("no netsession entries for this user");

                }

                // ToFileTime gives UTC FILETIME ticks; subtracting sesi502_time seconds times
                // 10,000,000 estimates when each session began. Example: a session active 30
                // seconds maps to now - 300,000,000. Sessions with the same estimate overwrite one
                // another.
                long now = (DateTime.Now).ToFileTime();
                {
                    var i = 0;
                    SESSION_INFO_502 info;
                    for (; i < entriesRead; i++)
                    {
                        // Records lie back to back in the returned buffer, so record i starts
                        // SIZE_OF * i bytes after dataPoint.
                        info =
                            (SESSION_INFO_502)
                            System.Runtime.InteropServices.Marshal.PtrToStructure(
                                new IntPtr(dataPoint.ToInt64() + SESSION_INFO_502.SIZE_OF * i),
                                typeof(SESSION_INFO_502));
                        Client client = new Client(info);
                        Log.Logger.Driver.ErrorFormat("{0} {1}  {2} {3} ", now - info.sesi502_time * 10000000L, info.sesi502_cname, now, info.sesi502_time);
                        netSessions[now - info.sesi502_time * 10000000L] = client;
                    }

                }

            }
             catch (Exception  ex)
            {
                Log.Logger.Driver.InfoFormat("exception while getting client ip {0}", ex);
            }
            finally
            {
                NetApiBufferFree(dataPoint);
            }
            return netSessions;
        }




        /// <summary>
        /// Status codes NetSessionEnum may return; only NERR_Success lets
        /// updateUserSessionInformation read the buffer.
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
            ERROR_INVALID_LEVEL = 0x7C,
            ERROR_MORE_DATA = 234,
            ERROR_SESSION_CREDENTIAL_CONFLICT = 1219

        }
        /// <summary>
        /// Sequential Unicode layout matching the native level-502 record; SIZE_OF is the stride
        /// used to walk the returned array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SESSION_INFO_502
        {
            public string sesi502_cname;
            public string sesi502_username;
            public uint sesi502_num_opens;
            public uint sesi502_time;
            public uint sesi502_idle_time;
            public SESSION_INFO_502_USER_FLAGS sesi502_user_flags;
            public string sesi502_cltype_name;
            public string sesi502_transport;

            public static readonly int SIZE_OF = Marshal.SizeOf(typeof(SESSION_INFO_502));
        }
        public enum SESSION_INFO_502_USER_FLAGS : uint
        {
            SESS_GUEST = 1,
            SESS_NOENCRYPTION = 2
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr buffer;
        }

        /// <summary>
        /// LowPart comes before HighPart to match the native LUID layout that is copied into
        /// unmanaged memory for the LSA call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }
        /// <summary>
        /// Mirrors the native layout so PtrToStructure can read the buffer from
        /// LsaGetLogonSessionData; LoginTime is in FILETIME ticks, matching the session estimates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_LOGON_SESSION_DATA
        {
            public UInt32 Size;
            public LUID LoginID;
            public LSA_UNICODE_STRING Username;
            public LSA_UNICODE_STRING LoginDomain;
            public LSA_UNICODE_STRING AuthenticationPackage;
            public UInt32 LogonType;
            public UInt32 Session;
            public IntPtr PSiD;
            public UInt64 LoginTime;
            public LSA_UNICODE_STRING LogonServer;
            public LSA_UNICODE_STRING DnsDomainName;
            public LSA_UNICODE_STRING Upn;
            public LSA_UNICODE_STRING HomeDirectory;
            public LSA_UNICODE_STRING HomeDirectoryDrive;
        }

        /// <summary>
        /// Members after Interactive count up from 2, so Network is 3 and NetworkCleartext is 8,
        /// the two values GetSourceIP treats as remote logons.
        /// </summary>
        private enum SECURITY_LOGON_TYPE : uint
        {
            Interactive = 2,
            Network, Batch, Service, Proxy, Unlock, NetworkCleartext, NewCredentials, RemoteInteractive, CachedInteractive, CachedRemoteInteractive, CachedUnlock
        }

    }
}
