using System;
using System.Collections.Generic;
using Constants;
using JalrenorMaster.Log;

namespace JalrenorMaster.Communication
{
    /// <summary>
    /// Static store for agent and server settings, filled from the registry or a server JSON reply
    /// and read by the messenger channels. Get returns null for a key never stored.
    /// </summary>
    public static class JalrenorDataStore
    {
        /// <summary>
        /// Names which dataMap address key TryNext rotates through; it starts at "ServerName".
        /// </summary>
        static public string preferredName = RegText.KEY_FAP_SERVER_NAME;

        static object readWriteLock = new object();
        static volatile Dictionary<string, Object> dataMap = new Dictionary<string, Object>();

        /// <summary>
        /// Moves preferredName one step along ServerName, ServerFQDN, ServerIP, then InternetFQDN
        /// only if that key exists, then back to ServerName.
        /// </summary>
        public static string TryNext()
        {
            string next = null;
            if (preferredName == "ServerName")
            {
                next = "ServerFQDN";
            }
            else if (preferredName == "ServerFQDN")
            {
                next = "ServerIP";
            }
            else if (preferredName == "ServerIP")
            {
                next = dataMap.ContainsKey("InternetFQDN") ? "InternetFQDN" : "ServerName";
            }
            else if (preferredName == "InternetFQDN")
            {
                next = "ServerName";
            }
            preferredName = next;
            return next;
        }

        public static bool Initialize()
        {
            return UpdateFromRegistry();
        }

        public static Object Get(string key)
        {
            lock (readWriteLock)
            {
                Object value;
                dataMap.TryGetValue(key, out value);
                return value;
            }
        }

        /// <summary>
        /// Merges a server JSON reply into the store and the registry. Returns true only if
        /// ServerName is usable afterwards and the channel was reset.
        /// </summary>
        public static bool Update(string jsonString)
        {
            bool isUpdated = false;
            try
            {
                if (jsonString == null || jsonString.Trim().Length == 0 || jsonString.Trim().StartsWith("{\"error"))
                {
                    Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: JalrenorDataStore.Update, Json empty/error : {0} ", jsonString);
                    return false;
                }
                Logger.JalrenorMaster.InfoFormat("JalrenorDataStore.dataMap to be updated with : {0} ", jsonString);
                System.Collections.Hashtable table = Utility.JsonAPI.JsonToHashtable(jsonString);
                lock (readWriteLock)
                {
                    foreach (System.Collections.DictionaryEntry entry in table)
                    {
                        string key = entry.Key.ToString();
                        if (key.Equals("AGENT_ID"))
                        {
                            key = RegText.KEY_FAP_AGENT_ID;
                        }
                        else if (key.Equals("DOMAIN_ID"))
                        {
                            key = RegText.KEY_DOMAIN_ID;
                        }
                        else if (key.Equals("IS_ENABLED"))
                        {
                            key = "IsEnabled";
                        }
                        if (entry.Value == null)
                        {
                            continue;
                        }
                        Utility.RegistryAPI.Write(RegText.PATH_FAP, key, entry.Value.ToString());
                        if (dataMap.ContainsKey(key))
                        {
                            if (key.Equals(RegText.KEY_FAP_SERVER_PROT_IN))
                            {
                                SetFapServerProtocolIn(entry.Value.ToString());
                            }
                            else if (key.Equals(RegText.KEY_FAP_SERVER_PORT))
                            {
                                SetFapServerPort(entry.Value.ToString());
                            }
                            else
                            {
                                dataMap[key] = entry.Value.ToString();
                            }
                        }
                    }
                    if (IsServerInfoInitialized())
                    {
                        Messenger.Out.SetChannel((MessengerChannelType)dataMap[RegText.KEY_FAP_SERVER_PROT_IN]);
                        isUpdated = true;
                    }
                }
                Logger.JalrenorMaster.Info("JalrenorDataStore.dataMap UPDATED from JSON");
            }
            catch (Exception e)
            {
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: JalrenorDataStore.Update :\n{0} ", e);
            }
            return isUpdated;
        }

