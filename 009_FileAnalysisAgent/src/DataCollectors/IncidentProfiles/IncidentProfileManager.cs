/*
 * Keeps the incident profiles in two places: IncidentProfile objects in an in-memory map keyed by
 * id, and one IncidentProfile_<id>.conf file each in the ..\FileAnalysisProfiles folder. The
 * single instance is created on first use of Instance, which loads every file already in that
 * folder into the map. ProcessProfileUpdate takes a JSON payload and treats its incidentProfiles
 * array as the complete set. Each listed profile is written to its file and replaced in the map,
 * while files and entries no longer listed are deleted. fileRWLock serializes file reads and
 * writes, and mapRWLock guards the map.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Collections;
using System.Dynamic;
using System.Collections.Generic;
using Scheduler;
using Newtonsoft.Json.Linq;
using FileAnalysisAgent.Common;
using Utility;
using FileAnalysisAgent.Constants;
namespace FileAnalysisAgent.DataCollectors.IncidentProfiles
{
    class IncidentProfileManager
    {
        private static volatile IncidentProfileManager instance;
        private static object syncObj = new object();
        private static object fileRWLock = new object();
        private static object mapRWLock = new object();
        private static object sharemapRWLock = new object();
        public static List<Hashtable> AllServerSharesList = new List<Hashtable>();
        private Dictionary<Int64, IncidentProfile> profileMap = new Dictionary<long, IncidentProfile>();
        public static Dictionary<Int64, List<Hashtable>> ClusterCAPSharesList = new Dictionary<Int64, List<Hashtable>>();
        public static Dictionary<string, Int64> ReportList = new Dictionary<string, Int64>();
        /// <summary>
        /// True as soon as ReportList holds any entry.
        /// </summary>
        public static bool isReportInfoInitialized
        {
            get
            { 
                bool isinitialized = false;
                    if(ReportList.Count > 0)
                {
                        isinitialized = true;
                }
                return isinitialized;
            }
        }
        private static List<Hashtable> clusterCAPDetails;
        private string profileFolderPath;
        private string profileMgrTypeStr;
        private bool _isInitialized = false;
        /// <summary>
        /// The assigned value is ignored. The setter makes the flag true the first time the map is
        /// non-empty, logging once, and false whenever the map is empty; otherwise it leaves the
        /// flag as it was. So assigning false while profiles exist leaves it true.
        /// UpdateProfileToMap assigns it after each add to refresh it.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }
            set
            {
                if (profileMap.Count > 0 && _isInitialized == false)
                {
                    _isInitialized = true;
                    Log.Logger.FileAnalysisAgent.InfoFormat("FileAnalysisProfiles - Initialized!!");
                }
                else
                {
                    if (profileMap.Count == 0)
                    {
                        _isInitialized = false;
                    }
                }
            }
        }
        private static bool clusterConfig = false;
        public static bool isClusterConfigured
        {
            get
            {
                return clusterConfig;
            }
        }
        private IncidentProfileManager()
        {
        }
        /// <summary>
        /// A missing folder is created and nothing is loaded, while an existing one has every file
        /// read into the map. Failures are only logged, so the instance exists even if the folder
        /// cannot be read.
        /// </summary>
        private IncidentProfileManager(string _profileFolderPath)
        {
            profileFolderPath = _profileFolderPath;
            try
            {
                if (!Directory.Exists(profileFolderPath))
                {
                    Log.Logger.FileAnalysisAgent.InfoFormat("Creating conf folder : {0}", profileFolderPath);
                    Directory.CreateDirectory(profileFolderPath);
                }
                else
                {
                    Log.Logger.FileAnalysisAgent.InfoFormat("getting : {0} ", _profileFolderPath);
                    FetchProfilesFromFile();
                }
            }
            catch (Exception e)
            {
                // Log and move on
                Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION while accessing conf folder '{0}'\n{1}", profileFolderPath, e);
            }
        }
        /// <summary>
        /// Double-checked locking: the volatile field lets later callers skip the lock, and the
        /// second null check under syncObj keeps two first callers from both building an instance.
        /// The relative folder path resolves against the process's current directory.
        /// </summary>
        public static IncidentProfileManager Instance 
        {
            get
            {
                if (instance == null)
                {
                    lock (syncObj)
                    {
                        if (instance == null)
                        {
                            instance = new IncidentProfileManager("..\\FileAnalysisProfiles");
                        }
                    }
                }
                return instance;
            }
        }
        public Dictionary<Int64, IncidentProfile> GetProfiles()
        {
            // A copy taken under mapRWLock, so callers iterating it do not race with updates.
            lock (mapRWLock)
            {
                return new Dictionary<Int64, IncidentProfile>(profileMap);
            }
        }

        /// <summary>
        /// A null or blank payload, or one whose trimmed text starts with {"error, is rejected
        /// before anything is touched, so an error reply never deletes profiles. The first call may
        /// create the singleton, which loads the folder before this update is applied.
        /// </summary>
        public static void ProcessProfileUpdate(String profilesAsJsonStr)
        {
            Log.Logger.FileAnalysisAgent.InfoFormat("ProcessProfileUpdate");
            if (profilesAsJsonStr == null || profilesAsJsonStr.Trim().Length == 0 || profilesAsJsonStr.Trim().StartsWith("{\"error"))
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("Exception :: Recieved Response, Json empty/error : {0}", profilesAsJsonStr);
                return;
            }
            Log.Logger.FileAnalysisAgent.ErrorFormat("Recieved :: {0}", profilesAsJsonStr);


            Instance.UpdateProfiles(profilesAsJsonStr);
        }
        /// <summary>
        /// The folder listing is taken before anything is written. Each profile with a
        /// REPORTPROFILE_ID is written and crossed off that list, and whatever remains is deleted
        /// from disk and map. Both names come from the same folder string, via Path.Combine and
        /// Directory.GetFiles, so they match exactly; both give
        /// ..\FileAnalysisProfiles\IncidentProfile_42.conf, for example. A missing incidentProfiles
        /// key deletes nothing, and an empty array deletes every file in the folder.
        /// </summary>
        private void updateFileAndMap(JObject profileListObject, string dirLocation)
        {
            JArray profileList = null;
            if (profileListObject["incidentProfiles"] != null)
            {
                
                profileList = (JArray)profileListObject.GetValue("incidentProfiles");
            }
            else
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("Incident Profiles is null");
            }

            if (profileList != null && profileList.HasValues)
            {
                if (!Directory.Exists(dirLocation))
                {
                    Directory.CreateDirectory(dirLocation);
                }
                ArrayList oldProfileFileList = new ArrayList(Directory.GetFiles(dirLocation));
                foreach (JObject profileObject in profileList)
                {
                    try
                    {
                        Hashtable profile = JsonAPI.JsonToHashtable(profileObject.ToString());
                        if (profile != null && profile.Contains("REPORTPROFILE_ID"))
                        {
                            // An entry that throws before being crossed off keeps its old file in
                            // the list, so that file and its map entry are deleted below. One such
                            // case is an id that is not a boxed Int64 and fails this cast.
                            string profileFilePath = Path.Combine(dirLocation, "IncidentProfile_" + (Int64)profile["REPORTPROFILE_ID"] + ".conf");

                            if (oldProfileFileList.Contains(profileFilePath))
                            {
                                oldProfileFileList.Remove(profileFilePath);
                            }

                            // The file is written before the map is updated. UpdateProfileToFile
                            // catches its own errors, so the map is updated even when the write
                            // failed.
                            UpdateProfileToFile(profileFilePath, profileObject.ToString());
                            UpdateProfileToMap(profileObject.ToString());
                        }
                        else
                        {
                            Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: IncidentManager.UpdateProfiles, ProfileMgrType : {0} :: profileMap/Profile Id is null", profileMgrTypeStr);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: UpdateProfiles :\n{0}", e);
                    }
                }
                foreach (string oldProfileFile in oldProfileFileList)
                {
                    Log.Logger.FileAnalysisAgent.InfoFormat("##>>> DELETING Old Profile :: '{0}'", oldProfileFile);
                    // The id is the text between the last underscore and the last dot, so
                    // IncidentProfile_42.conf gives 42. A file not named this way makes Substring
                    // or Convert.ToInt64 throw. That exception is not caught in this loop, so
                    // UpdateProfiles logs it and any later stale files stay.
                    int start = oldProfileFile.LastIndexOf("_") + 1;
                    int end = oldProfileFile.LastIndexOf(".");
                    Int64 profileId = Convert.ToInt64(oldProfileFile.Substring(start, end - start));
                    DeleteProfileFromFile(oldProfileFile);
                    DeleteProfileFromMap(profileId);
                }
            }
            else if (profileList != null && !profileList.HasValues)
            {
                // Directory.GetFiles throws here if the folder is missing, and the catch in
                // UpdateProfiles logs it.
                ArrayList oldProfileFileList = new ArrayList(Directory.GetFiles(dirLocation));
                foreach (string oldProfileFile in oldProfileFileList)
                {
                    Log.Logger.FileAnalysisAgent.InfoFormat("##>>> DELETING Old Profile :: '{0}'", oldProfileFile);
                    int start = oldProfileFile.LastIndexOf("_") + 1;
                    int end = oldProfileFile.LastIndexOf(".");
                    Int64 profileId = Convert.ToInt64(oldProfileFile.Substring(start, end - start));
                    DeleteProfileFromFile(oldProfileFile);
                    DeleteProfileFromMap(profileId);
                }
            }
        }
        /// <summary>
        /// The payload's IncidentsValue entry must already be a JObject. If it is absent, the null
        /// reaches updateFileAndMap, whose indexer access throws NullReferenceException. That
        /// exception is caught and logged here, leaving files and map unchanged.
        /// </summary>
        private void UpdateProfiles(String profilesAsJsonStr)
        {
            try
            {
                Hashtable prof = JsonAPI.JsonToHashtable(profilesAsJsonStr);
                JObject incidentProfilesObject = (JObject)prof["IncidentsValue"];
                // The same folder the singleton's constructor loads from, so updates and startup
                // loads work on one set of files.
                String dirLocation = "..\\FileAnalysisProfiles";
                updateFileAndMap(incidentProfilesObject, dirLocation);
            }
            catch (Exception e)
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0}", e);
            }
        }
        /// <summary>
        /// Reads take fileRWLock, so a file is not read while an update is rewriting it. A file
        /// that fails to read or parse is logged and skipped. The result is true once the folder
        /// listing itself succeeded.
        /// </summary>
        private bool FetchProfilesFromFile()
        {
            bool status = false;
            try
            {
                foreach (String profileFilePath in Directory.GetFiles(profileFolderPath))
                {
                    try
                    {
                        String profile;
                        lock (fileRWLock)
                        {
                            profile = FileAPI.GetFileAsString(profileFilePath);
                        }
                        UpdateProfileToMap(profile);
                    }
                    catch (Exception e)
                    {
                        Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: IncidentManager.FetchProfilesFromFile, while reading file '{0}'\n{1}", profileFilePath, e);
                    }
                }
                status = true;
            }
            catch (Exception e)
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", profileMgrTypeStr, e);
            }
            return status;
        }
        /// <summary>
        /// Replaces a profile by id under mapRWLock. An existing one has DeleteProfile called and
        /// is removed before the new one is built. The lookup uses REPORTPROFILE_ID from the JSON,
        /// but the new entry is stored under profile.ID. If building the new profile throws, the
        /// old one is already gone, so that id is left out of the map.
        /// </summary>
        private void UpdateProfileToMap(String profileAsJsonStr)
        {
            try
            {
                lock (mapRWLock)
                {
                    long profileId = (long)JsonAPI.JsonToHashtable(profileAsJsonStr)["REPORTPROFILE_ID"];
                    if (profileMap.ContainsKey(profileId))
                    {
                        profileMap[profileId].DeleteProfile();
                        profileMap.Remove(profileId);
                        Log.Logger.FileAnalysisAgent.InfoFormat("removed profile {0} ", profileId);
                    }

                    IncidentProfile profile = new IncidentProfile(profileAsJsonStr);
                    profileMap[profile.ID] = profile;
                    Log.Logger.FileAnalysisAgent.InfoFormat("UPDATED audit profile '{0}' in Map", profile.ID);
                }
                IsInitialized = true;
            }
            catch (Exception e)
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}", e);
            }
        }
        /// <summary>
        /// The result is true whenever no exception is thrown, whatever CreateOrOverwriteFile
        /// returned.
        /// </summary>
        private bool UpdateProfileToFile(string filePath, String profileAsJsonStr)
        {
            bool status = false;
            try
            {
                Log.Logger.FileAnalysisAgent.InfoFormat("UPDATING profile conf to file '{0}', ProfileMgrType : {1}", filePath, profileMgrTypeStr);
                lock (fileRWLock)
                {
                    status = FileAPI.CreateOrOverwriteFile(filePath, profileAsJsonStr);
                }
                status = true;
            }
            catch (Exception e)
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", profileMgrTypeStr, e);
            }
            return status;
        }
        /// <summary>
        /// DeleteProfile is called on the profile before it leaves the map, and an id that is not
        /// present does nothing.
        /// </summary>
        private void DeleteProfileFromMap(Int64 profileId)
        {
            try
            {
                Log.Logger.FileAnalysisAgent.InfoFormat("DELETING profile '{0}' from Map", profileId);
                lock (mapRWLock)
                {
                    if (profileMap.ContainsKey(profileId))
                    {
                        profileMap[profileId].DeleteProfile();
                        profileMap.Remove(profileId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}", e);
            }
        }
        /// <summary>
        /// As with UpdateProfileToFile, the result is true whenever the delete did not throw.
        /// </summary>
        private bool DeleteProfileFromFile(string filePath)
        {
            bool status = false;
            try
            {
                Log.Logger.FileAnalysisAgent.InfoFormat("DELETING profile conf file {0}", filePath);
                lock (fileRWLock)
                {
                    status = FileAPI.DeleteFile(filePath);
                }
                status = true;
            }
            catch (Exception e)
            {
                Log.Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}", e);
            }
            return status;
        }
    }
}
