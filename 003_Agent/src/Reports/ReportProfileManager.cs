/*
 * Keeps three lazily created singleton managers, one each for alert, audit and incident profiles,
 * and each holds an in-memory map from profile ID to a parsed profile object, mirrored by one
 * .conf file per profile under that type's folder. Server JSON enters through
 * ProcessProfileUpdate: CheckServerEnabled first stores share lists, cluster shares, the report
 * list and the enabled flag to disk and to static fields, then each manager's UpdateProfiles
 * rewrites its files and map entries. The merged share list then goes to MonitorObject, exclusions
 * are refreshed and volumes are detached and attached. Endpoints use updateProfilesFromEndpoint
 * instead, which reloads everything from files. The static share lists, ReportList and
 * clusterConfig are shared by all three instances; fileRWLock serializes conf-file I/O and
 * mapRWLock serializes profileMap changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json.Linq;

using Utility;

using Constants;
using Agent.Log;
using Agent.Native;
using Agent.StartUp;
using Agent.Reports.Alert;
using Agent.Reports.AuditReport;
using Agent.Reports.Incident;
using Agent.ProcessMonitor;

using Agent.Reports.Exclude;

namespace Agent.Reports
{
    /// <summary>
    /// One instance exists per ProfileType, reached only through the Alert, Audit and
    /// FileAuditIncident properties; instance state is the folder path, the type and the profile
    /// map, while share and report data are static.
    /// </summary>
    class ReportProfileManager
    {
        /// <summary>
        /// Written once under syncObj by double-checked locking; volatile makes sure a thread that
        /// sees a non-null reference also sees a fully built instance.
        /// </summary>
        private static volatile ReportProfileManager _alertInstance;
        private static volatile ReportProfileManager _auditInstance;
        private static volatile ReportProfileManager _incidentInstance;
        /// <summary>
        /// Replaced as a whole list, from ALL_CONFIGURED_SHARES in a server message or from
        /// all_configured_shares.conf at start-up; entries from the server get a SERVER_ID set to
        /// this agent's ID.
        /// </summary>
        public static List<Hashtable> AllServerSharesList = new List<Hashtable>();
        /// <summary>
        /// Filled only on endpoints, from ConfiguredShares.txt, and appended last when the combined
        /// share list is built.
        /// </summary>
        public static List<Hashtable> EndPointSharesList = new List<Hashtable>();

        /// <summary>
        /// Keyed by capServerID, and each list is mirrored in
        /// ..\conf\clusterConfshares_&lt;id&gt;.conf; it is cleared and rebuilt when a message has
        /// clusterConf, and emptied when a share message has none.
        /// </summary>
        public static Dictionary<long, List<Hashtable>> ClusterCAPSharesList = new Dictionary<long, List<Hashtable>>();
        /// <summary>
        /// Holds the clusterCAPInfo array of the last message that carried it, which is also
        /// written to the clusterConf subfolder.
        /// </summary>
        private static List<Hashtable> clusterCAPDetails;
        /// <summary>
        /// Maps report_name to report_id; server messages overwrite existing names, while the file
        /// load at start-up only adds names that are not present yet.
        /// </summary>
        public static Dictionary<string, long> ReportList = new Dictionary<string, long>();
        /// <summary>
        /// Guards only the lazy creation of the three singletons.
        /// </summary>
        private static object syncObj = new object();
        /// <summary>
        /// Serializes reads, writes and deletions of conf files done in this class across all
        /// instances and threads.
        /// </summary>
        private static object fileRWLock = new object();
        /// <summary>
        /// Serializes changes to any instance's profileMap; it is a single static lock, so the
        /// three managers also block each other.
        /// </summary>
        private static object mapRWLock = new object();
        private static object sharemapRWLock = new object();
        /// <summary>
        /// True while cluster share files or a clusterConf section are present; several paths set
        /// it, and the last one to run decides its value.
        /// </summary>
        private static bool clusterConfig = false;

        /// <summary>
        /// Values are AlertProfile, AuditProfile or IncidentProfile, matching profileMgrType, and
        /// are cast to ReportProfile so DeleteProfile can run before an entry is dropped.
        /// </summary>
        private Dictionary<long, object> profileMap = new Dictionary<long, object>();
        private string profileFolderPath = null;
        private ProfileType profileMgrType;
        private string profileMgrTypeStr;
        private bool _isInitialized = false;
        /// <summary>
        /// True as soon as ReportList holds at least one report, whether it came from the conf file
        /// or from a server message.
        /// </summary>
        public static bool isReportInfoInitialized
        {
            get
            {
                bool isReportInitialized = false;
                if (ReportList.Count > 0)
                {
                    isReportInitialized = true;
                }

                return isReportInitialized;
            }
        }
        /// <summary>
        /// Becomes true only through the setter, once the map has entries; this instance then
        /// counts as ready.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }
            // The assigned value is ignored and the state comes from the map: the first assignment
            // while the map is non-empty sets true and starts the driver, any assignment while the
            // map is empty sets false, and a non-empty map that is already initialized is left as
            // it is. So writing true can still give false.
            set
            {

                if (profileMap.Count > 0 && !(_isInitialized))
                {
                    _isInitialized = true;
                    // Runs only on the false-to-true change, so each instance starts the driver at
                    // most once per time it becomes initialized.
                    Initializer.InitializeDriver();

                    Logger.ReportConfig.InfoFormat("ProfileMgrType - {0} Initialized!!", profileMgrType);
                }

                else if (profileMap.Count == 0)
                {
                    _isInitialized = false;
                }
            }
        }

        public static bool isClusterConfigured
        {
            get
            {
                return clusterConfig;
            }
        }

        private ReportProfileManager() { }

        /// <summary>
        /// Sets the folder and type, then either creates a missing folder or loads state from disk;
        /// any exception is logged and leaves an instance with an empty map.
        /// </summary>
        private ReportProfileManager(string _profileFolderPath, ProfileType _profileMgrType)
        {
            this.profileFolderPath = _profileFolderPath;
            this.profileMgrType = _profileMgrType;
            // The "F" format gives the enum member name, for example "Audit", which also becomes
            // the prefix of profile file names such as Audit_15.conf.
            this.profileMgrTypeStr = this.profileMgrType.ToString("F");
            try
            {

                // On a server agent a missing folder is only created and nothing is loaded. On an
                // endpoint the else branch runs even when the folder is missing, and
                // FetchProfilesFromFile then finds no folder and leaves the map empty.
                if (!(Directory.Exists(profileFolderPath)) && !Initializer.isEndpoint)
                {
                    Logger.ReportConfig.InfoFormat("Creating conf folder : {0}, for ProfileMgrType : {1}", profileFolderPath, this.profileMgrTypeStr);
                    Directory.CreateDirectory(profileFolderPath);
                }
                else
                {
                    Logger.Event.InfoFormat("getting : {0}, for ProfileMgrType {1}", _profileFolderPath, this.profileMgrType.ToString());
                    // Only the audit manager reloads the shared conf files here, so the static
                    // share and report lists are read from disk when the audit singleton is built.
                    if (_profileMgrType == ProfileType.Audit)
                    {
                        Logger.ReportConfig.InfoFormat("FetchConfFromFile Status: {0} for ProfileType: {1}", FetchConfFromFile(), _profileMgrType.ToString());
                    }

                    // Builds the combined share list in a fixed order: server shares, then each
                    // cluster server's shares, then endpoint shares. This copies the list and does
                    // not alias AllServerSharesList.
                    List<Hashtable> SharesList = new List<Hashtable>(AllServerSharesList);//server shares
                    foreach (KeyValuePair<long, List<Hashtable>> pair in ClusterCAPSharesList)
                    {
                        foreach (Hashtable value in pair.Value)
                        {
                            SharesList.Add(value);
                        }
                    }
                    foreach (Hashtable endpointShare in EndPointSharesList)
                    {
                        SharesList.Add(endpointShare);
                    }
                    // The monitor folder map is updated before profiles are loaded from files, so
                    // it reflects the static lists as they stand when this constructor runs.
                    MonitorObject.UpdateFolderMap(SharesList);
                    ExcludeConf.UpdateFolderMap();
                    FetchProfilesFromFile();
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION while accessing conf folder '{0}'\n{1}", profileFolderPath, e);
            }
        }

        /// <summary>
        /// The alert folder does not depend on Initializer.isEndpoint, unlike the audit and
        /// incident folders.
        /// </summary>
        public static ReportProfileManager Alert
        {
            get
            {
                if (_alertInstance == null)
                {
                    lock (syncObj)
                    {
                        // Re-checks the field inside the lock so two threads that both saw null do
                        // not each build an instance and read the folder twice.
                        if (_alertInstance == null)
                            _alertInstance = new ReportProfileManager("..\\AlertProfiles", ProfileType.Alert);
                    }
                }

                return _alertInstance;
            }
        }

        public static ReportProfileManager Audit
        {
            get
            {
                if (_auditInstance == null)
                {
                    lock (syncObj)
                    {
                        if (_auditInstance == null)
                        {
                            // Endpoints keep audit profiles in a separate conf tree and read them
                            // with a named mutex (see FetchProfilesFromFile).
                            if (Initializer.isEndpoint)
                            {
                                _auditInstance = new ReportProfileManager("..\\Endpoint\\Conf\\Profiles\\FileSystemAuditProfiles", ProfileType.Audit);
                            }
                            else
                            {
                                _auditInstance = new ReportProfileManager("..\\AuditProfiles", ProfileType.Audit);
                            }
                        }
                    }
                }

                return _auditInstance;
            }
        }

        public static ReportProfileManager FileAuditIncident
        {
            get
            {
                if (_incidentInstance == null)
                {
                    lock (syncObj)
                    {
                        if (_incidentInstance == null)
                        {
                            if (Initializer.isEndpoint)
                            {
                                _incidentInstance = new ReportProfileManager("..\\Endpoint\\Conf\\Profiles\\FileSystemIncidentProfiles", ProfileType.FileAuditIncident);
                            }
                            else
                            {
                                _incidentInstance = new ReportProfileManager("..\\IncidentProfiles", ProfileType.FileAuditIncident);
                            }
                        }
                    }
                }

                return _incidentInstance;
            }
        }

        /// <summary>
        /// Returns the live dictionary and not a copy, so callers see later changes made under
        /// mapRWLock.
        /// </summary>
        public Dictionary<long, object> GetProfiles()
        {
            return profileMap;
        }

        public static void clusterAttached()
        {
            FolderManager.initializeAttachForCluster();
        }

        #region FVDP


        /// <summary>
        /// Endpoint refresh: reloads the shared conf, rebuilds the monitor share map, reloads audit
        /// and incident profiles from disk, then refreshes processors, exclusions and volumes;
        /// alert profiles are not reloaded on this path. Any exception ends the sequence at that
        /// point and is logged.
        /// </summary>
        public static void updateProfilesFromEndpoint()
        {
            try
            {
                Logger.Event.InfoFormat("Updating shares for endpoint");
                FetchConfFromFile();
                updateShareList();
                Logger.Event.InfoFormat("Updating profiles for endpoint");
                Audit.FetchProfilesFromFile();
                FileAuditIncident.FetchProfilesFromFile();

                EventProcessor.UpdateProfiles();
                ExcludeConf.UpdateFolderMap();

                // Volumes are attached in both branches; the driver is started first only when
                // DriverStatus reports it is not running.
                if (Initializer.DriverStatus)
                {

                    attachVolumes();

                }
                else
                {
                    Initializer.InitializeDriver();
                    attachVolumes();
                }
            }
            catch (Exception ex)
            {
                Logger.FolderConfig.ErrorFormat("Exception updating endpoint: {0}", ex);
            }


        }

        /// <summary>
        /// Server update: on a usable payload the shared settings are stored first, then each of
        /// the three managers applies the same JSON, then the share map is rebuilt. Processors,
        /// exclusions and volumes are refreshed even when the payload is empty or an error.
        /// </summary>
        public static void ProcessProfileUpdate(string profilesAsJsonStr)
        {
            Logger.Scheduler.InfoFormat("Inside  :: {0}", profilesAsJsonStr);
            // A null, whitespace-only or {"error...-prefixed payload is only logged, for example
            // "{\"error\":\"timeout\"}"; the refresh steps after this block still run.
            if (profilesAsJsonStr == null || profilesAsJsonStr.Trim().Length == 0 || profilesAsJsonStr.Trim().StartsWith("{\"error"))
            {
                Logger.ReportConfig.ErrorFormat("Exception :: Recieved Response, Json empty/error : {0}", profilesAsJsonStr);
            }
            else
            {
                Logger.Scheduler.ErrorFormat("Recieved :: {0}", profilesAsJsonStr);
                // Must run before the UpdateProfiles calls, because it sets isServerEnabled and
                // the share lists and also reloads all three maps from the files that are on disk
                // at that moment.
                CheckServerEnabled(profilesAsJsonStr);
                // These getters also create the singletons on first use, which loads their folders
                // before the JSON is applied.
                Audit.UpdateProfiles(profilesAsJsonStr);
                Alert.UpdateProfiles(profilesAsJsonStr);
                FileAuditIncident.UpdateProfiles(profilesAsJsonStr);
                // Rebuilt after the profile updates so that shares changed by CheckServerEnabled
                // reach MonitorObject.
                updateShareList();
            }


            EventProcessor.UpdateProfiles();
            ExcludeConf.UpdateFolderMap();

            if (Initializer.DriverStatus)
            {

                attachVolumes();

            }
            else
            {
                Initializer.InitializeDriver();
                attachVolumes();
            }


        }

        /// <summary>
        /// Same merge as in the constructor: server shares, then cluster shares by key, then
        /// endpoint shares, passed as a new list to MonitorObject.UpdateFolderMap.
        /// </summary>
        private static void updateShareList()
        {
            List<Hashtable> SharesList = new List<Hashtable>(AllServerSharesList);//server shares
            foreach (KeyValuePair<long, List<Hashtable>> pair in ClusterCAPSharesList)
            {
                foreach (Hashtable value in pair.Value)
                {
                    SharesList.Add(value);
                }
            }
            foreach (Hashtable endpointShare in EndPointSharesList)
            {
                SharesList.Add(endpointShare);
            }
            MonitorObject.UpdateFolderMap(SharesList);
        }

        /// <summary>
        /// When the server is disabled, FolderManager's detach and attach lists are still computed
        /// but not passed to FsMonitor, so only FolderManager's own bookkeeping is updated. The
        /// result is true on both paths.
        /// </summary>
        private static bool attachVolumes()
        {
            bool success = false;
            Logger.ReportConfig.InfoFormat("IsServerEnabled in attachVolumes: {0}", FolderManager.isServerEnabled);
            if (FolderManager.isServerEnabled)
            {
                // Detaching runs before attaching, so volumes dropped from configuration are
                // released before new ones are hooked.
                FsMonitor.detachVolumes(FolderManager.GetVolumesToDetach());
                FsMonitor.attachVolumes(FolderManager.GetVolumesToAttach());
                success = true;
            }

            else
            {
                FolderManager.GetVolumesToDetach();
                FolderManager.GetVolumesToAttach();
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Adds keyname=serverID to each folder table that lacks it; a table that already has the
        /// key keeps its value. This changes the tables in place.
        /// </summary>
        private static void addServerIDForEachFolder(List<Hashtable> folderList, long serverID, string keyname)
        {
            foreach (Hashtable folder in folderList)
            {
                if (!folder.ContainsKey(keyname))
                {
                    folder.Add(keyname, serverID);
                }
            }
        }

        /// <summary>
        /// Stores the share and cluster settings, the report list and the server flag from one JSON
        /// message, to disk and to static fields, then reloads the profile maps. The whole method
        /// runs in one try, so a failure in any section skips every section after it.
        /// </summary>
        public static void CheckServerEnabled(string profileAsJsonStr)
        {
            try
            {
                Hashtable JsonParser = JsonAPI.JsonToHashtable(profileAsJsonStr);
                // Any of the three keys starts the share section. A message with only
                // SYSTEM_FOLDERS leaves AllServerSharesList as it is but still clears cluster
                // state, because clusterConf is absent, and still reloads all three maps.
                if (JsonParser.ContainsKey("ALL_CONFIGURED_SHARES") || JsonParser.ContainsKey("clusterConf") || JsonParser.ContainsKey("SYSTEM_FOLDERS"))
                {
                    List<Hashtable> CAPSharesList = new List<Hashtable>();

                    if (JsonParser.ContainsKey("ALL_CONFIGURED_SHARES"))
                    {
                        CAPSharesList.AddRange(JsonAPI.JsonArrayToHashtableList(JsonParser["ALL_CONFIGURED_SHARES"].ToString()));
                        // The agent ID is read from FapDataStore as text and parsed to long; a
                        // missing or non-numeric value throws and ends the method in the outer
                        // catch.
                        addServerIDForEachFolder(CAPSharesList, Convert.ToInt64(Common.FapDataStore.Get("AgentId").ToString()), "SERVER_ID");
                        // The list is replaced as a whole and the file overwritten, so shares the
                        // server no longer sends vanish from both.
                        AllServerSharesList = CAPSharesList;
                        FileAPI.CreateOrOverwriteFile("..\\conf\\all_configured_shares.conf", JsonAPI.ObjectToJsonString(AllServerSharesList));
                    }

                    if (JsonParser.ContainsKey("clusterConf"))
                    {

                        clusterConfig = true;
                        List<string> listConfFile = new List<string>();
                        ClusterCAPSharesList.Clear();

                        // Each element is one cluster server with its own ALL_CONFIGURED_SHARES
                        // array and capServerID.
                        foreach (Hashtable shares in JsonAPI.JsonArrayToHashtableList(JsonParser["clusterConf"].ToString()))
                        {
                            List<Hashtable> clusterCAPShares = JsonAPI.JsonArrayToHashtableList(shares["ALL_CONFIGURED_SHARES"].ToString());
                            // This unboxing cast works only if the parsed value is boxed as a
                            // long; any other boxed type throws InvalidCastException, which ends
                            // the whole method in the outer catch.
                            long capServerID = (long)shares["capServerID"];
                            addServerIDForEachFolder(clusterCAPShares, capServerID, "capServerID");
                            // For capServerID 42 this gives ..\conf\clusterConfshares_42.conf, the
                            // pattern FetchConfFromFile reads back and parses the ID from after
                            // the last underscore.
                            string capFile = Path.Combine("..\\conf", "clusterConfshares_" + capServerID + ".conf");
                            FileAPI.CreateOrOverwriteFile(capFile, JsonAPI.ObjectToJsonString(clusterCAPShares));
                            // Removing before adding means that if a server ID appears twice in
                            // one message, the later entry wins and Add does not throw.
                            ClusterCAPSharesList.Remove(capServerID);
                            ClusterCAPSharesList.Add(capServerID, clusterCAPShares);
                            listConfFile.Add(capFile);
                        }

                        if (JsonParser.ContainsKey("clusterCAPInfo"))
                        {
                            clusterCAPDetails = JsonAPI.JsonArrayToHashtableList(JsonParser["clusterCAPInfo"].ToString());
                            FileAPI.CreateOrOverwriteFile("..\\conf\\clusterConf\\clusteCAPInfo.conf", JsonAPI.ObjectToJsonString(clusterCAPDetails));
                        }
                        // Deletes each clusterConf*.conf file in ..\conf that was not written in
                        // this round. Paths match because GetFiles joins the same "..\conf" base
                        // that Path.Combine used. The search is not recursive, so the info file in
                        // the clusterConf subfolder is kept.
                        deleteCAPShareFiles(listConfFile);
                    }
                    else
                    {
                        // No cluster section: the flag, the in-memory cluster shares and every
                        // top-level cluster share file are all cleared.
                        clusterConfig = false;
                        ClusterCAPSharesList.Clear();

                        lock (fileRWLock)
                        {
                            foreach (string file in Directory.GetFiles("..\\conf", "clusterConf*.conf"))
                            {
                                FileAPI.DeleteFile(file);
                            }
                        }

                    }


                    // Reloads every map from the folders as they are now, before the
                    // UpdateProfiles calls that follow in ProcessProfileUpdate change those
                    // folders.
                    Audit.FetchProfilesFromFile();
                    Alert.FetchProfilesFromFile();
                    FileAuditIncident.FetchProfilesFromFile();
                }

                // Saves the raw array, then upserts each report; for example report_name "Summary"
                // with report_id 5 replaces any earlier ID for "Summary". The (string) and (long)
                // casts throw if an entry's values have other types.
                if (JsonParser.ContainsKey("ReportInfo"))
                {
                    FileAPI.CreateOrOverwriteFile("..\\conf\\reports_list.conf", JsonParser["ReportInfo"].ToString());

                    foreach (Hashtable report in JsonAPI.JsonArrayToHashtableList(JsonParser["ReportInfo"].ToString()))
                    {
                        if (ReportList.ContainsKey((string)report["report_name"]))
                        {
                            ReportList[(string)report["report_name"]] = (long)report["report_id"];
                        }
                        else
                        {
                            ReportList.Add((string)report["report_name"], (long)report["report_id"]);
                        }

                    }
                }

                if (JsonParser.ContainsKey("serverInfo"))
                {
                    // The cast assumes the parser leaves the nested object as a JObject; anything
                    // else throws InvalidCastException into the outer catch.
                    JObject serverinfo = (JObject)JsonParser["serverInfo"];
                    foreach (KeyValuePair<string, JToken> pair in serverinfo)
                    {
                        //Key : "IS_ENABLED" Value : "true/false"

                        if (pair.Key == "IS_ENABLED")
                        {
                            // The flag drives attachVolumes and is also persisted to the registry
                            // as text, so its last value is kept across runs.
                            FolderManager.isServerEnabled = (bool)serverinfo["IS_ENABLED"];

                            RegistryAPI.Write("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsEnabled", serverinfo["IS_ENABLED"].ToString());
                            Logger.ReportConfig.InfoFormat("Server Status: {0}", (bool)serverinfo["IS_ENABLED"]);
                        }
                        else if (pair.Key == "ReportInfo")
                        {
                            FileAPI.CreateOrOverwriteFile("..\\conf\\reports_list.conf", pair.Value.ToString());

                            foreach (Hashtable report in JsonAPI.JsonArrayToHashtableList(pair.Value.ToString()))
                            {
                                if (ReportList.ContainsKey((string)report["report_name"]))
                                {
                                    ReportList[(string)report["report_name"]] = (long)report["report_id"];
                                }
                                else
                                {
                                    ReportList.Add((string)report["report_name"], (long)report["report_id"]);
                                }

                            }
                        }
                        else
                        {
                            // Logged once for each serverInfo key other than IS_ENABLED and
                            // ReportInfo.
                            Logger.ReportConfig.InfoFormat("Server Status not received");
                        }
                    }
                }
                else
                {
                    Logger.ReportConfig.InfoFormat("Server Info not received");
                }
            }


            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: SERVER_INFO : {0}", e.ToString());

            }
        }

        /// <summary>
        /// Keeps only the files listed in clusterConfFileList, whose paths must be built the same
        /// way as the ones GetFiles returns; comparison is exact string equality.
        /// </summary>
        private static void deleteCAPShareFiles(List<string> clusterConfFileList)
        {
            lock (fileRWLock)
            {
                foreach (string file in Directory.GetFiles("..\\conf", "clusterConf*.conf"))
                {
                    if (!clusterConfFileList.Contains(file))
                    {
                        FileAPI.DeleteFile(file);
                    }
                }
            }

        }

        #endregion

        /// <summary>
        /// Applies one message to this manager's type only: cluster profiles go to per-server
        /// subfolders, server profiles to the type's root folder. A message with neither
        /// REPORT_PROFILE_ACTION nor clusterConf is only logged. An exception anywhere stops the
        /// rest of this manager's update, but the other managers still run.
        /// </summary>
        private void UpdateProfiles(string profilesAsJsonStr)
        {
            try
            {
                Hashtable JsonParser = JsonAPI.JsonToHashtable(profilesAsJsonStr);
                if (JsonParser.Contains("REPORT_PROFILE_ACTION") || JsonParser.ContainsKey("clusterConf"))
                {
                    // Set here and then confirmed or reset by the cluster branch just below.
                    clusterConfig = true;
                    JArray profilelist = null;


                    //cluster handling
                    if (JsonParser.ContainsKey("clusterConf"))
                    {
                        clusterConfig = true;
                        Logger.Scheduler.DebugFormat("TEST DEBUG recieved cluster conf", JsonParser["clusterConf"]);
                        List<Hashtable> capServersList = JsonAPI.JsonArrayToHashtableList(JsonParser["clusterConf"].ToString());
                        List<string> directoriesList = new List<string>();
                        foreach (Hashtable CAP in capServersList)
                        {

                            string profileLocation = null;
                            profilelist = null;

                            // Each cluster server gets its own subfolder; capServerID 7 for audit
                            // gives ..\AuditProfiles\cluster_7. The subfolder is recorded only
                            // when this server has a profile array of this manager's type.
                            if (profileMgrType == ProfileType.Alert && CAP.Contains("alertProfiles"))
                            {
                                profilelist = (JArray)CAP["alertProfiles"];
                                profileLocation = Path.Combine("..\\AlertProfiles", "cluster_" + CAP["capServerID"]);
                                directoriesList.Add(profileLocation);
                            }
                            else if (profileMgrType == ProfileType.Audit && CAP.Contains("auditProfiles"))
                            {
                                profilelist = (JArray)CAP["auditProfiles"];
                                profileLocation = Path.Combine("..\\AuditProfiles", "cluster_" + CAP["capServerID"]);
                                directoriesList.Add(profileLocation);
                            }
                            else if (profileMgrType == ProfileType.FileAuditIncident && CAP.Contains("incidentProfiles"))
                            {
                                profilelist = (JArray)CAP["incidentProfiles"];
                                profileLocation = Path.Combine("..\\IncidentProfiles", "cluster_" + CAP["capServerID"]);
                                directoriesList.Add(profileLocation);
                            }
                            // An entry with no profiles of this type passes a null list, which
                            // changes nothing.
                            updateFileAndMap(profilelist, profileLocation);

                        }

                        // Any cluster_<id> folder whose CAP server is missing from this message is
                        // deleted from disk, and its profiles from profileMap.
                        if (profileMgrType == ProfileType.Audit)
                        {
                            // Any cluster_<id> folder whose CAP server is missing from this
                            // message is deleted from disk, and its profiles from profileMap.
                            deleteCAPFolders("..\\AuditProfiles", directoriesList);
                        }

                        else if (profileMgrType == ProfileType.Alert)
                        {
                            deleteCAPFolders("..\\AlertProfiles", directoriesList);
                        }
                        else if (profileMgrType == ProfileType.FileAuditIncident)
                        {
                            deleteCAPFolders("..\\IncidentProfiles", directoriesList);
                        }

                    }
                    else
                    {
                        // Without clusterConf, every subfolder of this type's folder is treated as
                        // a cluster folder and removed with its profiles, and every cluster share
                        // file in ..\conf is deleted as well.
                        clusterConfig = false;
                        if (profileMgrType == ProfileType.Alert) deleteClusterProfiles("..\\AlertProfiles");
                        if (profileMgrType == ProfileType.Audit) deleteClusterProfiles("..\\AuditProfiles");
                        if (profileMgrType == ProfileType.FileAuditIncident) deleteClusterProfiles("..\\IncidentProfiles");
                        lock (fileRWLock)
                        {
                            foreach (string file in Directory.GetFiles("..\\conf", "clusterConf*.conf"))
                            {
                                FileAPI.DeleteFile(file);
                            }
                        }
                        clusterConfig = false;
                    }

                    //server handling

                    if (JsonParser.Contains("REPORT_PROFILE_ACTION"))
                    {
                        string profileLocation = null;

                        if (profileMgrType == ProfileType.Alert && JsonParser.Contains("alertProfiles"))
                        {
                            profilelist = (JArray)JsonParser["alertProfiles"];
                            ProfileActionType pAction = (ProfileActionType)Enum.ToObject(typeof(ProfileActionType), JsonParser["REPORT_PROFILE_ACTION"]);
                            profileLocation = "..\\AlertProfiles";
                            updateFileAndMap(profilelist, profileLocation);
                        }
                        else if (profileMgrType == ProfileType.Audit && JsonParser.Contains("auditProfiles"))
                        {
                            profilelist = (JArray)JsonParser["auditProfiles"];
                            ProfileActionType pAction = (ProfileActionType)Enum.ToObject(typeof(ProfileActionType), JsonParser["REPORT_PROFILE_ACTION"]);
                            profileLocation = "..\\AuditProfiles";
                            updateFileAndMap(profilelist, profileLocation);
                        }
                        else if (profileMgrType == ProfileType.FileAuditIncident && JsonParser.Contains("incidentProfiles"))
                        {
                            profilelist = (JArray)JsonParser["incidentProfiles"];
                            profileLocation = "..\\IncidentProfiles";
                            updateFileAndMap(profilelist, profileLocation);
                        }
                    }
                    Logger.Scheduler.ErrorFormat("TEST DEBUG Profile List {0}", JsonAPI.ObjectToJsonString(profilelist));

                }
                else
                {
                    Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0} :: Profile Action is null", this.profileMgrTypeStr);
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }
        }

        /// <summary>
        /// Removes every subfolder of confLocation not listed in directoriesList, together with the
        /// map entries for the files inside it. GetDirectories throws if confLocation does not
        /// exist, which UpdateProfiles catches.
        /// </summary>
        private void deleteCAPFolders(string confLocation, List<string> directoriesList)
        {

            string[] directories = Directory.GetDirectories(confLocation);

            Logger.ReportConfig.InfoFormat(directoriesList.ToString());
            Logger.ReportConfig.InfoFormat(confLocation);
            lock (mapRWLock)
            {
                foreach (string path in directories)
                {
                    Logger.ReportConfig.InfoFormat(path);
                    // Works because the listed paths were built with Path.Combine from the same
                    // base string, giving "..\AuditProfiles\cluster_7" in both.
                    if (!directoriesList.Contains(path))
                    {
                        foreach (string file in Directory.GetFiles(path))
                        {
                            // The ID is the text between the last '_' and the last '.', so
                            // "Audit_15.conf" gives 15; a file not named this way makes Convert
                            // throw and leaves the folder in place.
                            DeleteProfileFromMap(Convert.ToInt64(file.Substring(file.LastIndexOf("_") + 1, file.LastIndexOf(".") - file.LastIndexOf("_") - 1)));
                        }
                        FileAPI.DeleteDirectory(path);
                    }
                }
            }
        }
        /// <summary>
        /// Keeps one folder in step with one profile array. A null array leaves everything
        /// unchanged. An empty array deletes every file in the folder and its map entries. A
        /// non-empty array writes each profile, reloads it into the map, and then deletes the files
        /// for IDs that are not in the array.
        /// </summary>
        private void updateFileAndMap(JArray profileList, string dirLocation)
        {

            if (profileList != null && profileList.HasValues)
            {
                if (!Directory.Exists(dirLocation))
                {
                    Directory.CreateDirectory(dirLocation);
                }
                // Snapshot of the existing files; each entry still here after the loop is a
                // profile the server no longer sends.
                ArrayList confFileList = new ArrayList(Directory.GetFiles(dirLocation));
                foreach (JToken profile in profileList)
                {
                    JObject obj = (JObject)profile;

                    try
                    {

                        Hashtable jsonParser = JsonAPI.JsonToHashtable(obj.ToString());
                        // A profile without REPORTPROFILE_ID is logged and skipped, and it does
                        // not protect any existing file from deletion.
                        if (jsonParser != null && jsonParser.Contains("REPORTPROFILE_ID"))
                        {
                            // For the incident manager with ID 15 this gives
                            // <dir>\FileAuditIncident_15.conf; the (long) cast throws for any
                            // other boxed type, and that profile is then skipped by the catch.
                            string location = Path.Combine(dirLocation, profileMgrTypeStr + "_" + (long)jsonParser["REPORTPROFILE_ID"] + ".conf");

                            // Taking the file off the snapshot keeps it from the deletion pass
                            // below.
                            if (confFileList.Contains(location))
                            {
                                confFileList.Remove(location);
                            }
                            // The file is written before the map is updated, so a later
                            // FetchProfilesFromFile finds the same content.
                            UpdateProfileToFile(location, obj.ToString());
                            UpdateProfileToMap(obj.ToString());
                        }
                        else
                        {
                            Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0} :: profileMap/Profile Id is null", this.profileMgrTypeStr);
                        }
                    }
                    catch (Exception e)
                    {

                        Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType.UpdateProfiles : {0}\n{1}", this.profileMgrType, e);
                    }
                }

                // Leftover files are deleted from disk and the IDs parsed from their names are
                // removed from the map; a name with no '_' or '.' in the right place makes Convert
                // or Substring throw, and UpdateProfiles catches it.
                foreach (string file in confFileList)
                {
                    Logger.ReportConfig.InfoFormat("##>>> DELETING Old Profile :: '{0}'", file);
                    int startIndex = file.LastIndexOf("_") + 1;
                    int lastIndex = file.LastIndexOf(".");
                    long id = Convert.ToInt64(file.Substring(startIndex, (lastIndex - startIndex)));
                    DeleteProfileFromFile(file);
                    DeleteProfileFromMap(id);
                }
            }
            else if (profileList != null && !profileList.HasValues)
            {
                // GetFiles is not recursive, so an empty root array leaves the cluster subfolders
                // alone; GetFiles also throws if the folder has never been created.
                ArrayList confFileList = new ArrayList(Directory.GetFiles(dirLocation));

                foreach (string file in confFileList)
                {
                    Logger.ReportConfig.InfoFormat("##>>> DELETING Old Profile :: '{0}'", file);
                    int startIndex = file.LastIndexOf("_") + 1;
                    int lastIndex = file.LastIndexOf(".");
                    long id = Convert.ToInt64(file.Substring(startIndex, (lastIndex - startIndex)));
                    DeleteProfileFromFile(file);
                    DeleteProfileFromMap(id);
                }
            }
        }

        /// <summary>
        /// Loads the shared state from conf files into the static lists. Endpoints read only the
        /// configured-shares file; server agents read the server shares, the report list and every
        /// cluster share file. Returns false if any exception was thrown.
        /// </summary>
        public static bool FetchConfFromFile()
        {

            bool profilesLoadedSuccessfull = true;
            try
            {
                Logger.ReportConfig.InfoFormat("FETCHING  conf from file '{0}' ", "..\\conf\\all_configured_shares.conf");
                string sharesAsJson = null;
                string reportInfoAsJson = null;
                string serverSystemFoldersAsJson = null;


                lock (fileRWLock)
                {
                    if (Initializer.isEndpoint)
                    {
                        serverSystemFoldersAsJson = FileAPI.GetFileAsString("..\\Endpoint\\Conf\\Shares\\ConfiguredShares.txt");
                    }
                    else
                    {
                        sharesAsJson = FileAPI.GetFileAsString("..\\conf\\all_configured_shares.conf");
                        reportInfoAsJson = FileAPI.GetFileAsString("..\\conf\\reports_list.conf");
                        // The search is non-recursive and matches names such as
                        // clusterConfshares_42.conf; finding any sets clusterConfig, but finding
                        // none does not reset it.
                        string[] clusterFileList = Directory.GetFiles("..\\conf", "clusterConfshares*");
                        if (clusterFileList.Length != 0)
                        {
                            clusterConfig = true;
                        }
                        foreach (string file in clusterFileList)
                        {
                            Logger.ReportConfig.InfoFormat("FETCHING  share cluster conf from file '{0}' ", file);
                            string clusterFileAsJson = FileAPI.GetFileAsString(file);
                            int startIndex = file.LastIndexOf("_") + 1;
                            int lastIndex = file.LastIndexOf(".");
                            long clusterServerID = Convert.ToInt64(file.Substring(startIndex, (lastIndex - startIndex)));
                            // Add throws ArgumentException if the ID is already in
                            // ClusterCAPSharesList. The catch then returns false, and the server
                            // share and report assignments after the lock do not run.
                            ClusterCAPSharesList.Add(clusterServerID, JsonAPI.JsonArrayToHashtableList(clusterFileAsJson));
                        }
                    }


                }


                // Only lists read as non-null replace the current ones, so a file that yields null
                // leaves the list already in memory.
                if (sharesAsJson != null)
                {

                    AllServerSharesList = JsonAPI.JsonArrayToHashtableList(sharesAsJson);
                }
                if (serverSystemFoldersAsJson != null)
                {
                    EndPointSharesList = JsonAPI.JsonArrayToHashtableList(serverSystemFoldersAsJson);
                }

                if (reportInfoAsJson != null)
                {
                    foreach (Hashtable report in JsonAPI.JsonArrayToHashtableList(reportInfoAsJson))
                    {
                        // Unlike the server-message path, a name that is already known keeps its
                        // current ID here.
                        if (!ReportList.ContainsKey((string)report["report_name"]))
                        {
                            ReportList.Add((string)report["report_name"], (long)report["report_id"]);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                profilesLoadedSuccessfull = false;
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: FetchConfFromFile {0}", e.ToString());
            }
            return profilesLoadedSuccessfull;
        }

        /// <summary>
        /// Rebuilds the map from disk: files in the folder and one level of subfolders are each
        /// parsed into the map, and map entries whose ID came from no file are removed. Returns
        /// true only when the folder exists and listing it succeeded; a missing folder clears the
        /// map.
        /// </summary>
        private bool FetchProfilesFromFile()
        {
            bool success = false;
            try
            {
                if (Directory.Exists(this.profileFolderPath))
                {
                    string[] confFileList = Directory.GetFiles(profileFolderPath);

                    // Appends the files of each subfolder (the cluster_<id> folders) to the root
                    // files; deeper levels are not read.
                    foreach (string directory in Directory.GetDirectories(profileFolderPath))
                    {
                        string[] temp = confFileList;
                        string[] list = Directory.GetFiles(directory);
                        confFileList = new string[temp.Length + list.Length];
                        Array.Copy(temp, confFileList, temp.Length);
                        Array.Copy(list, 0, confFileList, temp.Length, list.Length);

                    }

                    // Starts as every ID in the map; each ID loaded from a file is struck off, and
                    // whatever remains had no file.
                    List<long> mappedProfiles = new List<long>(this.profileMap.Keys);

                    foreach (string file in confFileList)
                    {
                        try
                        {
                            string profileAsJsonStr;
                            if (Initializer.isEndpoint)
                            {
                                // On endpoints the file is read through
                                // FileAPI.GetFileAsStringMutex with a named mutex instead of
                                // fileRWLock, so reads are serialized with other holders of that
                                // mutex name.
                                profileAsJsonStr = FileAPI.GetFileAsStringMutex(file, @"BravaTix.Common.ConfigurationManager.Profiles");
                            }
                            else
                            {
                                lock (fileRWLock)
                                {
                                    profileAsJsonStr = FileAPI.GetFileAsString(file);
                                }
                            }
                            long profileId = UpdateProfileToMap(profileAsJsonStr);
                            // UpdateProfileToMap returns 0 when parsing fails, so a broken file
                            // leaves its old ID in mappedProfiles and that entry is removed below.
                            if (profileId > 0)
                                mappedProfiles.Remove(profileId);
                        }
                        catch (Exception e)
                        {
                            Logger.Event.ErrorFormat("EXCEPTION :: ReportProfileManager.FetchProfilesFromFile, ProfileMgrType : {0} :: while reading file '{1}'\n{2}", this.profileMgrTypeStr, file, e);
                        }
                    }
                    if (mappedProfiles.Count > 0)
                    {
                        foreach (long profileId in mappedProfiles)
                        {
                            // These entries are taken out of the map directly, without
                            // DeleteProfile being called on them.
                            this.profileMap.Remove(profileId);
                        }
                    }
                    success = true;
                }
                else if (this.profileMap.Count > 0)
                {
                    this.profileMap.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: FetchProfilesFromFile  profileMgrType: {0}\n{1}", this.profileMgrTypeStr, e);
            }

            return success;
        }
#region WRITE_READ_FILE
        /// <summary>
        /// Parses the JSON, drops any existing entry with the same REPORTPROFILE_ID after calling
        /// its DeleteProfile, and stores a new profile object of this manager's type under
        /// profile.ID. Returns the parsed ID, or 0 if anything threw; in that case IsInitialized is
        /// not touched.
        /// </summary>
        private long UpdateProfileToMap(string profileAsJsonStr)
        {
            long profileId = 0;
            try
            {
                lock (mapRWLock)
                {
                    Hashtable jsonParser = JsonAPI.JsonToHashtable(profileAsJsonStr);
                    // The cast throws if the ID is absent or not boxed as a long, which also gives
                    // a return value of 0.
                    profileId = (long)jsonParser["REPORTPROFILE_ID"];

                    if (this.profileMap.ContainsKey(profileId))
                    {
                        ((ReportProfile)this.profileMap[profileId]).DeleteProfile();
                        this.profileMap.Remove(profileId);
                        Logger.ReportConfig.InfoFormat("removed profile {0} ", profileId);
                    }

                    if (this.profileMgrType == ProfileType.Alert)
                    {
                        AlertProfile profile = new AlertProfile(profileAsJsonStr);
                        this.profileMap[profile.ID] = profile;
                        Logger.ReportConfig.InfoFormat("UPDATED alert profile '{0}' in Map", profile.ID);
                    }
                    else if (this.profileMgrType == ProfileType.Audit)
                    {
                        AuditProfile profile = new AuditProfile(profileAsJsonStr);
                        this.profileMap[profile.ID] = profile;
                        Logger.ReportConfig.InfoFormat("UPDATED audit profile '{0}' in Map", profile.ID);
                    }
                    else if (this.profileMgrType == ProfileType.FileAuditIncident)
                    {
                        IncidentProfile profile = new IncidentProfile(profileAsJsonStr);
                        this.profileMap[profile.ID] = profile;
                        Logger.ReportConfig.InfoFormat("UPDATED incident profile '{0}' in Map", profile.ID);
                    }
                }
                // Re-evaluates initialization after every successful load; the first load into an
                // empty map starts the driver.
                this.IsInitialized = true;
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }

            return profileId;
        }

        /// <summary>
        /// Writes one profile file under fileRWLock. The result is true whenever no exception was
        /// thrown, whatever CreateOrOverwriteFile returned.
        /// </summary>
        private bool UpdateProfileToFile(string filePath, string profileAsJsonStr)
        {
            bool success = false;

            try
            {
                Logger.ReportConfig.InfoFormat("UPDATING profile conf to file '{0}', ProfileMgrType : {1}", filePath, this.profileMgrTypeStr);
                lock (fileRWLock)
                {
                    success = FileAPI.CreateOrOverwriteFile(filePath, profileAsJsonStr);
                }
                success = true;
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }

            return success;
        }

        /// <summary>
        /// Calls DeleteProfile on the stored object and then drops it; an ID that is not in the map
        /// does nothing.
        /// </summary>
        private void DeleteProfileFromMap(long profileId)
        {
            try
            {
                Logger.ReportConfig.InfoFormat("DELETING profile '{0}' from Map, ProfileMgrType : {1}", profileId, this.profileMgrTypeStr);
                lock (mapRWLock)
                {
                    if (this.profileMap.ContainsKey(profileId))
                    {
                        ((ReportProfile)this.profileMap[profileId]).DeleteProfile();
                        this.profileMap.Remove(profileId);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }
        }

        /// <summary>
        /// Deletes one profile file under fileRWLock; as with the write, the result is true unless
        /// an exception was thrown.
        /// </summary>
        private bool DeleteProfileFromFile(string filePath)
        {
            bool success = false;

            try
            {
                Logger.ReportConfig.InfoFormat("DELETING profile conf file '{0}', ProfileMgrType : {1}", filePath, this.profileMgrTypeStr);
                lock (fileRWLock)
                {
                    success = FileAPI.DeleteFile(filePath);
                }
                success = true;
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }

            return success;
        }

        /// <summary>
        /// Treats every subfolder of dirLocation as a cluster folder: it deletes each file and the
        /// map entry whose ID is parsed from the file name, then the folder. Root-level profile
        /// files are not touched. A missing dirLocation throws, which UpdateProfiles catches.
        /// </summary>
        private void deleteClusterProfiles(string dirLocation)
        {
            string[] directories = Directory.GetDirectories(dirLocation);
            foreach (string directory in directories)
            {
                string[] profileList = Directory.GetFiles(directory);
                foreach (string file in profileList)
                {
                    int startIndex = file.LastIndexOf("_") + 1;
                    int lastIndex = file.LastIndexOf(".");
                    long id = Convert.ToInt64(file.Substring(startIndex, (lastIndex - startIndex)));
                    DeleteProfileFromFile(file);
                    DeleteProfileFromMap(id);
                }
                FileAPI.DeleteDirectory(directory);
            }
        }
        #endregion
    }
}