        /// <summary>
        /// Loads the settings from HKLM\SOFTWARE\WelreRel\FAP and sets the messenger's channel when
        /// ServerName is set.
        /// </summary>
        public static bool UpdateFromRegistry()
        {
            bool isUpdated = false;
            try
            {
                string domainName;
                try
                {
                    domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                catch (Exception e)
                {
                    domainName = Environment.MachineName;
                    Logger.JalrenorMaster.ErrorFormat("domain cannot be identified. Must be a workgroup.: exception {0}", e);
                }
                Version version = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(@".\JalrenorMaster.exe").FileVersion);

                lock (readWriteLock)
                {
                    dataMap[RegText.KEY_FAP_AGENT_ID] = Read(RegText.KEY_FAP_AGENT_ID);
                    dataMap[RegText.KEY_FAP_AGENT_NAME] = Environment.MachineName;
                    dataMap[RegText.KEY_DOMAIN_ID] = Read(RegText.KEY_DOMAIN_ID);
                    dataMap[RegText.KEY_DOMAIN_NAME] = domainName;
                    dataMap[RegText.KEY_FAP_SERVER_NAME] = Read(RegText.KEY_FAP_SERVER_NAME);
                    dataMap["FapAgentVer"] = version.Major.ToString() + version.Minor.ToString() + version.Build.ToString() + version.Revision.ToString();
                    dataMap[RegText.KEY_FAP_SERVER_FQDN] = Read(RegText.KEY_FAP_SERVER_FQDN);
                    dataMap[RegText.KEY_FAP_SERVER_IP] = Read(RegText.KEY_FAP_SERVER_IP);
                    dataMap[RegText.KEY_FAP_UID] = Read(RegText.KEY_FAP_UID);
                    dataMap[RegText.KEY_FAP_OBJECT_GUID] = Read(RegText.KEY_FAP_OBJECT_GUID);
                    dataMap[RegText.KEY_FAP_IS_AUTO_INSTALL] = Read(RegText.KEY_FAP_IS_AUTO_INSTALL);
                    if (Read(RegText.KEY_FAP_INTERNET_FQDN) != null)
                    {
                        dataMap[RegText.KEY_FAP_INTERNET_FQDN] = Read(RegText.KEY_FAP_INTERNET_FQDN);
                    }
                    SetFapServerProtocolIn(Read(RegText.KEY_FAP_SERVER_PROT_IN));
                    SetFapServerPort(Read(RegText.KEY_FAP_SERVER_PORT));

                    if (IsServerInfoInitialized())
                    {
                        Messenger.Out.SetChannel((MessengerChannelType)dataMap[RegText.KEY_FAP_SERVER_PROT_IN]);
                        isUpdated = true;
                    }
                }
                Logger.JalrenorMaster.Info("JalrenorDataStore.dataMap UPDATED from REGISTRY");
            }
            catch (Exception e)
            {
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: JalrenorDataStore.UpdateFromRegistry :\n{0} ", e);
            }
            return isUpdated;
        }

        private static string Read(string valueName)
        {
            object value = Utility.RegistryAPI.Read(RegText.PATH_FAP, valueName);
            return value == null ? null : value.ToString();
        }

        public static bool IsServerInfoInitialized()
        {
            object serverName = Get(RegText.KEY_FAP_SERVER_NAME);
            if (serverName == null || serverName.ToString().Trim().Length == 0)
            {
                Logger.JalrenorMaster.Error("JalrenorDataStore.IsServerInfoInitialized :: FAP ServerName/Protocol/Port not initialized!!!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any value other than http, https or rpc, including null and empty, gives HTTP.
        /// </summary>
        private static void SetFapServerProtocolIn(string protocol)
        {
            dataMap[RegText.KEY_FAP_SERVER_PROT_IN] = MessengerChannelType.HTTP;
            if ("https".Equals(protocol, StringComparison.OrdinalIgnoreCase))
            {
                dataMap[RegText.KEY_FAP_SERVER_PROT_IN] = MessengerChannelType.HTTPS;
            }
            else if ("rpc".Equals(protocol, StringComparison.OrdinalIgnoreCase))
            {
                dataMap[RegText.KEY_FAP_SERVER_PROT_IN] = MessengerChannelType.RPC;
            }
        }

        /// <summary>
        /// An empty or null port falls back to 8800.
        /// </summary>
        private static void SetFapServerPort(string port)
        {
            dataMap[RegText.KEY_FAP_SERVER_PORT] = String.IsNullOrEmpty(port) ? "8800" : port;
        }
    }
}
