/*
 * Holds the agent's settings in a static, lock-guarded dictionary filled from the registry.
 * UpdateFromRegistry reads agent and server values, fills in default protocol and port, and
 * switches the outgoing messenger channel once a server name is present; Initialize just calls it.
 * Update takes a server JSON reply but only writes IsFAnEnabled back to the registry. TryNext
 * rotates preferredName through the server-address keys. Get, the Is*Initialized checks and
 * getServerId read the dictionary, so they need UpdateFromRegistry to have stored the keys first.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using FileAnalysisAgent.Log;
using Constants;
using Utility;

namespace FileAnalysisAgent.Common
{
    public static class FapDataStore
    {
        private static object readWriteLock = new object();
        /// <summary>
        /// Get, Update and UpdateFromRegistry go through readWriteLock; TryNext, the Is*Initialized
        /// checks and Print read the dictionary without it.
        /// </summary>
        private static volatile Dictionary<string, object> dataMap = new Dictionary<string, object>();

        /// <summary>
        /// Key name of the server address currently chosen; TryNext advances it.
        /// </summary>
        public static string preferredName = "ServerName";

        /// <summary>
        /// Rotates ServerName → ServerFQDN → ServerIP → InternetFQDN → ServerName, skipping
        /// InternetFQDN when the store has none, and returns the new key. Any other current value
        /// gives null and stores it, and from null every later call also returns null.
        /// </summary>
        public static string TryNext()
        {
            string ret = null;
            if (preferredName == "ServerName")
            {
                ret = "ServerFQDN";
            }
            else if (preferredName == "ServerFQDN")
            {
                ret = "ServerIP";
            }
            else if (preferredName == "ServerIP")
            {
                if (dataMap.ContainsKey("InternetFQDN"))
                {
                    ret = "InternetFQDN";
                }
                else 
                {
                    ret = "ServerName";
                }
            }
            else if (preferredName == "InternetFQDN") 
            {
                ret = "ServerName";
            }
            preferredName = ret;
            return ret;
        }

        public static bool Initialize()
        {
            return UpdateFromRegistry();
        }

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException for a key that was never stored,
        /// rather than returning null.
        /// </summary>
        public static object Get(string key)
        {
            object ret = null;
            lock (readWriteLock)
            {
                ret = dataMap[key];
            }
            return ret;
        }

        /// <summary>
        /// Rejects null or blank text and text starting with {"error. Of the parsed JSON only
        /// serverInfo.IsFAnEnabled is used, and it goes to the registry, not to dataMap; it reaches
        /// dataMap on the next UpdateFromRegistry. Returns false in every path.
        /// </summary>
        public static bool Update(string jsonString)
        {
            bool ret = false;
            try
            {
                if (jsonString == null || jsonString.Trim().Length == 0 || jsonString.Trim().StartsWith("{\"error"))
                {
                    Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: FapDataStore.UpdateDataStoreFromJson, Json empty/error : {0} ", jsonString);
                }
                else
                {
                    Logger.FileAnalysisAgent.InfoFormat("FapDataStore.dataMap to be updated with : {0} ", jsonString);
                    
                    Hashtable props = JsonAPI.JsonToHashtable(jsonString);
                   
                    lock (readWriteLock)
                    {
                        if (props.ContainsKey("serverInfo"))
                        {
                            // The serverInfo value is turned back into text and parsed again into
                            // its own table.
                            Hashtable serverinfomap = JsonAPI.JsonToHashtable(props["serverInfo"].ToString());
                            //it should be serverinfo map.
                            if (serverinfomap.ContainsKey("IsFAnEnabled"))
                            {
                                RegistryAPI.Write("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsFAnEnabled", serverinfomap["IsFAnEnabled"].ToString());
                            }
                        }
                    }
                    Logger.FileAnalysisAgent.Info("FapDataStore.dataMap UPDATED from JSON");
                }
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: JalrenorDataStore.UpdateDataStoreFromJson :\n{0} ", e);
            }
            return ret;
        }

        public static bool UpdateFromRegistry()
        {
            bool ret = false;
            string protocol = null;
            string agentId = null;
            string name = null;
            string serverName = null;
            string port = null;
            string domainId = null;
            string domainName = null;
            Version ver = null;
            string serverFQDN = null;
            string serverIP = null;
            string internetFQDN = null;
            string uid = null;
            // dataMap is left untouched if any read before the lock below throws.
            bool isFAnEnabled = true;
            try
            {
                name = System.Environment.MachineName;
                try
                {
                    domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                catch (Exception x)
                {
                    // Falling back to the machine name keeps a domain lookup failure from stopping
                    // the load.
                    domainName = name;
                    Logger.FileAnalysisAgent.ErrorFormat("domain cannot be identified. Must be a workgroup.: exception {0}", x);
                }
                agentId = (string)RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "AgentId");
                domainId = (string)RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "DomainId");
                serverName = (string)RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "ServerName");
                protocol = (string)RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "Protocol");
                port = (string)RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "Port");
                // The version is read from the executable beside this program.
                ver = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileAnalysisAgent.exe")).FileVersion);
                String agentVersion = ver.Major.ToString() + ver.Minor.ToString() + ver.Build.ToString() + ver.Revision.ToString();
                serverFQDN = (String)RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "ServerFQDN");
                serverIP = (String)RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "ServerIP");
                object internetFqdnValue = RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "InternetFQDN");
                if (internetFqdnValue != null)
                {
                    internetFQDN = (String)internetFqdnValue;
                }
                // Convert.ToBoolean turns a null value into false and parses "True"/"False" text;
                // any other text throws and stops the load.
                bool isEnabled = Convert.ToBoolean(RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsEnabled"));
                isFAnEnabled = Convert.ToBoolean(RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsFAnEnabled"));
                uid = (String)RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "UID");
                lock (readWriteLock)
                {
                    dataMap["AgentId"] = agentId;
                    dataMap["AgentName"] = name;
                    dataMap["DomainId"] = domainId;
                    dataMap["DomainName"] = domainName;
                    dataMap["ServerName"] = serverName;
                    dataMap["FapAgentVer"] = agentVersion;
                    dataMap["ServerFQDN"] = serverFQDN;
                    dataMap["ServerIP"] = serverIP;
                    dataMap["UID"] = uid;
                    dataMap["IsFAnEnabled"] = isFAnEnabled;
                    // When the registry has no value, an earlier InternetFQDN entry stays in
                    // place, so TryNext keeps offering it.
                    if (internetFQDN != null)
                    {
                        dataMap["InternetFQDN"] = internetFQDN;
                    }
                    SetFapServerProtocolIn(protocol);
                    SetFapServerPort(port);
                    // The outgoing channel is switched, and true returned, only when ServerName is
                    // non-blank; by this point protocol and port always have values through the
                    // defaults.
                    if (IsServerInfoInitialized())
                    {
                        Communication.Messenger.Out.SetChannel((MessengerChannelType)dataMap["Protocol"]);
                        ret = true;
                    }
                }
                Logger.FileAnalysisAgent.Info("FapDataStore.dataMap UPDATED from REGISTRY");
                Print();
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: FapDataStore.UpdateDataStoreFromRegistry :\n{0} ", e);
            }
            return ret;
        }

        /// <summary>
        /// These checks read dataMap with the indexer, so they throw KeyNotFoundException unless
        /// UpdateFromRegistry has already stored the keys.
        /// </summary>
        public static bool IsAgentInfoInitialized()
        {
            bool ret = true;
            if (dataMap["AgentName"] == null || dataMap["AgentName"].ToString().Trim().Length == 0 || dataMap["DomainName"] == null)
            {
                Logger.FileAnalysisAgent.Error("FapDataStore.IsAgentInfoInitialized :: FAP AgentName/DomainName not initialized!!!");
                ret = false;
            }
            return ret;
        }

        public static bool IsServerInfoInitialized()
        {
            bool ret = true;
            if (dataMap["ServerName"] == null || dataMap["ServerName"].ToString().Trim().Length == 0)
            {
                Logger.FileAnalysisAgent.Error("FapDataStore.IsServerInfoInitialized :: FAP ServerName/Protocol/Port not initialized!!!");
                ret = false;
            }
            return ret;
        }

        public static bool IsAgentServerInfoInitialized()
        {
            bool ret = true;
            if (dataMap["AgentId"] == null || dataMap["AgentId"].ToString().Trim().Length == 0 || dataMap["UID"] == null || dataMap["UID"].ToString().Trim().Length == 0)
            {
                Logger.FileAnalysisAgent.Error("FapDataStore.IsAgentServerInfoInitialized :: FAP AgentId/uid not initialized!!!");
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Defaults to HTTP and replaces it only for "http", "https" or "rpc" in any letter case;
        /// any other text keeps HTTP.
        /// </summary>
        private static void SetFapServerProtocolIn(string protocol)
        {
            dataMap["Protocol"] = MessengerChannelType.HTTP;
            if (protocol != null && !protocol.Equals(""))
            {
                if (protocol.Equals("http", StringComparison.OrdinalIgnoreCase))
                {
                    dataMap["Protocol"] = MessengerChannelType.HTTP;
                }
                else if (protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    dataMap["Protocol"] = MessengerChannelType.HTTPS;
                }
                else if (protocol.Equals("rpc", StringComparison.OrdinalIgnoreCase))
                {
                    dataMap["Protocol"] = MessengerChannelType.RPC;
                }
            }
        }

        /// <summary>
        /// Port stays a string; an empty or missing registry value gives "8800".
        /// </summary>
        private static void SetFapServerPort(string port)
        {
            dataMap["Port"] = "8800";
            if (port != null && !port.Equals(""))
            {
                dataMap["Port"] = port;
            }
        }

        public static void Print()
        {
            foreach (KeyValuePair<string, object> pair in dataMap)
            {
                Logger.FileAnalysisAgent.InfoFormat("FapDataStore.dataMap :: {0} - {1}", pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Sends the whole dataMap, protocol and port included, as the JSON body of a ping.
        /// </summary>
        public static void SendTestPacket()
        {
            Communication.Messenger.Out.SendMessage(AgentToServerMsgType.HTTP_PING, JsonAPI.ObjectToJsonString(dataMap));
            
        }


        /// <summary>
        /// Returns AgentId converted to long; Get throws if AgentId was never stored, and
        /// non-numeric text makes Convert.ToInt64 throw.
        /// </summary>
        public static long getServerId()
        {
            return Convert.ToInt64(FapDataStore.Get("AgentId"));
        }
    }
}
