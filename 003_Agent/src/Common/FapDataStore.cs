/*
 * Keeps the agent's configuration and server connection details in one process-wide dictionary,
 * guarded by readWriteLock for reads and bulk updates. UpdateFromRegistry, reached through
 * Initialize, must fill it first: it creates the keys, and Update later changes only keys that
 * already exist, writing each JSON entry back to the registry. Both update paths normalise
 * Protocol and Port. Once ServerName is non-empty, both point Messenger.Out at the channel type
 * stored under Protocol. The Is...Initialized checks, TryNext's rotation of preferredName and the
 * crash-dump setup read or write this same state.
 */
using System;
using System.Collections.Generic;

namespace Agent.Common
{
    public static class FapDataStore
    {
        /// <summary>
        /// Key of the server address currently preferred; TryNext moves it one step through
        /// ServerName, ServerFQDN, ServerIP and, when loaded, InternetFQDN.
        /// </summary>
        static public string preferredName = "ServerName";

        /// <summary>
        /// Serialises Get with the bulk writes in Update and UpdateFromRegistry; the private
        /// Protocol and Port setters are only called while it is held.
        /// </summary>
        static object readWriteLock = new object();
        /// <summary>
        /// Values are strings or null, except Protocol, which holds a boxed
        /// Constants.MessengerChannelType that callers cast back. The indexer throws
        /// KeyNotFoundException for a key never written, so readers depend on UpdateFromRegistry
        /// having run.
        /// </summary>
        static volatile Dictionary<string, Object> dataMap = new Dictionary<string, Object>();

        public const string STARTUP_ROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";// Assigned using fixed constant
        public const string WER_ROOT = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting";

        /// <summary>
        /// Advances preferredName one step and returns it: ServerName → ServerFQDN → ServerIP →
        /// InternetFQDN → ServerName. ServerIP goes straight back to ServerName when no
        /// InternetFQDN was loaded. An unrecognised current value yields null, which is stored too.
        /// </summary>
        public static string TryNext()
        {
            string next = null;
            if(preferredName == "ServerName")
            {
                next = "ServerFQDN";
            }
            else if (preferredName == "ServerFQDN")
            {
                next = "ServerIP";
            }
            else if (preferredName == "ServerIP")
            {
                if (dataMap.ContainsKey("InternetFQDN"))
                {
                    next = "InternetFQDN";
                }
                else
                {
                    next = "ServerName";
                }
            }// Reached End of Server List
            else if (preferredName == "InternetFQDN"){
                next = "ServerName"; // Cyclic 
            }
            preferredName = next;
            return next;
        }

