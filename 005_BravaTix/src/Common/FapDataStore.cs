/*
 * Keeps the agent's server and identity settings in one shared key/value map and hands values out
 * through Get. The map is filled at startup from the registry and later merged with JSON passed to
 * Update. UpdateFromRegistry must run first, because the Is...Initialized checks index the map
 * directly and assume its keys exist. Each update ends by checking that ServerName is set and, if
 * so, pointing the outgoing messenger at the stored protocol. TryNext rotates preferredName
 * through the address keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Utility;
using log4net;
using Constants;
using BravaTix.Log;
using BravaTix.Communication;

namespace BravaTix.Common
{
    public static class FapDataStore
    {
        /// <summary>
        /// Update writes server-sent values under this key, so UpdateFromRegistry reads them back
        /// after a restart.
        /// </summary>
        private const string REGISTRY_FULL_PATH = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP";

        /// <summary>
        ///  Get a new preferred name out of the fixed server address names in FAP.
        /// </summary>
        /// <returns>New Preferred Name</returns>
        public static string TryNext()
        {
            // Cycles ServerName -> ServerFQDN -> ServerIP -> InternetFQDN -> ServerName.
            // InternetFQDN is skipped when the map has no such key; UpdateFromRegistry stores it
            // only if the registry has it. Any other current value, null included, leaves the
            // result null.
            string newPreferredName = null;

            if (preferredName == "ServerName")
            {
                newPreferredName = "ServerFQDN";
            }
            else if (preferredName == "ServerFQDN")
            {
                newPreferredName = "ServerIP";
            }
            else if (preferredName == "ServerIP")
            {
                if (dataMap.ContainsKey("InternetFQDN"))
                {
                    newPreferredName = "InternetFQDN";
                }
                else
                {
                    newPreferredName = "ServerName";
                }
            }
            else if (preferredName == "InternetFQDN")
            {
                newPreferredName = "ServerName";
            }

            // The new name is both stored and returned, so the next call continues the cycle from
            // here. For example, starting from ServerIP with no InternetFQDN, the call returns
            // ServerName.
            preferredName = newPreferredName;

            return newPreferredName;
        }

        /// <summary>
        /// Calling UpdateFromRegistry for first time initialization.
        /// </summary>
        /// <returns>Return true, if server info is initialized.</returns>
        static public bool Initialize()
        {
            // The first fill comes from the registry alone; Update later merges JSON on top of it.
            return UpdateFromRegistry();
        }

        /// <summary>
        /// To get the value corresponding to the key in dataMap.
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>Value corresponding to the key.</returns>
        static public Object Get(String key)
        {
            Object value = null;
            // A missing key gives null here, unlike the direct indexing in the Is...Initialized
            // checks.
            lock (readWriteLock)
            {
                if (dataMap.ContainsKey(key))
                {
                    value = dataMap[key];
                }
            }
            return value;
        }

        /// <summary>
        /// Update the FapDataStore.dataMap with the new jsonString.
        /// </summary>
        /// <param name="jsonString">New Json string</param>
        /// <returns>Return true, if server info is initialized.</returns>
        static public bool Update(string jsonString)
        {
            bool result = false;
            try
            {
                // Null or blank input, or a body starting with {"error, is rejected before
                // anything is written, and false is returned.
                if (jsonString == null || jsonString.Trim().Length == 0 || jsonString.Trim().StartsWith("{\"error"))
                {
                    Logger.Endpoint.ErrorFormat("EXCEPTION :: FapDataStore.UpdateDataStoreFromJson, Json empty/error : {0} ", jsonString);
                    return result;
                }


                Logger.Endpoint.InfoFormat("FapDataStore.dataMap to be updated with : {0} ", jsonString);

                // Convert jsonString to hashtable.
                Hashtable receivedData = Utility.JsonAPI.JsonToHashtable(jsonString);

                // The whole merge and the channel switch run under the lock, so Get and Print
                // never see a half-applied update.
                lock (readWriteLock)
                {
                    foreach (DictionaryEntry entry in receivedData)
                    {
                        string entryKey = entry.Key.ToString();

                        // Three upper-case JSON keys are renamed to the names the registry and map
                        // use; for example, AGENT_ID becomes AgentId. Every entry, known or not,
                        // is then written to the registry.
                        if (entryKey.Equals("AGENT_ID"))
                            entryKey = "AgentId";
                        else if (entryKey.Equals("DOMAIN_ID"))
                            entryKey = "DomainId";
                        else if (entryKey.Equals("IS_ENABLED"))
                            entryKey = "IsEnabled";

                        // Write this data to the registry. Replace if already exist.
                        RegistryAPI.Write(REGISTRY_FULL_PATH, entryKey, entry.Value.ToString());

                        // Check whether this key is already exist in the dataMap.
                        if (dataMap.ContainsKey(entryKey))
                        {
                            // Only keys already in the map change in memory; unknown keys are
                            // persisted to the registry only. Protocol and Port go through their
                            // setters so they get the enum value or the default, and every other
                            // value is stored as its string form.
                            if (entryKey.Equals("Protocol"))
                            {
                                SetFapServerProtocolIn(entry.Value.ToString());
                            }
                            else if (entryKey.Equals("Port"))
                            {
                                SetFapServerPort(entry.Value.ToString());
                            }
                            else
                            {
                                dataMap[entryKey] = entry.Value.ToString();
                            }
                        }
                    }

                    // Returns true, if server info is initialized.
                    if (IsServerInfoInitialized())
                    {
                        // The cast relies on Protocol holding a MessengerChannelType, and
                        // SetFapServerProtocolIn is the only code that writes that key.
                        Communication.Messenger.Out.SetChannel((MessengerChannelType)dataMap["Protocol"]);

                        result = true;
                    }
                }
                // This line is reached whether or not ServerName is set. The return value tells
                // the caller whether the channel was switched.
                Logger.Endpoint.Info("FapDataStore.dataMap UPDATED from JSON");

                Print();
            }
            catch (Exception e)
            {
                //Will retry this method until success.
                Logger.Endpoint.ErrorFormat("EXCEPTION :: FapDataStore.UpdateDataStoreFromJson :\n{0} ", e);
            }

            // Returns false on rejection, on any exception, or when ServerName is still blank.
            // Registry writes made before a failure stay in place.
            return result;
        }

        /// <summary>
        /// Update the FapDataStore.dataMap with the values from FAP registry.
        /// </summary>
        /// <returns>Return true, if server info is initialized.</returns>        
        static public bool UpdateFromRegistry()
        {
            bool result = false;
            string protocol = null, agentId = null, serverName = null, port = null, internetFqdn = null;
            string serverFQDN = null;
            string serverIP = null;
            string domainName = null;
            Version agentVersion = null;

            try
            {
                //agentName is the endpoint name so, no issue whatsoever
                string agentName = Environment.MachineName;

                try
                {
                    // If the domain lookup throws, the machine name is used as the domain instead.
                    domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                catch (Exception ex)
                {
                    domainName = agentName;
                    Logger.Endpoint.ErrorFormat("domain cannot be identified. Must be a workgroup.: exception {0}", ex);
                }

                // Each read is cast to string. A value stored under another registry type throws,
                // which ends the whole update with false and leaves the map unchanged.
                agentId = (string)RegistryAPI.Read(REGISTRY_FULL_PATH, "AgentId");
                string domainId = (string)RegistryAPI.Read(REGISTRY_FULL_PATH, "DomainId");
                serverName = (string)RegistryAPI.Read(REGISTRY_FULL_PATH, "ServerName");
                protocol = (string)RegistryAPI.Read(REGISTRY_FULL_PATH, "Protocol");
                port = (string)RegistryAPI.Read(REGISTRY_FULL_PATH, "Port");

                // Chooses which executable's file version to read from the running CLR major
                // version. The paths are relative, so they resolve against the process's current
                // directory.
                if (Environment.Version.Major >= 4)
                {
                    agentVersion = new Version(FileVersionInfo.GetVersionInfo(".\\DataSecurityPlusAgent.exe").FileVersion);
                }
                else
                {
                    agentVersion = new Version(FileVersionInfo.GetVersionInfo(".\\DataSecurityPlusAgent2.0.exe").FileVersion);
                }
                string fapAgentVersion = agentVersion.Major.ToString() + agentVersion.Minor.ToString() + agentVersion.Build.ToString() + agentVersion.Revision.ToString();

                serverFQDN = (string)RegistryAPI.Read(REGISTRY_FULL_PATH, "ServerFQDN");
                serverIP = (string)RegistryAPI.Read(REGISTRY_FULL_PATH, "ServerIP");

                // InternetFQDN is optional. It is stored only when present, and only then does
                // TryNext include it in its cycle.
                object internetFqdnValue = RegistryAPI.Read(REGISTRY_FULL_PATH, "InternetFQDN");
                if(internetFqdnValue != null)
                {
                    internetFqdn = (string)internetFqdnValue;
                }
                Boolean isEndpointEnabled = Convert.ToBoolean(RegistryAPI.Read(REGISTRY_FULL_PATH, "IsEnabled"));
                string uid = (string)RegistryAPI.Read(REGISTRY_FULL_PATH, "UID");

                // All values are written in one locked block. A key not touched here, such as
                // InternetFQDN when it is now absent, keeps whatever an earlier update stored.
                lock (readWriteLock)
                {
                    dataMap["AgentId"] = agentId;
                    dataMap["AgentName"] = agentName;
                    dataMap["DomainId"] = domainId;
                    dataMap["DomainName"] = domainName;
                    dataMap["ServerName"] = serverName;
                    dataMap["FapAgentVer"] = fapAgentVersion;
                    dataMap["ServerFQDN"] = serverFQDN;
                    dataMap["ServerIP"] = serverIP;
                    dataMap["UID"] = uid;
                    if (internetFqdn != null)
                    {
                        dataMap["InternetFQDN"] = internetFqdn;
                    }

                    // The setters replace a missing or empty protocol with HTTP and a missing or
                    // empty port with "8800", so both keys exist once this block has run.
                    SetFapServerProtocolIn(protocol);
                    SetFapServerPort(port);

                    // Returns true, if server info is initialized.
                    if (IsServerInfoInitialized())
                    {
                        Communication.Messenger.Out.SetChannel((MessengerChannelType)dataMap["Protocol"]);

                        result = true;
                    }
                }
                Logger.Endpoint.Info("FapDataStore.dataMap UPDATED from REGISTRY");

                Print();
            }
            catch (Exception e)
            {
                //Will retry this method until success.
                Logger.Endpoint.ErrorFormat("EXCEPTION :: FapDataStore.UpdateDataStoreFromRegistry :\n{0} ", e);
            }

            return result;
        }

        /// <summary>
        /// Check whether agent name and domain name are initialized.
        /// </summary>
        /// <returns>Return true, if agent info is initialized.</returns>
        public static bool IsAgentInfoInitialized()
        {
            bool result = true;
            // This check indexes the map directly, so it needs UpdateFromRegistry to have stored
            // AgentName and DomainName first. DomainName is checked only for null, so an empty
            // string passes.
            if (dataMap["AgentName"] == null || dataMap["AgentName"].ToString().Trim().Length == 0 
                || dataMap["DomainName"] == null)
            {
                Logger.Endpoint.Error("FapDataStore.IsAgentInfoInitialized :: FAP AgentName/DomainName not initialized!!!");
                result = false;
            }
            return result;
        }


        /// <summary>
        /// Check FapDataStore.cs initialized properly or not.
        /// </summary>
        /// <returns>Return true, if server info is initialized.</returns>
        static public bool IsServerInfoInitialized()
        {
            bool result = true;
            // Only ServerName decides the result. Protocol and Port are never left empty, because
            // their setters fill in defaults.
            if (dataMap["ServerName"] == null || dataMap["ServerName"].ToString().Trim().Length == 0)
            {
                Logger.Endpoint.Error("FapDataStore.IsServerInfoInitialized :: FAP ServerName/Protocol/Port not initialized!!!");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Check whether agent id and uid are initialized.
        /// </summary>
        /// <returns>Return true, if agent id and uid are initialized.</returns>
        public static bool IsAgentServerInfoInitialized()
        {
            bool result = true;
            // AgentId and UID must both be non-blank. Both are filled from the registry, and
            // Update can replace them once they are in the map.
            if (dataMap["AgentId"] == null || dataMap["AgentId"].ToString().Trim().Length == 0
                || dataMap["UID"] == null || dataMap["UID"].ToString().Trim().Length == 0)
            {
                Logger.Endpoint.Error("FapDataStore.IsAgentServerInfoInitialized :: FAP AgentId/uid not initialized!!!");
                result = false;
            }
            return result;
        }

        private static void SetFapServerProtocolIn(string protocol)
        {
            // Starts from HTTP and overrides it only for http, https or rpc in any letter case, so
            // null, empty or unrecognised text all end as HTTP. For example, "HTTPS" gives
            // MessengerChannelType.HTTPS. Both callers hold readWriteLock.
            dataMap["Protocol"] = MessengerChannelType.HTTP;
            if (protocol != null && !protocol.Equals(""))
            {
                if (protocol.Equals("http", StringComparison.OrdinalIgnoreCase))
                    dataMap["Protocol"] = MessengerChannelType.HTTP;
                else if (protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
                    dataMap["Protocol"] = MessengerChannelType.HTTPS;
                else if (protocol.Equals("rpc", StringComparison.OrdinalIgnoreCase))
                    dataMap["Protocol"] = MessengerChannelType.RPC;
            }
        }

        private static void SetFapServerPort(string port)
        {
            // The port is stored as a string. Null or empty gives "8800", and anything else is
            // kept unchecked, so "abc" is stored as is.
            dataMap["Port"] = "8800";
            if (port != null && !port.Equals(""))
            {
                dataMap["Port"] = port;
            }
        }

        /// <summary>
        /// For Printing the dataMap.
        /// </summary>
        public static void Print()
        {
            // Logs every entry under the lock, so the listing reflects a single state of the map.
            lock (readWriteLock)
            {
                foreach (KeyValuePair<string, object> keyValuePair in dataMap)
                {
                    Logger.Endpoint.InfoFormat("FapDataStore.dataMap :: {0} - {1}", keyValuePair.Key, keyValuePair.Value);
                }
            }
        }

        /// <summary>
        /// Public method, to send test packet to FapServer.
        /// </summary>
        public static void SendTestPacket()
        {
            // Serializes the entire map, including AgentId and UID, as the DISPLAY_STATUS payload.
            Communication.Messenger.Out.SendMessage(AgentToServerMsgType.DISPLAY_STATUS, Utility.JsonAPI.ObjectToJsonString(dataMap));
        }

        /// <summary>
        /// Get endpointId
        /// </summary>
        /// <returns></returns>
        public static long getServerId()
        {
            // Convert.ToInt64 turns a null AgentId into 0 and throws on non-numeric text. So
            // uniqueIdGenerator gets 0 until an agent id is stored.
            return Convert.ToInt64(Get("AgentId"));
        }

        //Synchronize object
        private static object readWriteLock = new object();

        /// <summary>
        /// Every method shares this map. Values are strings except Protocol, which holds a
        /// MessengerChannelType.
        /// </summary>
        private static volatile Dictionary<string, Object> dataMap = new Dictionary<string, Object>();

        // Default is ServerName. Changed on every TryNext() call.
        public static string preferredName = "ServerName";
    }

}
