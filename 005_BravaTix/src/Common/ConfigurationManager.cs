/*
 * Loads endpoint configuration and publishes it through static maps that other code reads: from
 * the server when the messenger channel is alive, otherwise from profile and share files cached
 * under ..\Endpoint\Conf. On the online path, ParseConfigurationFromResponse resets the maps,
 * stores the enabled flag in the registry, and rewrites the share, profile, incident, file-copy
 * and storage-control files. It also fills rule-set maps for profile types 3 and 5 and starts an
 * STA thread that applies removable-storage and software-restriction policy. The offline path in
 * GetEndpointConfiguration rebuilds the same maps by walking the folder layout that RuleSetParser
 * writes. Both paths finish by notifying the agent channel and, on a separate thread, the Outlook
 * add-in. ValidateRuleSetMap later tests an event against one rule-set entry built by
 * FillRuleSetMap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.IO;

using Utility;
using Constants;
using BravaTix.Log;
using System.Threading;
using Utility.RootTerminal;
using System.Collections.Concurrent;
using BravaTix.Communication;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using BravaTix.StorageControl;
using static BravaTix.Communication.IpcMessengerChannel;
using System.Management;
using BravaTix.AddinMonitor;

namespace BravaTix.Common
{
    /// <summary>
    /// Every member is static, so the maps below are one process-wide set; each load replaces them
    /// with new objects instead of clearing them in place.
    /// </summary>
    class ConfigurationManager
    {
        /// <summary>
        /// Serves as a prefix both for lock names passed to FileAPI and for the type names that
        /// FillRuleSetMap resolves with Type.GetType, so changing it affects both uses.
        /// </summary>
        static String basepackage = "BravaTix.Common.";
        public static bool dataClassification = false;
        /// <summary>
        /// Maps a profile id to a JSON object holding the profile type "id" and "name". The offline
        /// loader keys it by Int32 and stores JObject values, while the online path fills it from
        /// the server's "profileTypeMap". RuleSetParser looks entries up by the id's string form.
        /// </summary>
        public static Hashtable profileToProfileTypeMap = null;
        /// <summary>
        /// Same shape as profileToProfileTypeMap, but keyed by incident id and filled from
        /// "incidentTypeMap" online or from non-AuditProfiles folders offline.
        /// </summary>
        public static Hashtable incidentToProfileTypeMap = null;
        /// <summary>
        /// Array of share/location objects that is persisted as Shares\ConfiguredShares.txt and
        /// read back by the offline path.
        /// </summary>
        public static JArray shareList = null;
        /// <summary>
        /// Profile id mapped to the Hashtable built by FillRuleSetMap; only profile types 3 and 5
        /// get entries.
        /// </summary>
        public static Dictionary<int, Object> profileRuleSetMap = null;

        //profileType -> { profile }
        public static Dictionary<int, ArrayList> profileTypeToProfileMap = null;

        /// <summary>
        /// Incident id mapped to a FillRuleSetMap Hashtable, which may also carry "threshold" and
        /// "Severity" entries; only types 3 and 5 are added.
        /// </summary>
        public static Dictionary<int, Object> incidentRuleSetMap = null;

        //profileType -> { incident }
        public static Dictionary<int, ArrayList> profileTypeToIncidentMap = null;

        /// <summary>
        /// Resolved against the process working directory, like the literal "..\\Endpoint\\Conf"
        /// paths used elsewhere in this class, which name the same folder.
        /// </summary>
        public static String agentPath = "..\\Endpoint\\Conf";
        /// <summary>
        /// Starts as true and is overwritten from the registry value in GetEndpointConfiguration or
        /// from the server response in ParseConfigurationFromResponse.
        /// </summary>
        public static Boolean isEndpointEnabled = true;

        /// <summary>
        /// Read by StartRemovableStorageBlocking, which clears it when WMIQuery reports an empty
        /// table; nothing in this class sets it to true.
        /// </summary>
        public static Boolean isUSBBlocked = false;

        private static readonly object syncFileRead = new object();

        /// <summary>
        /// Runs once before the first member access and makes sure ..\Endpoint and ..\Endpoint\Conf
        /// exist, so later file writes under Conf have a parent folder.
        /// </summary>
        static ConfigurationManager()
        {
            if (!Directory.Exists("..\\Endpoint"))
                FileAPI.CreateDirectoryMutex("..\\Endpoint", basepackage + "ConfigurationManager");
            if (!Directory.Exists("..\\Endpoint\\Conf"))
                FileAPI.CreateDirectoryMutex("..\\Endpoint\\Conf", basepackage + "ConfigurationManager");
        }

        /// <summary>
        /// Replaces every shared map with a new empty instance. Both load paths call it first
        /// because the Add calls that fill the maps throw on an id that is already present, so
        /// reloading into the old maps would fail.
        /// </summary>
        static void InitializeMaps()
        {
            profileToProfileTypeMap = new Hashtable();
            incidentToProfileTypeMap = new Hashtable();
            shareList = new JArray();
            profileRuleSetMap = new Dictionary<int, Object>();
            incidentRuleSetMap = new Dictionary<int, Object>();
            profileTypeToProfileMap = new Dictionary<int, ArrayList>();
            profileTypeToIncidentMap = new Dictionary<int, ArrayList>();
        }

        /// <summary>
        /// Syncs the printer monitor with the registry flag, then loads configuration either from
        /// files or from the server. It returns false only when an exception escapes into its own
        /// catch. ParseConfigurationFromResponse catches its own errors, and an empty response is
        /// skipped, so the online path always returns true.
        /// </summary>
        public static bool GetEndpointConfiguration()
        {
            // When the value is absent, isEndpointEnabled keeps its current value and the printer
            // monitor is left untouched.
            object isEndpointEnabledObj = RegistryAPI.Read("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsEndpointEnabled");
            if (isEndpointEnabledObj != null)
            {
                isEndpointEnabled = Convert.ToBoolean(isEndpointEnabledObj);
                if (isEndpointEnabled)
                {
                    // The isStarted guard prevents a second Initialize. Storing Initialize's
                    // result means a failed start is tried again on the next call.
                    if (!PrinterMonitor.PrinterEventMonitor.isStarted)
                        PrinterMonitor.PrinterEventMonitor.isStarted = PrinterMonitor.PrinterEventMonitor.Initialize();
                }
                else
                {
                    if (PrinterMonitor.PrinterEventMonitor.isStarted)
                    {
                        PrinterMonitor.PrinterEventMonitor.StopMonitor();
                        PrinterMonitor.PrinterEventMonitor.isStarted = false;
                    }
                }
            }

            bool retVal = true;
            try
            {
                // Offline branch: with no live channel, the maps are rebuilt from the folders
                // previously written by RuleSetParser and ParseConfigurationFromResponse.
                if (!Messenger.Out.IsChannelAlive)
                {
                    // Cleared first because Hashtable.Add below throws ArgumentException on an id
                    // that is already present.
                    InitializeMaps();

                    Logger.Endpoint.ErrorFormat("Messenger channel not alive");

                    // Folder names follow "<name>_<typeId>", for example "Email_3" gives name
                    // "Email" and type 3, and "My_Data_5" gives "My_Data" and 5, because the split
                    // is at the last underscore. A non-numeric suffix makes Int32.Parse throw,
                    // which aborts the whole offline load and returns false.
                    // FileSystemAuditProfiles and FileSystemIncidentProfiles contain no
                    // underscore, so the "*_*" pattern leaves them out.
                    foreach (string profile in Directory.GetDirectories(agentPath + "\\Profiles", "*_*"))
                    {
                        Int32 startIndex = profile.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                        Int32 endIndex = profile.LastIndexOf("_");
                        Int32 lengthOfSubstring = endIndex - startIndex;
                        String profileName = profile.Substring(startIndex, lengthOfSubstring);
                        Int32 profileTypeId = Int32.Parse(profile.Substring(endIndex + 1));

                        JObject profileType = new JObject();
                        profileType.Add("id", profileTypeId);
                        profileType.Add("name", profileName);

                        bool isDomainProfile = false;
                        // Any folder of type 3 starts the printer monitor when it is not running,
                        // even after the registry check above has stopped it.
                        if (profileTypeId == 3 && !PrinterMonitor.PrinterEventMonitor.isStarted)
                        {
                            PrinterMonitor.PrinterEventMonitor.isStarted = PrinterMonitor.PrinterEventMonitor.Initialize();
                        }

                        // Each type folder holds subfolders. A subfolder whose path contains
                        // "AuditProfiles" is read as profiles, and any other subfolder, such as
                        // the IncidentProfiles folder written by RuleSetParser, is read as
                        // incidents.
                        String[] allProfileFolders = Directory.GetDirectories(profile);
                        foreach (string profileFolder in allProfileFolders)
                        {
                            isDomainProfile = false;
                            if (profileFolder.Contains("AuditProfiles"))
                            {
                                isDomainProfile = true;
                            }

                            String[] allProfiles = Directory.GetFiles(profileFolder);
                            foreach (string profileFile in allProfiles)
                            {
                                // The id sits between the last underscore and the last dot of the
                                // path. For "...\\AuditProfiles\\AuditProfile_12.txt", startIndex
                                // points at the '_', endIndex at '.', the length is endIndex -
                                // startIndex - 1 = 2, and the id is 12.
                                startIndex = profileFile.LastIndexOf("_");
                                endIndex = profileFile.LastIndexOf(".");
                                lengthOfSubstring = endIndex - (startIndex + 1);

                                Int32 id = Int32.Parse(profileFile.Substring(startIndex + 1, lengthOfSubstring));

                                // filling ruleset map
                                String profileAsJsonStr = File.ReadAllText(profileFile);
                                // Every file is parsed as JSON, whatever its type, so a malformed
                                // file aborts the whole offline load through the outer catch.
                                JObject ruleObject = JObject.Parse(profileAsJsonStr);

                                // Rule sets are rebuilt from disk for types 3 and 5, as the online
                                // path builds them.
                                if (profileTypeId.Equals(3) || profileTypeId.Equals(5))
                                {
                                    // isDomainProfile becomes FillRuleSetMap's isProfile argument,
                                    // so AuditProfiles entries land in profileRuleSetMap and the
                                    // rest in incidentRuleSetMap.
                                    FillRuleSetMap(id, ruleObject, isDomainProfile);
                                }

                                // filling profile Lists
                                ArrayList profileList = new ArrayList();
                                // Hashtable.Add throws if the same id appears in two folders of
                                // the same kind, and that aborts the remaining offline load.
                                if (isDomainProfile)
                                {
                                    profileToProfileTypeMap.Add(id, profileType);
                                    // Appends to the existing id list for this type, or starts a
                                    // new one; the assignment back to the map is what stores a
                                    // newly created list.
                                    if (profileTypeToProfileMap.ContainsKey(profileTypeId))
                                    {
                                        profileList = profileTypeToProfileMap[profileTypeId];
                                    }
                                    profileList.Add(id);
                                    profileTypeToProfileMap[profileTypeId] = profileList;
                                }
                                else
                                {
                                    incidentToProfileTypeMap.Add(id, profileType);
                                    if (profileTypeToIncidentMap.ContainsKey(profileTypeId))
                                    {
                                        profileList = profileTypeToIncidentMap[profileTypeId];
                                    }
                                    profileList.Add(id);
                                    profileTypeToIncidentMap[profileTypeId] = profileList;
                                }
                            }
                        }

                    }
                    // agentPath + "\\Shares" names the same folder as the literal below. The
                    // second block reads the file only if it exists and creates the Shares folder
                    // when it is missing, so a later online write has a folder to use.
                    String locationOfShareDirectory = agentPath + "\\Shares";
                    if (Directory.Exists(locationOfShareDirectory))
                    {
                        shareList = JArray.Parse(FileAPI.GetFileAsString(locationOfShareDirectory + "\\ConfiguredShares.txt"));
                    }

                    if (Directory.Exists("..\\Endpoint\\Conf\\Shares"))
                    {
                        if (File.Exists("..\\Endpoint\\Conf\\Shares\\ConfiguredShares.txt"))
                        {
                            shareList = JArray.Parse(FileAPI.GetFileAsString("..\\Endpoint\\Conf\\Shares\\ConfiguredShares.txt"));
                        }
                    }
                    else
                    {
                        FileAPI.CreateDirectoryMutex("..\\Endpoint\\Conf\\Shares", basepackage + "ConfigurationManager");
                    }

                    // The agent is notified synchronously; the add-in is notified on its own
                    // thread because NotifyOutlookAddin sleeps for two seconds.
                    NotifyJalrenorAgent();
                    Thread thread = new Thread(() => NotifyOutlookAddin());
                    thread.Start();
                }

                else
                {
                    // Online branch: both flags are sent as the string "true" with a
                    // GET_CONFIGURATION request.
                    JObject msgObj = new JObject { { "IS_ENDPOINT", "true" }, { "GET_CONF", "true" } };
                    string response = Messenger.Out.SendMessage(AgentToServerMsgType.GET_CONFIGURATION, msgObj.ToString());
                    // A null or empty reply loads nothing, so the maps keep whatever the previous
                    // load left in them.
                    if (response != null && response.Length > 0)
                        ParseConfigurationFromResponse(response);
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("GetEndpointConfiguration exception: {0}", e);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Empties the Shares, Profiles and PreventionPolicies folders by deleting and recreating
        /// each one. Each folder has its own try so a failure on one does not stop the others. A
        /// folder that does not exist is not created here.
        /// </summary>
        public static void DeleteConfigurations()
        {
            try
            {
                if (Directory.Exists("..\\Endpoint\\Conf\\Shares"))
                {
                    FileAPI.DeleteDirectoryMutex("..\\Endpoint\\Conf\\Shares", basepackage + "ConfigurationManager.Shares");
                    FileAPI.CreateDirectoryMutex("..\\Endpoint\\Conf\\Shares", basepackage + "ConfigurationManager.Shares");
                }
            }
            catch (Exception e) { Logger.Endpoint.ErrorFormat("Exception in deleting shares: {0}", e); }
            try
            {
                if (Directory.Exists("..\\Endpoint\\Conf\\Profiles"))
                {
                    FileAPI.DeleteDirectoryMutex("..\\Endpoint\\Conf\\Profiles", basepackage + "ConfigurationManager.Profiles");
                    FileAPI.CreateDirectoryMutex("..\\Endpoint\\Conf\\Profiles", basepackage + "ConfigurationManager.Profiles");
                }
            }
            catch (Exception e) { Logger.Endpoint.ErrorFormat("Exception in deleting Profiles: {0}", e); }
            try
            {
                if (Directory.Exists("..\\Endpoint\\Conf\\PreventionPolicies"))
                {
                    FileAPI.DeleteDirectoryMutex("..\\Endpoint\\Conf\\PreventionPolicies", basepackage + "ConfigurationManager.PreventionPolicies");
                    FileAPI.CreateDirectoryMutex("..\\Endpoint\\Conf\\PreventionPolicies", basepackage + "ConfigurationManager.PreventionPolicies");
                }
            }
            catch (Exception e) { Logger.Endpoint.ErrorFormat("Exception in deleting PreventionPolicies: {0}", e); }

        }

        /// <summary>
        /// Rebuilds all configuration from the server JSON in this order: reset the maps, read and
        /// persist the enabled flag, then, when enabled, handle the USB replies, load the keyed
        /// maps, delete the cached files and write the new ones. Keys read with
        /// GetValue(...).ToString() are required. JObject.GetValue returns null for a missing key,
        /// so ToString throws, the outer catch logs it, and the rest of the load, including the
        /// notifications at the end, is skipped.
        /// </summary>
        public static void ParseConfigurationFromResponse(string response)
        {
            try
            {
                InitializeMaps();

                JObject responseObject = JObject.Parse(response);
                Logger.Endpoint.InfoFormat("resonse obj {0}", response);
                // The flag's string form goes through Convert.ToBoolean, so both "True" and "true"
                // are accepted, while any other text throws.
                isEndpointEnabled = Convert.ToBoolean(responseObject.GetValue("IsEndpointEnabled").ToString());
                // Persisting the flag lets a later offline start in GetEndpointConfiguration read
                // the last value the server sent.
                RegistryAPI.Write("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsEndpointEnabled", isEndpointEnabled);

                if (isEndpointEnabled)
                {
                    WMIQuery.Instance.RefreshDeviceManager();
                    // The JObject indexer returns null for a missing key, so these two USB flags
                    // are optional, unlike the keys read through GetValue(...).ToString().
                    JToken usbUnBlockStatusObj = responseObject["usbUnBlockStatus"];
                    JToken usbBlockStatusObj = responseObject["usbBlockStatus"];
                    if (usbUnBlockStatusObj != null && Convert.ToBoolean(responseObject.GetValue("usbUnBlockStatus").ToString()))
                    {
                        // DeviceInstance is read only when usbAction is 2; every other action
                        // sends a null device instance.
                        Int64 usbAction = Convert.ToInt64(responseObject.GetValue("usbAction").ToString());
                        String devInstance = null;
                        if (usbAction.Equals(2))
                        {
                            devInstance = responseObject.GetValue("DeviceInstance").ToString();
                        }
                        EndpointUSBResponse.GetAndSendUSBResponse("usbUnBlockStatus", usbAction, devInstance);
                    }
                    if (usbBlockStatusObj != null && Convert.ToBoolean(responseObject.GetValue("usbBlockStatus").ToString()))
                    {
                        EndpointUSBResponse.GetAndSendUSBResponse("usbBlockStatus", 0L, null);
                    }
                    // The keyed maps are loaded before RuleSetParser runs, because it looks each
                    // profile and incident id up in them.
                    profileToProfileTypeMap = JsonAPI.JsonToHashtable(responseObject.GetValue("profileTypeMap").ToString());
                    incidentToProfileTypeMap = JsonAPI.JsonToHashtable(responseObject.GetValue("incidentTypeMap").ToString());
                    shareList = JArray.Parse(responseObject.GetValue("sharesList").ToString());

                    // Cached files are deleted after the maps and share list are read and before
                    // anything is written, so profiles the server no longer sends do not reach the
                    // next offline load.
                    DeleteConfigurations();


                    //get drive running on os directory name 
                    try
                    {
                        //get OS drive
                        string osDirName = Path.GetPathRoot(Environment.SystemDirectory);
                        //replace os drive name with fetched OS drive name
                        foreach (JToken loc in shareList)
                        {
                            // A non-object entry makes this cast throw. The inner catch then stops
                            // rewriting the remaining entries, but the rest of the load still
                            // runs.
                            JObject tmpObj = (JObject)loc;
                            //only do it for non-share folders
                            if (tmpObj.GetValue("IS_SHARE") != null && !Convert.ToBoolean(tmpObj.GetValue("IS_SHARE")))//if not share
                            {
                                //change the os dir name if dir
                                if (tmpObj.GetValue("LOCATION") != null)
                                {
                                    string location = tmpObj.GetValue("LOCATION").ToString();
                                    // Replaces everything up to and including the first backslash
                                    // with the system drive root. For example,
                                    // "OSDIR\\Users\\Data" with a root of "C:\\" becomes
                                    // "C:\\Users\\Data". With no backslash, IndexOf returns -1,
                                    // the +1 makes the cut start at 0, and "Data" becomes
                                    // "C:\\Data".
                                    location = osDirName + location.Substring(location.IndexOf("\\") + 1);
                                    tmpObj["LOCATION"] = location;
                                    // LOCAL_PATH is given the same rewritten path, replacing any
                                    // value it had.
                                    tmpObj["LOCAL_PATH"] = location;
                                }

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Endpoint.ErrorFormat("Exception in changing OSDIR into os drive: {0}", e);
                    }


                    if (!Directory.Exists("..\\Endpoint\\Conf\\Shares"))
                        FileAPI.CreateDirectoryMutex("..\\Endpoint\\Conf\\Shares", basepackage + "ConfigurationManager.share");
                    // Written after the drive rewrite, so the cached file that the offline path
                    // reads already holds resolved paths.
                    FileAPI.CreateOrOverwriteFileMutex("..\\Endpoint\\Conf\\Shares\\ConfiguredShares.txt",                            //directory name
                                                        shareList.ToString(),                                                         //content
                                                        basepackage + "ConfigurationManager.share");                //mutex

                    //get configurations
                    JArray profiles = JArray.Parse(responseObject.GetValue("profiles").ToString());
                    // All five arrays are read before any parsing starts, so a missing key stops
                    // the load before any profile files are written.
                    JArray incidents = JArray.Parse(responseObject.GetValue("incidents").ToString());
                    JArray fileCopyProfiles = JArray.Parse(responseObject.GetValue("fileCopy").ToString());
                    JArray storageControlProfiles = JArray.Parse(responseObject.GetValue("storageControl").ToString());
                    JArray blockexecutablerules = JArray.Parse(responseObject.GetValue("blockexecutablerules").ToString());

                    // Profiles are parsed before incidents, and both before file-copy;
                    // storage-control and executable rules go last, and their policy work
                    // continues on a separate thread.
                    RuleSetParser(profiles, profileToProfileTypeMap, EndpointConstants.EndpointProfileType.PROFILE);
                    RuleSetParser(incidents, incidentToProfileTypeMap, EndpointConstants.EndpointProfileType.INCIDENT);
                    RuleSetParser(fileCopyProfiles, null, EndpointConstants.EndpointProfileType.FILE_COPY);
                    ConfiguredProfilesSetParserForGPOActions(blockexecutablerules, storageControlProfiles, EndpointConstants.EndpointProfileType.STORAGE_CONTROL);

                }
                else
                {
                    // When disabled, GPOHandler gets null and an empty array. Removable-storage
                    // settings are then reverted unless isUSBBlocked is set, and the software
                    // restriction policy is rebuilt with no rules.
                    Thread t = new Thread(() =>
                    {
                        GPOHandler(null, new JArray());
                    });
                    // Runs on an STA thread, the same way ConfiguredProfilesSetParserForGPOActions
                    // starts GPOHandler.
                    t.SetApartmentState(System.Threading.ApartmentState.STA);
                    t.Start();

                }

                // Reached for both the enabled and the disabled case, but only when nothing above
                // threw.
                NotifyJalrenorAgent();
                Thread thread = new Thread(() => NotifyOutlookAddin());
                thread.Start();
            } catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("parseConfigurationFromResponse exception: {0}", e);
            }
        }

        /// <summary>
        /// Chooses among several outcomes. A null profile with isUSBBlocked clear reverts the
        /// removable-storage settings, and a null profile with the flag set does nothing. For a
        /// non-null profile, a set flag is cleared when WMIQuery reinitializes with a zero table
        /// count. If the flag is then clear, all registry policies are deleted and this profile's
        /// entries are written; if it is still set, nothing is applied.
        /// </summary>
        private static void StartRemovableStorageBlocking(string profileAsJsonStr)
        {
            // Created outside the try, so an exception from this constructor reaches the caller's
            // thread instead of being logged here.
            RemovableStorageProfile profile = new RemovableStorageProfile();
            try
            {
                Logger.Endpoint.InfoFormat("StartRemovableStorageBlocking before");
                if (profileAsJsonStr == null && !isUSBBlocked)
                {
                    FeatureManager.RevertRemovableStorageConfigurations();
                }
                if (profileAsJsonStr != null)
                {
                    if (isUSBBlocked)
                    {
                        WMIQuery.Initialize();
                        if (WMIQuery.tableCount.Equals(0L))
                            isUSBBlocked = false;
                    }
                    if (!isUSBBlocked)
                    {
                        WMIQuery.Instance.RefreshDeviceManager();
                        RegistryEdit reg = new RegistryEdit();
                        reg.DeleteAllRegistryPoliciesInit();
                        profile.RSProfilesRegistryEntry(profileAsJsonStr);
                    }
                }
                Logger.Endpoint.InfoFormat("StartRemovableStorageBlocking after");
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("StartRemovableStorageBlocking exception: {0}", e);
            }
        }

        /// <summary>
        /// Deletes and recreates the software restriction policy, so afterwards it holds exactly
        /// the rules in this array; an empty array leaves an empty policy. BLOCK_TYPE values other
        /// than "PATH" and "HASH" are skipped. A missing field throws into the catch, which also
        /// skips UpdateGroupPolicy.
        /// </summary>
        public static void ParseSoftwareRestrictionPolicies(JArray blockexecutablerules)
        {
            try
            {
                Logger.Endpoint.InfoFormat("adding software restriction policy");

                Utility.LocalPolicy.Policies.SoftwareRestrictionPolicy softRestrictionPolicy = new Utility.LocalPolicy.Policies.SoftwareRestrictionPolicy();

                softRestrictionPolicy.DeleteSoftwareRestrictionPolicy();

                softRestrictionPolicy.CreateSoftwareRestrictionPolicy();

                foreach (JToken rule in blockexecutablerules)
                {
                    JObject ruleObject = (JObject)rule;
                    string type = ruleObject.GetValue("BLOCK_TYPE").ToString();
                    if (type.Equals("PATH"))
                    {
                        Logger.Endpoint.InfoFormat("adding software restriction policy path rule");

                        string path = ruleObject.GetValue("PATH").ToString();
                        string displayName = ruleObject.GetValue("APPLICATION_NAME").ToString();

                        // A PATH rule disallows execution from the given path.
                        Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPRule pathRule = new Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPRule(Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPRuleType.PATH, Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPRuleToDo.DISALLOWED, Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPSecurityLevel.DISALLOWED, path);

                        softRestrictionPolicy.ApplyRule(pathRule);
                    }
                    else if (type.Equals("HASH"))
                    {
                        Logger.Endpoint.InfoFormat("adding software restriction policy hash rule");

                        string name = ruleObject.GetValue("APPLICATION_NAME").ToString();
                        string md5Hash = ruleObject.GetValue("MD5_HASH_STRING").ToString();
                        string shaHash = ruleObject.GetValue("SHA_HASH_STRING").ToString();
                        // SIZE is converted from its string form, so a non-numeric value throws
                        // and ends the whole loop.
                        long size = Convert.ToInt64(ruleObject.GetValue("SIZE").ToString());

                        // A HASH rule carries the name, both hash strings and the file size.
                        Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPRule hashRule = new Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPRule(Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPRuleType.HASH_MD5_SHA1, Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPRuleToDo.DISALLOWED, Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels.SRPSecurityLevel.DISALLOWED, name, md5Hash, shaHash, size);
                        softRestrictionPolicy.ApplyRule(hashRule);
                    }
                }

                // Called once, after every rule has been applied, rather than once per rule.
                softRestrictionPolicy.UpdateGroupPolicy();
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("Exception in parseSoftwareRestrictionPolicies: {0}", e);
            }

        }

        /// <summary>
        /// Builds the Hashtable that ValidateRuleSetMap reads. "includeRuleList" and
        /// "excludeRuleList" exist only when the source JSON had the matching rule set, and
        /// ValidateRuleSetMap treats a missing key differently from an empty list. Any exception,
        /// including a duplicate id in the target map, is logged and leaves no entry for this id.
        /// </summary>
        public static void FillRuleSetMap(Int32 id, JObject ruleObject, bool isProfile)
        {
            try
            {
                Hashtable ruleSetMap = new Hashtable();

                //fill the include rule set
                if (ruleObject.GetValue("includeRuleSet") != null)
                {
                    // Re-parsing the token's text makes a non-array value throw here instead of
                    // producing an empty list.
                    JArray listObject = JArray.Parse(ruleObject.GetValue("includeRuleSet").ToString());
                    ArrayList ruleList = new ArrayList();
                    foreach (JToken rule in listObject)
                    {
                        JObject ruleObj = (JObject)rule;
                        String ruleStr = ruleObj.ToString();

                        // Each rule is built from its own JSON text; EventValidation.Rule's
                        // constructor interprets the fields.
                        EventValidation.Rule ruleGrouping = new EventValidation.Rule(ruleStr);
                        ruleList.Add(ruleGrouping);
                    }
                    ruleSetMap.Add("includeRuleList", ruleList);
                }

                //fill the exclude rule set
                if (ruleObject.GetValue("excludeRuleSet") != null)
                {
                    JArray listObject = JArray.Parse(ruleObject.GetValue("excludeRuleSet").ToString());
                    ArrayList ruleList = new ArrayList();
                    foreach (JToken rule in listObject)
                    {
                        JObject ruleObj = (JObject)rule;
                        String ruleStr = ruleObj.ToString();
                        EventValidation.Rule ruleGrouping = new EventValidation.Rule(ruleStr);
                        ruleList.Add(ruleGrouping);
                    }
                    ruleSetMap.Add("excludeRuleList", ruleList);
                }

                // The name is stored as the raw JToken, which is null when the key is absent.
                if (isProfile)
                {
                    ruleSetMap.Add("name", ruleObject.GetValue("profileName"));
                    profileRuleSetMap.Add(id, ruleSetMap);
                }
                else
                {
                    ruleSetMap.Add("name", ruleObject.GetValue("incidentName"));
                    ThresholdBasedIncidents thresholdRuleSet = null;
                    //fill the threshold rule set
                    if (ruleObject.GetValue("thresholdRuleSet") != null)
                    {
                        Logger.Endpoint.InfoFormat("Adding threshold rule set");
                        JObject thresholdObj = JObject.Parse(ruleObject.GetValue("thresholdRuleSet").ToString());
                        // Resolves the threshold class from the "source" field, so a source of "X"
                        // loads "BravaTix.Common.X" and calls its constructor that takes the
                        // JObject. An unknown name makes Type.GetType return null, Activator then
                        // throws, and the whole entry for this id is dropped.
                        thresholdRuleSet = (ThresholdBasedIncidents)Activator.CreateInstance(Type.GetType(basepackage + thresholdObj["source"]), new Object[] { thresholdObj });

                        ruleSetMap.Add("threshold", thresholdRuleSet);
                    }

                    if (ruleObject.GetValue("severity") != null)
                    {
                        // A severity value that is not a JSON object makes this cast throw, and
                        // the incident is then left out of incidentRuleSetMap.
                        ruleSetMap.Add("Severity", (JObject)ruleObject.GetValue("severity"));
                    }
                    incidentRuleSetMap.Add(id, ruleSetMap);
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("fillRuleSet exception: {0}", e);
            }

        }

        /// <summary>
        /// Runs on the caller's thread: storage settings are applied first, then the software
        /// restriction rules.
        /// </summary>
        public static void GPOHandler(string profileAsJsonStr, JArray blockexecutablerules)
        {
            StartRemovableStorageBlocking(profileAsJsonStr);
            ParseSoftwareRestrictionPolicies(blockexecutablerules);
        }

        /// <summary>
        /// Writes each storage-control profile to its own file, then joins the files' contents,
        /// read back from disk, into JSON array text. For example, ids 4 and 9 give
        /// StorageControlProfile_4.txt and StorageControlProfile_9.txt and the string
        /// "[{...},{...}]". With no profiles the string stays null, so
        /// StartRemovableStorageBlocking reverts the storage settings instead of applying any.
        /// </summary>
        public static void ConfiguredProfilesSetParserForGPOActions(JArray blockexecutablerules, JArray strgCntrlProfiles, EndpointConstants.EndpointProfileType endpointprofileType)
        {
            string profileAsJsonStr = null;
            int i = 0;

            if (!Directory.Exists("..\\Endpoint\\Conf\\PreventionPolicies\\StorageControl"))
                FileAPI.CreateDirectoryMutex("..\\Endpoint\\Conf\\PreventionPolicies\\StorageControl", basepackage + "ConfigurationManager.StorageControl.Profiles");
            string profileFile;
            foreach (JToken prof in strgCntrlProfiles)
            {
                JObject profile = (JObject)prof;
                // Casting profileId to long throws when it is missing or not a number. No catch
                // here stops it, so it reaches ParseConfigurationFromResponse's catch, and both
                // the GPO thread and the notifications are skipped.
                profileFile = "..\\Endpoint\\Conf\\PreventionPolicies\\StorageControl\\StorageControlProfile_" + (long)profile.GetValue("profileId") + ".txt";

                FileAPI.CreateOrOverwriteFileMutex(profileFile,                      //directory name
                                                                profile.ToString(),                                      //contents
                                                                basepackage + "ConfigurationManager.StorageControl");      //mutex
                // i marks the first element, which gets the opening bracket; later elements are
                // preceded by a comma.
                if (i == 0)
                {
                    profileAsJsonStr = "[" + FileAPI.GetFileAsString(profileFile);
                    i = 1;
                }
                else
                    profileAsJsonStr = profileAsJsonStr + "," + FileAPI.GetFileAsString(profileFile);
            }
            if (profileAsJsonStr != null)
            {
                profileAsJsonStr += "]";
            }
            Logger.Endpoint.InfoFormat("profileAsJsonStr from ConfiguredProfilesSetParserForGPOActions : {0}", profileAsJsonStr);

            // The lambda captures the finished string and the rules array; the policy work runs on
            // its own STA thread so the rest of the load does not wait for it.
            Thread t = new Thread(() =>
            {
                GPOHandler(profileAsJsonStr, blockexecutablerules);
            });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// FILE_COPY entries are only written to files and the method returns, so mapObject may be
        /// null for that call. For PROFILE and INCIDENT entries, each item has its own try, and a
        /// bad item is logged without stopping the rest. The JObjects in listObject are changed in
        /// place by the Add and Remove calls below.
        /// </summary>
        public static void RuleSetParser(JArray listObject, Hashtable mapObject, EndpointConstants.EndpointProfileType endpointprofileType)
        {
            try
            {
                if (endpointprofileType.Equals(EndpointConstants.EndpointProfileType.FILE_COPY))
                {
                    if (!Directory.Exists("..\\Endpoint\\Conf\\PreventionPolicies\\FileCopy"))
                        FileAPI.CreateDirectoryMutex("..\\Endpoint\\Conf\\PreventionPolicies\\FileCopy", basepackage + "ConfigurationManager.FileCopy");

                    foreach (JToken prof in listObject)
                    {
                        JObject profile = (JObject)prof;
                        FileAPI.CreateOrOverwriteFileMutex("..\\Endpoint\\Conf\\PreventionPolicies\\FileCopy\\FileCopyProfile_" + (long)profile.GetValue("fileCopyProfile_Id") + ".txt",    //file
                                                            profile.ToString(),                                     //content
                                                            basepackage + "ConfigurationManager.FileCopy");    //mutex
                    }
                    return;
                }

                foreach (JToken prof in listObject)
                {
                    JObject profile = (JObject)prof;

                    try
                    {

                        int id = 0;

                        if (endpointprofileType.Equals(EndpointConstants.EndpointProfileType.PROFILE))
                        {
                            id = (int)profile.GetValue("profileId");
                        }
                        else if (endpointprofileType.Equals(EndpointConstants.EndpointProfileType.INCIDENT))
                        {
                            id = (int)profile.GetValue("incidentId");
                        }

                        // A missing id makes the indexer return null, so ToString throws and this
                        // item is skipped. The stored type object must have an integer "id" and a
                        // string "name".
                        JObject profileType = JObject.Parse(mapObject[Convert.ToString(id)].ToString());
                        int type = (int)profileType.GetValue("id");
                        string typeName = (string)profileType.GetValue("name");

                        // JObject.Add throws if the incoming profile already has these keys, and
                        // the item is then skipped.
                        profile.Add("PROFILETYPE_ID", type);
                        profile.Add("PROFILETYPE_NAME", typeName);

                        // Rule sets are filled before the file is written, so an item whose file
                        // write fails afterwards still keeps its map entry.
                        if (type.Equals(3) || type.Equals(5))
                        {
                            FillRuleSetMap(id, profile, endpointprofileType.Equals(EndpointConstants.EndpointProfileType.PROFILE));
                        }
                        string profileFile = null;

                        if (endpointprofileType.Equals(EndpointConstants.EndpointProfileType.PROFILE))
                        {

                            // Types other than 3 and 5 go into one shared folder with extra fields
                            // added and the rule sets renamed from "...RuleSet" to "...RuleList".
                            // A missing set becomes an empty array.
                            if (!type.Equals(3) && !type.Equals(5))
                            {
                                profileFile = "..\\Endpoint\\Conf\\Profiles\\FileSystemAuditProfiles";
                                // The AgentId value is converted to Int64, so a non-numeric or
                                // missing value throws and skips the item.
                                profile.Add("SERVER_ID", Convert.ToInt64(FapDataStore.Get("AgentId")));
                                profile.Add("REPORTPROFILE_ID", id);
                                profile.Add("REPORTPROFILE_NAME", typeName);
                                profile.Add("PROFILE_TYPE", 2);
                                profile.Add("IS_ENABLED", true);
                                profile.Add("IS_DOMAIN_PROFILE", false);
                                if (profile.GetValue("includeRuleSet") != null)
                                {
                                    profile.Add("includeRuleList", profile.GetValue("includeRuleSet"));
                                }
                                else
                                {
                                    profile.Add("includeRuleList", new JArray());
                                }
                                // JObject.Remove returns false and changes nothing when the key is
                                // absent, so calling it after the empty-array case has no effect.
                                profile.Remove("includeRuleSet");
                                if (profile.GetValue("excludeRuleSet") != null)
                                {
                                    profile.Add("excludeRuleList", profile.GetValue("excludeRuleSet"));
                                }
                                else
                                {
                                    profile.Add("excludeRuleList", new JArray());
                                }

                                profile.Remove("excludeRuleSet");
                            }
                            else
                            {
                                // Types 3 and 5 get a per-type folder in the layout the offline
                                // loader parses. For example, name "Email" with type 3 and id 12
                                // gives
                                // ...\\Profiles\\Email_3\\AuditProfiles\\AuditProfile_12.txt.
                                profileFile = "..\\Endpoint\\Conf\\Profiles\\" + typeName + "_" + type + "\\AuditProfiles";
                                // The type name comes from the server map. A name containing ".."
                                // segments that resolve outside Profiles throws here, and the item
                                // is skipped before any folder is created.
                                if (!IsInsideFolder("..\\Endpoint\\Conf\\Profiles", profileFile))
                                    throw new InvalidDataException("Profile type name does not resolve to a folder inside the profiles folder: " + typeName);
                            }

                            // Creates the folder on every item, not only when it is missing.
                            FileAPI.CreateDirectoryMutex(profileFile, basepackage + "ConfigurationManager.Profiles");
                            profileFile = profileFile + "\\AuditProfile_" + id + ".txt";

                            FileAPI.CreateOrOverwriteFileMutex(profileFile,                      //file
                                                                profile.ToString(),                        //contents
                                                                basepackage + "ConfigurationManager.Profiles");    //mutex

                            // The id is appended even when it is already listed, so an id repeated
                            // in the response appears twice in the list, while its file is simply
                            // overwritten.
                            ArrayList profileList = new ArrayList();
                            if (profileTypeToProfileMap.ContainsKey(type))
                            {
                                profileList = profileTypeToProfileMap[type];
                            }
                            profileList.Add(id);
                            profileTypeToProfileMap[type] = profileList;



                        }
                        else
                        {
                            if (!type.Equals(3) && !type.Equals(5))
                            {
                                // Incidents of other types share the FileSystemIncidentProfiles
                                // folder, with PROFILE_TYPE 3 where profiles use 2.
                                profileFile = "..\\Endpoint\\Conf\\Profiles\\FileSystemIncidentProfiles";
                                profile.Add("SERVER_ID", Convert.ToInt64(FapDataStore.Get("AgentId")));
                                profile.Add("REPORTPROFILE_ID", id);
                                profile.Add("REPORTPROFILE_NAME", typeName);
                                profile.Add("PROFILE_TYPE", 3);
                                profile.Add("IS_ENABLED", true);
                                profile.Add("IS_DOMAIN_PROFILE", false);
                                if (profile.GetValue("includeRuleSet") != null)
                                {
                                    profile.Add("includeRuleList", profile.GetValue("includeRuleSet"));
                                    profile.Remove("includeRuleSet");
                                }
                                else
                                {
                                    profile.Add("includeRuleList", new JArray());
                                }

                                if (profile.GetValue("excludeRuleSet") != null)
                                {
                                    profile.Add("excludeRuleList", profile.GetValue("excludeRuleSet"));
                                    profile.Remove("excludeRuleSet");
                                }
                                else
                                {
                                    profile.Add("excludeRuleList", new JArray());
                                }
                            }
                            else
                            {
                                // The "IncidentProfiles" subfolder lacks the text "AuditProfiles",
                                // which is how the offline loader tells incidents from profiles.
                                profileFile = "..\\Endpoint\\Conf\\Profiles\\" + typeName + "_" + type + "\\IncidentProfiles";
                                if (!IsInsideFolder("..\\Endpoint\\Conf\\Profiles", profileFile))
                                    throw new InvalidDataException("Profile type name does not resolve to a folder inside the profiles folder: " + typeName);
                            }

                            FileAPI.CreateDirectoryMutex(profileFile, basepackage + "ConfigurationManager.Profiles");
                            // The IncidentProfile_<id>.txt name puts the id between the last
                            // underscore and the last dot, which is where the offline loader
                            // parses it.
                            profileFile = profileFile + "\\IncidentProfile_" + id + ".txt";

                            FileAPI.CreateOrOverwriteFileMutex(profileFile,                      //file
                                                                profile.ToString(),                        //contents
                                                                basepackage + "ConfigurationManager.Profiles");    //mutex

                            ArrayList incidentList = new ArrayList();
                            if (profileTypeToIncidentMap.ContainsKey(type))
                            {
                                incidentList = profileTypeToIncidentMap[type];
                            }
                            incidentList.Add(id);
                            profileTypeToIncidentMap[type] = incidentList;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Endpoint.ErrorFormat("ruleSetParser exception: {0}", e);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("Exception in ruleSetParser: {0}", e);
            }

        }

        /// <summary>
        /// Both paths are resolved against the working directory, and a separator is appended to
        /// the base so that a sibling such as "Profiles2" does not pass the prefix test. For
        /// example, "..\\Endpoint\\Conf\\Profiles\\..\\Shares" resolves to the Conf\\Shares folder,
        /// which fails the test. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An event is rejected if any exclude rule matches it, and accepted only if every include
        /// rule matches it. A map with neither key returns true. On an exception, it returns
        /// whatever value validation held at that point. For example, with exclude [A] and include
        /// [B, C], an event matching only B passes the exclude step, then fails at C and returns
        /// false.
        /// </summary>
        public static Boolean ValidateRuleSetMap(Hashtable ruleSetMap, EventValidation.Event evt, bool isProfile)
        {
            Boolean validation = true;

            try
            {
                //excluded rule overrides included incidents
                if (ruleSetMap.ContainsKey("excludeRuleList"))
                {
                    // Starting at false means an empty exclude list is negated below to true, so
                    // the include check still runs.
                    validation = false;
                    Logger.Endpoint.InfoFormat("Matching event with profile exclude rule list: ");
                    foreach (EventValidation.Rule rule in (ArrayList)ruleSetMap["excludeRuleList"])
                    {
                        Logger.Endpoint.InfoFormat("Matching event with: {0} {1} {2}", rule.ruleType, rule.getCondition(), rule.getValue());
                        // The loop stops at the first match, so validation ends true if any
                        // exclude rule matched.
                        validation = rule.validateEvent(evt);
                        if (validation)
                        {
                            Logger.Endpoint.InfoFormat("Event matched, excluding event");
                            break;
                        }
                        else
                            Logger.Endpoint.InfoFormat("Event did not match, check next rule");
                    }

                    if (validation)
                        Logger.Endpoint.InfoFormat("Event matched the exclude rule set, excluding event");
                    else
                        Logger.Endpoint.InfoFormat("Event did not match the exclude rule set");

                    // exclude happens if, validation = true
                    validation = !validation;
                }

                // The include list is checked only when the exclude step passed; every rule must
                // match, and the loop stops at the first failure. An empty list leaves validation
                // true.
                if (validation && ruleSetMap.ContainsKey("includeRuleList"))
                {
                    Logger.Endpoint.InfoFormat("Matching event with profile include rule list: ");
                    foreach (EventValidation.Rule rule in (ArrayList)ruleSetMap["includeRuleList"])
                    {
                        Logger.Endpoint.InfoFormat("Matching event with: {0} {1} {2}", rule.ruleType, rule.getCondition(), rule.getValue());
                        validation = rule.validateEvent(evt);
                        if (validation)
                        {
                            Logger.Endpoint.InfoFormat("Event matched an including event, check next rule");
                        }
                        else
                        {
                            Logger.Endpoint.InfoFormat("Event did not match, excluding event");
                            break;
                        }
                    }

                    if (validation)
                        Logger.Endpoint.InfoFormat("Event matched the include rule set");
                    else
                        Logger.Endpoint.InfoFormat("Event did not match the include rule set, excluding event");
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("ValidateRuleSetMap exception: {0}", e);
            }
            return validation;
        }

        /// <summary>
        /// Sends an empty JSON object as a configuration-change notice on the "FAPAgent" channel.
        /// </summary>
        static public void NotifyJalrenorAgent()
        {
            JObject msg = new JObject();
            IpcChannel.SendMessage("FAPAgent", msg.ToString(), IpcNotifType.NOTIFY_CONF_CHANGE, IpcMessageType.CONF);
        }

        /// <summary>
        /// Pushes the configuration from file to the add-in first, waits two seconds, then sends an
        /// empty-payload change notice on the "OutlookIPC" channel. Both callers run this on its
        /// own thread so they do not block for the pause.
        /// </summary>
        static public void NotifyOutlookAddin()
        {
            // Update configuration in Outlook addin.
            FileClassification.Instance.SendConfigurationFromFile();
            // The fixed pause separates the configuration push from the change notice that follows
            // it.
            Thread.Sleep(2000);
            // Notify the Outlook addin channel of the configuration change
            IpcChannel.SendMessage("OutlookIPC", "", IpcNotifType.NOTIFY_CONF_CHNG, IpcMessageType.CONF);
        }
    }
}