        /// <summary>
        /// Registers JalrenorUI.exe under the Run key before loading settings. GetFullPath resolves
        /// against the current directory, so the working directory must be the install folder. The
        /// path is quoted so spaces in it survive.
        /// </summary>
        public static bool Initialize()
        {
            Utility.RegistryAPI.Write(FapDataStore.STARTUP_ROOT, "JalrenorUI", @"""" + System.IO.Path.GetFullPath("JalrenorUI.exe") + @"""");

            // The result is UpdateFromRegistry's: true only when a non-empty server name was
            // loaded and the messenger channel set.
            return FapDataStore.UpdateFromRegistry();
        }

        /// <summary>
        /// Waits on readWriteLock, so a value is never read halfway through an update batch; throws
        /// KeyNotFoundException for a key never stored, e.g. InternetFQDN when the registry lacks
        /// it.
        /// </summary>
        public static Object Get(string key)
        {
            Object value = null;
            lock (readWriteLock)
            {
                value = dataMap[key];
            }
            return value;
        }
        /// <summary>
        /// Applies a JSON object from the server and returns true only when every entry was applied
        /// and ServerName is non-empty afterwards. Any exception is logged and gives false,
        /// including KeyNotFoundException when the store was never loaded.
        /// </summary>
        public static bool Update(string jsonString)
        {
            bool isUpdated = false;
            try
            {
                // Trim runs before the prefix test, so whitespace ahead of {"error still counts as
                // an error response.
                if (jsonString == null || jsonString.Trim().Length == 0 || jsonString.Trim().StartsWith("{\"error"))
                {
                    Agent.Log.Logger.Default.ErrorFormat("EXCEPTION :: FapDataStore.UpdateDataStoreFromJson, Json empty/error : {0} ", jsonString);
                }
                else
                {
                    Agent.Log.Logger.Default.InfoFormat("FapDataStore.dataMap to be updated with : {0} ", jsonString);
                    System.Collections.Hashtable table = Utility.JsonAPI.JsonToHashtable(jsonString);
                    lock (readWriteLock)
                    {
                        foreach (System.Collections.DictionaryEntry entry in table)
                        {
                            string key = entry.Key.ToString();

                            // Server field names are renamed to the store's keys first, so
                            // registry value and in-memory key share one name; e.g. AGENT_ID 42 is
                            // written and stored as AgentId = "42".
                            if (key.Equals("AGENT_ID"))
                            {
                                key = "AgentId";
                            }
                            else if (key.Equals("DOMAIN_ID"))
                            {
                                key = "DomainId";
                            }
                            else if(key.Equals("IS_ENABLED"))
                            {
                                // The cast needs a boxed bool; a string such as "true" throws
                                // InvalidCastException, which aborts the rest of the batch through
                                // the outer catch.
                                Reports.FolderManager.isServerEnabled = (bool)entry.Value;
                                key = "IsEnabled";
                            }

                            // Every entry, even keys the store does not hold, is persisted under
                            // the FAP key, where UpdateFromRegistry reads its own keys back. A
                            // null value throws at ToString and stops the batch; entries written
                            // before that stay written.
                            Utility.RegistryAPI.Write(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", key, entry.Value.ToString());

                            // Only keys UpdateFromRegistry already created change in memory;
                            // unknown keys reach the registry alone.
                            if (FapDataStore.dataMap.ContainsKey(key))
                            {
                                // Protocol and Port go through the setters, so an unknown protocol
                                // becomes Http, an empty port becomes 8800, and Protocol stays an
                                // enum rather than a string.
                                if (key.Equals("Protocol"))
                                {
                                    FapDataStore.SetFapServerProtocolIn(entry.Value.ToString());
                                }
                                else if (key.Equals("Port"))
                                {
                                    FapDataStore.SetFapServerPort(entry.Value.ToString());
                                }
                                else
                                {
                                    FapDataStore.dataMap[key] = entry.Value.ToString();
                                }
                            }
                        }// End of foreach

                        // Re-creating the channel here makes a changed Protocol take effect; the
                        // cast relies on the enum the setter stored.
                        if (IsServerInfoInitialized())
                        {
                            Communication.Messenger.Out.SetChannel((Constants.MessengerChannelType)FapDataStore.dataMap["Protocol"]);
                            isUpdated = true;
                        }
                    }// End of lock

                    Agent.Log.Logger.Default.Info("FapDataStore.dataMap UPDATED from JSON");
                    // Logged and printed even when ServerName is empty and the method returns
                    // false.
                    FapDataStore.Print();
                }
            }
            catch (Exception e)
            {
                Agent.Log.Logger.Default.ErrorFormat("EXCEPTION :: FapDataStore.UpdateDataStoreFromJson :\n{0} ", e);
            }

            return isUpdated;
        }

        /// <summary>
        /// Rebuilds the store from the machine name, the domain, the FAP registry values and the
        /// agent executable's file version, writing all keys in one locked block. A failure before
        /// that block, such as a missing executable, leaves the store unchanged and returns false.
        /// True means ServerName is non-empty and the channel was set.
        /// </summary>
        public static bool UpdateFromRegistry()
        {
            bool isUpdated = false;
            string serverProtocol = null;

            string agentId = null;
            string serverName = null;
            string agentName = null;
            string domainName = null;
            string domainId = null;
            string uid = null;
            System.Version fapAgentVer = null;
            string verSubStr = null;
            string serverFQDN = null;
            string serverIP = null;
            string internetFQDN = null;

            string serverPort = null;


            bool isEnabled;
			
			try
			{
                agentName = System.Environment.MachineName;

                try
                {
                    // Only an exception triggers the fallback to the machine name; whatever string
                    // the call returns is kept as is.
                    domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                catch (Exception e)
                {

                    domainName = agentName; // If domain still doesnt work, jalrenor running on a workgroup
                    Agent.Log.Logger.Default.ErrorFormat("domain cannot be identified. Must be a workgroup.: exception {0}", e);
                }

                // Each Read result is cast to string, so a value held as another type throws
                // InvalidCastException and fails the whole load.
                agentId = (string)Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "AgentId");
                domainId = (string)Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "DomainId");
                serverName = (string)Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "ServerName");
                serverProtocol = (string)Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "Protocol");
                serverPort = (string)Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "Port");

                // The executable is picked by the running CLR major version and resolved against
                // the working directory. GetVersionInfo throws if the file is absent, and a null
                // FileVersion makes the Version constructor throw.
                if (System.Environment.Version.Major >= 4)
                {
                    fapAgentVer = new System.Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(@".\DataSecurityPlusAgent.exe").FileVersion);
                }
                else if (System.Environment.Version.Major < 4)
                {
                    fapAgentVer = new System.Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(@".\DataSecurityPlusAgent2.0.exe").FileVersion);
                }
                verSubStr = fapAgentVer.Major.ToString() + fapAgentVer.Minor.ToString() + fapAgentVer.Build.ToString() + fapAgentVer.Revision.ToString();

                serverFQDN = (string)Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "ServerFQDN");
                serverIP = (string)Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "ServerIP");
                object internetFQDNKeyVal = Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "InternetFQDN"); // This is an optional field
                if (internetFQDNKeyVal != null)
                {
                    internetFQDN = (string)internetFQDNKeyVal;
                }

                // A missing flag counts as enabled. Convert.ToBoolean accepts "True"/"False", the
                // form Update writes for IsEnabled, and throws on other text.
                if (StartUp.Initializer.isEndpoint)
                {
                    object flag = Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "IsEndpointEnabled");
                    isEnabled = (flag != null) ? Convert.ToBoolean(flag) : true;
                }
                else
                {
                    object flag = Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "IsEnabled");
                    isEnabled = (flag != null) ? Convert.ToBoolean(flag) : true;
                }

                uid = (string)Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "UID");

                lock (readWriteLock)
                {
                    FapDataStore.dataMap["AgentId"] = agentId;
                    FapDataStore.dataMap["AgentName"] = agentName;
                    FapDataStore.dataMap["DomainId"] = domainId;
                    FapDataStore.dataMap["DomainName"] = domainName;
                    FapDataStore.dataMap["ServerName"] = serverName;
                    FapDataStore.dataMap["FapAgentVer"] = verSubStr;
                    FapDataStore.dataMap["ServerFQDN"] = serverFQDN;
                    FapDataStore.dataMap["ServerIP"] = serverIP;
                    FapDataStore.dataMap["UID"] = uid;
                    // Added only when present, so an earlier value survives a reload that lacks
                    // it, and TryNext keeps offering it.
                    if (internetFQDN != null)
                    {
                        FapDataStore.dataMap["InternetFQDN"] = internetFQDN;
                    }

                    Reports.FolderManager.isServerEnabled = isEnabled;
                    SetFapServerProtocolIn(serverProtocol);
                    SetFapServerPort(serverPort);

                    if (IsServerInfoInitialized())
                    {
                        Communication.Messenger.Out.SetChannel((Constants.MessengerChannelType)FapDataStore.dataMap["Protocol"]);
                        isUpdated = true;
                    }
                }// End of lock
                Agent.Log.Logger.Default.Info("FapDataStore.dataMap UPDATED from REGISTRY");
                FapDataStore.Print();

				
			}
			catch (Exception e)
			{
				Agent.Log.Logger.Default.ErrorFormat("EXCEPTION :: FapDataStore.UpdateDataStoreFromRegistry :\n{0} ", e);
			} 
			
            return isUpdated;
        }//end of UpdateFromRegistry
			
        /// <summary>
        /// These checks index dataMap directly, so they throw KeyNotFoundException until
        /// UpdateFromRegistry has stored the keys. Here a blank AgentName fails, but an empty
        /// DomainName passes; only null fails it.
        /// </summary>
        public static bool IsAgentInfoInitialized()
        {
            bool initialized = true;

            if (FapDataStore.dataMap["AgentName"] == null || FapDataStore.dataMap["AgentName"].ToString().Trim().Length == 0 || FapDataStore.dataMap["DomainName"] == null)
            {
                Agent.Log.Logger.Default.Error("FapDataStore.IsAgentInfoInitialized :: FAP AgentName/DomainName not initialized!!!");
                initialized = false;
            }
            return initialized;
        }
        /// <summary>
        /// Only ServerName is tested; Protocol and Port need no test because their setters always
        /// store a default.
        /// </summary>
        public static bool IsServerInfoInitialized()
        {
            bool initialized = true;
            if (FapDataStore.dataMap["ServerName"] == null || FapDataStore.dataMap["ServerName"].ToString().Trim().Length == 0)
            {
                Agent.Log.Logger.Default.Error("FapDataStore.IsServerInfoInitialized :: FAP ServerName/Protocol/Port not initialized!!!");
                initialized = false;
            }
            return initialized;
        }
        /// <summary>
        /// Both AgentId and UID must be non-blank; UID only comes from the registry, while AgentId
        /// can also arrive through Update's AGENT_ID.
        /// </summary>
        public static bool IsAgentServerInfoInitialized()
        {
            bool initialized = true;
            if (FapDataStore.dataMap["AgentId"] == null || FapDataStore.dataMap["AgentId"].ToString().Trim().Length == 0 || FapDataStore.dataMap["UID"] == null || FapDataStore.dataMap["UID"].ToString().Trim().Length == 0)
            {
                Agent.Log.Logger.Default.Error("FapDataStore.IsAgentServerInfoInitialized :: FAP AgentId/uid not initialized!!!");
                initialized = false;
            }
            return initialized;
        }

        /// <summary>
        /// Resets to Http first, so null, empty or unrecognised input such as "ftp" ends as Http;
        /// matching ignores case, so "HTTPS" gives Https.
        /// </summary>
        private static void SetFapServerProtocolIn(string protocol)
        {
            FapDataStore.dataMap["Protocol"] = Constants.MessengerChannelType.Http;
            if (protocol != null && !protocol.Equals(""))
            {
                if (protocol.Equals("http", StringComparison.OrdinalIgnoreCase))
                {
                    FapDataStore.dataMap["Protocol"] = Constants.MessengerChannelType.Http;
                }
                else if (protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    FapDataStore.dataMap["Protocol"] = Constants.MessengerChannelType.Https;
                }
                else if (protocol.Equals("rpc", StringComparison.OrdinalIgnoreCase))
                {
                    FapDataStore.dataMap["Protocol"] = Constants.MessengerChannelType.Rpc;
                }
            }
        }

        /// <summary>
        /// Defaults to "8800" for null or empty input; any other text, even non-numeric, is stored
        /// unchanged.
        /// </summary>
        private static void SetFapServerPort(string port)
        {
            FapDataStore.dataMap["Port"] = "8800";
            if (port != null && !port.Equals(""))
            {
                FapDataStore.dataMap["Port"] = port;
            }
        }

        public static void Print()
        {
            foreach (KeyValuePair<string, object> kval in FapDataStore.dataMap)
            {
                Agent.Log.Logger.Default.InfoFormat("FapDataStore.dataMap :: {0} - {1}", kval.Key, kval.Value);
            }
        }

        /// <summary>
        /// Serialises the whole store, Protocol enum included, as the message body; Messenger.Out
        /// returns null without sending unless server info is set and the channel is alive.
        /// </summary>
        public static void SendTestPacket()
        {
            Communication.Messenger.Out.SendMessage(Constants.AgentToServerMsgType.Communication, Utility.JsonAPI.ObjectToJsonString(FapDataStore.dataMap));
        }

        /// <summary>
        /// AgentId is held as a string; Convert.ToInt64 gives 0 for null, throws FormatException
        /// for non-numeric text, and Get throws before the store is loaded.
        /// </summary>
        public static long getServerId()
        {
            return Convert.ToInt64(Get("AgentId"));
        }

        /// <summary>
        /// Opens an HKLM subkey for writing, creating it when absent; CreateSubKey also returns a
        /// writable key, so callers can SetValue either way.
        /// </summary>
        private static Microsoft.Win32.RegistryKey GetRegistry(string regKey)
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey, true);

            if (key == null)
            {
                Console.WriteLine("{0} null", regKey);
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKey);
            }
            else
            {
                Console.WriteLine("{0} not null", regKey);
            }

            return key;
        }

        /// <summary>
        /// Sets up Windows Error Reporting local dumps for four processes, only when the WER root
        /// already exists. Each gets LocalDumps\&lt;name&gt; with a dump folder, a count of five
        /// and DumpType 2, which selects full dumps. Entries already holding any value are left
        /// alone, so repeated calls change nothing. Errors, such as no write access to HKLM, are
        /// logged at info level.
        /// </summary>
        public static void CreateCrashDumpRegistries()
        {
            try
            {
                string[] procList = { "BravaTix.exe", "DataSecurityPlusAgent.exe", "JalrenorUI.exe", "explorer.exe" };
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(WER_ROOT, true);

                if (regKey != null)
                {
                    Agent.Log.Logger.Event.InfoFormat("WER_ROOT not null");

                    string localDumpsPath = WER_ROOT + "\\LocalDumps";
                    Microsoft.Win32.RegistryKey localDumpsKey = GetRegistry(localDumpsPath);

                    if (localDumpsKey != null)
                    {
                        foreach (string proc in procList)
                        {
                            string entry = localDumpsPath + @"\" + proc;
                            Microsoft.Win32.RegistryKey dumpEntryKey = GetRegistry(entry);
                            if (dumpEntryKey != null)
                            {
                                Agent.Log.Logger.Event.InfoFormat("{0} value count: {1}", entry, dumpEntryKey.ValueCount);
                                if (dumpEntryKey.ValueCount == 0)
                                {
                                    // Example: BaseDirectory C:\Agent\bin\ loses its trailing
                                    // slash, is cut at the last backslash to C:\Agent, and becomes
                                    // C:\Agent\logs.
                                    string logsDirPath = AppDomain.CurrentDomain.BaseDirectory;
                                    if (logsDirPath.EndsWith(@"\"))
                                    {
                                        logsDirPath = logsDirPath.Substring(0, logsDirPath.Length - 1);
                                    }
                                    logsDirPath = logsDirPath.Substring(0, logsDirPath.LastIndexOf(@"\"));
                                    logsDirPath += @"\logs";
                                    dumpEntryKey.SetValue("DumpFolder", logsDirPath);
                                    dumpEntryKey.SetValue("DumpCount", 5);
                                    dumpEntryKey.SetValue("DumpType", 2);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Agent.Log.Logger.Event.InfoFormat("WER_ROOT null");
                }
            }
            catch (Exception wer_ex)
            {
                Agent.Log.Logger.Event.InfoFormat("Exception creating dump registries: {0}", wer_ex);
            }
        }// End of InitWer
    }//End of class
}//End of namespace
