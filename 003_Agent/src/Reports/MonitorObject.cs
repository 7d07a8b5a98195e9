/*
 * Represents one monitored share or folder, built from a Hashtable of configuration values, and
 * translates file paths in events between three forms: kernel device path, local drive path and
 * network share path. UpdateFolderMap rebuilds FolderManager.folderMap from a list of such tables
 * and records, through subShares, which objects lie beneath which. CheckForSubShares then walks
 * those links to find the innermost object owning a file. isFileBelongsToThisFolder and
 * isFileWithinLevel decide whether a path falls inside this object and within its depth limit,
 * while UpdateFileName and UpdateShareID rewrite event fields. Each of these relies on the
 * constructor having fixed localPath and derived dosDevicePath from it.
 */
using Agent.Common;
using Utility.Helpers;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Utility.ProcessMonitor;
using Constants;
using Agent.ProcessMonitor;
using log4net;
using Agent.Log;

namespace Agent.Reports
{
    /// <summary>
    /// A monitored share or folder
    /// </summary>
    public class MonitorObject
    {
        /// <summary>
        /// Taken from SHARE_ID, which the constructor requires; it is the key under which
        /// UpdateFolderMap stores this object and the value UpdateShareID writes to events as
        /// FolderID.
        /// </summary>
        protected long id;
        protected bool isShare; //if true, then it is ShareObject else we can assume it is Folder object
        protected string objectType;
        protected string sharePath;
        protected string localPath;
        /// <summary>
        /// Kernel device form of localPath, set by updateDOSDevicePath; it holds a fixed
        /// placeholder string when the conversion throws, and isFileBelongsToThisFolder retries the
        /// conversion while it is null.
        /// </summary>
        protected string dosDevicePath;
        protected string shareName;
        protected string serverName;
        /// <summary>
        /// Left at zero when the table carries capServerID, since the constructor reads only one of
        /// the two server keys.
        /// </summary>
        protected long serverID;
        protected long capServerID;
        protected long monitorSource;
        /// <summary>
        /// Static, so shared by every instance: the constructor overwrites it with the id of each
        /// object whose monitor source is 13, and the last such object built keeps it.
        /// </summary>
        public static long USB_ID;
        /// <summary>
        /// Depth limit read by isFileWithinLevel; the default 999 is treated there as no limit,
        /// while 0 allows only files directly inside the folder.
        /// </summary>
        protected long level = 999;
        /// <summary>
        /// Ids of profiles that reference this object, kept by AddProfileReference and
        /// RemoveProfileReference and tested by IsFolderReferenced.
        /// </summary>
        protected FapHashSet<long> referencedProfiles = new FapHashSet<long>();

        /// <summary>
        /// Ids of other monitored objects whose local paths lie under this one, filled in by
        /// UpdateFolderMap and followed by CheckForSubShares.
        /// </summary>
        public FapHashSet<long> subShares = new FapHashSet<long>();
        private MonitorObject() { }
        /// <summary>
        /// objectInfo must hold LOCAL_PATH, else ArgumentException, and a boxed long under
        /// SHARE_ID, since unboxing a missing value throws; every other key is optional and leaves
        /// its field at the default.
        /// </summary>
        protected MonitorObject(Hashtable objectInfo)
        {
            if (objectInfo.ContainsKey("LOCAL_PATH"))
            {
                localPath = (string)objectInfo["LOCAL_PATH"];
            }
            else
            {
                throw new ArgumentException();
            }
            id = (long)objectInfo["SHARE_ID"];
            if (objectInfo.ContainsKey("IS_SHARE")) isShare = (bool)objectInfo["IS_SHARE"];
            if (objectInfo.ContainsKey("LOCAL_PATH")) localPath = (string)objectInfo["LOCAL_PATH"];
            if (objectInfo.ContainsKey("LEVEL")) level = (long)objectInfo["LEVEL"];
            if (objectInfo.ContainsKey("LOCATION")) sharePath = (string)objectInfo["LOCATION"];
            if (objectInfo.ContainsKey("OBJECT_TYPE")) objectType = (string)objectInfo["OBJECT_TYPE"];

            if (objectInfo.ContainsKey("MONITOR_SOURCE"))
            {
                monitorSource = (long)objectInfo["MONITOR_SOURCE"];
                if (monitorSource == 13)
                    USB_ID = id;
            }
            // A capServerID entry takes priority over SERVER_ID, and when neither is present the
            // server id comes from FapDataStore.getServerId().
            if (objectInfo.ContainsKey("capServerID"))
            {
                capServerID = (long)objectInfo["capServerID"];
            }
            else if (objectInfo.ContainsKey("SERVER_ID"))
            {
                serverID = (long)objectInfo["SERVER_ID"];
            }
            else
            {
                serverID = FapDataStore.getServerId();
            }
            if (objectInfo.ContainsKey("SHARE_NAME")) shareName = (string)objectInfo["SHARE_NAME"];
            if (objectInfo.ContainsKey("SERVER_NAME")) serverName = (string)objectInfo["SERVER_NAME"];

            // One trailing backslash is dropped so the prefix tests elsewhere can append their own
            // separator; for example "D:\Data\" becomes "D:\Data" and a drive root "C:\" becomes
            // "C:".
            if (localPath.EndsWith("\\"))
                localPath = localPath.Substring(0, localPath.Length - 1);
            // Runs after trimming so the device path is derived from the normalised local path.
            updateDOSDevicePath();

            Agent.Log.Logger.FolderConfig.InfoFormat("CREATED folder object :: LocalPath : {0} ", localPath);
        }

        /// <summary>
        /// Converts localPath to its device path; on any exception the field gets a non-null
        /// placeholder, so the object still passes the null check in UpdateFolderMap and path
        /// matching falls back to the localPath tests.
        /// </summary>
        public void updateDOSDevicePath()
        {
            try
            {
                dosDevicePath = DeviceDriverUtil.GetFolderDevicePathFromLocalPath(localPath);
            }
            catch (Exception e)
            {
                Logger.FolderConfig.InfoFormat("Exception : {0}  ", e);
                dosDevicePath = "\\\\Error\\";
            }

            Agent.Log.Logger.FolderConfig.InfoFormat("CREATED folder object :: LocalPath : {0} :: DosDevicePath : {1}", localPath, dosDevicePath);
        }


        public long ObjectId { get { return id; } }
        public string ObjectType { get { return objectType; } }
        /// <summary>
        /// returns true if the object is a share
        /// </summary>
        public bool IsShare { get { return isShare; } }

        public string ShareName { get { return shareName; } }
        public string ServerName { get { return serverName; } }
        public long CapServerID { get { return capServerID; } }
        public long ServerID { get { return serverID; } }

        /// <summary>
        /// Fills OldSharePath and NewSharePath in the event and turns device-path file names back
        /// into local paths. For a share, the share path replaces each case-insensitive occurrence
        /// of localPath with sharePath; Regex.Escape is needed because path backslashes are regex
        /// metacharacters. Example: localPath "C:\Data", sharePath "\\srv\Data" and file
        /// "C:\Data\a.txt" give "\\srv\Data\a.txt". Exceptions are logged and swallowed, so the
        /// event may be left partly updated.
        /// </summary>
        public virtual bool UpdateFileName(Utility.ProcessMonitor.Event evt)
        {
            bool isUpdated = false;

            try
            {
                string filename = (string)evt.eventMap["NewFileName"];
                string oldFileName = (string)evt.eventMap["OldFileName"];

                // A missing or empty new name falls back to the old name, so an event carrying
                // only one name still gets a NewSharePath.
                if (filename == null || filename.Equals(""))
                {
                    filename = oldFileName;
                }

                // When OldSharePath is already present, the object is not a share, or there is no
                // old name, the existing value only has stream information removed.
                if (!evt.eventMap.ContainsKey("OldSharePath") && isShare && oldFileName != null)
                {
                    evt.eventMap["OldSharePath"] = Regex.Replace(oldFileName, Regex.Escape(localPath), sharePath, RegexOptions.IgnoreCase);
                }
                else
                {
                    //as the file info is internally sent from dop monitor as LocalDrive, we have take care of SharePath to be remove from unwanted stream.
                    evt.eventMap["OldSharePath"] = PreProcessor.removeStreamInfoIfExist((string)evt.eventMap["OldSharePath"]);
                }


                if (!evt.eventMap.ContainsKey("NewSharePath") && isShare && filename != null)
                {
                    evt.eventMap["NewSharePath"] = Regex.Replace(filename, Regex.Escape(localPath), sharePath, RegexOptions.IgnoreCase);


                }

                else
                {
                    evt.eventMap["NewSharePath"] = PreProcessor.removeStreamInfoIfExist((string)evt.eventMap["NewSharePath"]);
                }
                #region GetFileName
                // A name starting with a backslash is taken as a device path: the dosDevicePath
                // part is swapped for localPath and the share paths are recomputed from the
                // result. NewSharePath is set here from the old name and overwritten below when
                // the new name is also a device path.
                if (oldFileName != null && oldFileName.StartsWith("\\"))
                {
                    string newFileName = Regex.Replace(oldFileName, Regex.Escape(dosDevicePath), localPath, RegexOptions.IgnoreCase);
                    evt.eventMap["OldFileName"] = newFileName;
                    evt.eventMap["OldSharePath"] = Regex.Replace(newFileName, Regex.Escape(localPath), sharePath, RegexOptions.IgnoreCase);
                    evt.eventMap["NewSharePath"] = Regex.Replace(newFileName, Regex.Escape(localPath), sharePath, RegexOptions.IgnoreCase);
                }

                if (filename != null && filename.StartsWith("\\"))
                {
                    string newFileName = Regex.Replace(filename, Regex.Escape(dosDevicePath), localPath, RegexOptions.IgnoreCase);
                    evt.eventMap["NewFileName"] = newFileName;
                    evt.eventMap["NewSharePath"] = Regex.Replace(newFileName, Regex.Escape(localPath), sharePath, RegexOptions.IgnoreCase);
                }
                #endregion
                #region KeyUpdation
                evt.eventMap["IsSharedFolder"] = isShare;
                #endregion

            }
            catch (Exception e)
            {
                Logger.FolderConfig.ErrorFormat("EXCEPTION :: Folder.UpdateFileName :: {0}", e);
            }

            return isUpdated;
        }

        /// <summary>
        /// Replaces FolderManager.folderMap with a fresh dictionary, so objects from earlier calls
        /// are dropped. Each new object is compared with every object already added, in both
        /// directions, so nesting is found whatever the list order; the appended backslash keeps
        /// "C:\DATA2" from counting as under "C:\DATA". Example: adding "C:\Data" then
        /// "C:\Data\Sub" puts the second id into the first object's subShares. A table without
        /// LOCAL_PATH fails at TrimEnd with a NullReferenceException, and any constructor exception
        /// stops the whole rebuild.
        /// </summary>
        public static void UpdateFolderMap(List<Hashtable> allServerSharesList)
        {
            FolderManager.folderMap = new Dictionary<long, MonitorObject>();
            foreach (Hashtable objectInfo in allServerSharesList)
            {
                // Both sides of each containment test are upper-cased, path here and the stored
                // path through GetLocalPath, so nesting is found regardless of case.
                string path = ((string)objectInfo["LOCAL_PATH"]).TrimEnd('\\');
                MonitorObject monitoredSharedObject = new MonitorObject(objectInfo);
                if (monitoredSharedObject.dosDevicePath != null)
                {
                    foreach (KeyValuePair<long, MonitorObject> monitoredObject in FolderManager.folderMap)
                    {
                        if (monitoredObject.Value.GetLocalPath().Contains(path.ToUpperInvariant() + "\\"))
                        {
                            monitoredSharedObject.subShares.Add(monitoredObject.Key);
                            Logger.FolderConfig.InfoFormat("subshare {0}:{1} added to {2}:{3}", monitoredObject.Key, monitoredObject.Value.GetLocalPath(), monitoredSharedObject.ObjectId, monitoredSharedObject.GetLocalPath());
                        }
                        else if (path.ToUpperInvariant().Contains(monitoredObject.Value.GetLocalPath() + "\\"))
                        {
                            monitoredObject.Value.subShares.Add(monitoredSharedObject.ObjectId);
                            Logger.FolderConfig.InfoFormat("subshare {0}:{1} added to {2}:{3}", monitoredSharedObject.ObjectId, monitoredSharedObject.GetLocalPath(), monitoredObject.Key, monitoredObject.Value.GetLocalPath());
                        }
                    }
                    // Indexer assignment, so a later table with the same SHARE_ID replaces the
                    // earlier object, while ids already added to subShares stay.
                    FolderManager.folderMap[monitoredSharedObject.id] = monitoredSharedObject;
                }
            }
        }

        /// <summary>
        /// Stamps this object's id into the event as FolderID.
        /// </summary>
        public bool UpdateShareID(Utility.ProcessMonitor.Event evt)
        {
            bool isUpdated = false;

            evt.eventMap["FolderID"] = id;

            return isUpdated;
        }

        /// <summary>
        /// get the path of the drive volume
        /// </summary>
        /// <returns>Path of the drive as Dos Device Path</returns>
        public string GetVolumePath()
        {
            string path = null;
            if (localPath != null)
            {
                path = DeviceDriverUtil.GetDriveDevicePathFromLocalPath(localPath);
            }
            else
            {
                Agent.Log.Logger.FolderConfig.ErrorFormat("MonitorObject:GetVolumePath localPath is null");
            }
            Agent.Log.Logger.FolderConfig.InfoFormat("MonitorObject:GetVolumePath {0} {1}", localPath, path);
            return path;
        }

        /// <summary>
        /// returns the local path in upper case
        /// </summary>
        public string GetLocalPath()
        {
            // Upper-cased with the invariant culture for the comparisons in UpdateFolderMap;
            // localPath cannot be null once the constructor has returned.
            return localPath.ToUpperInvariant();
        }

        /// <summary>
        /// returns the path as Dos Device Path
        /// </summary>
        public string GetDosDevicePath()
        {
            return dosDevicePath;
        }

        /// <summary>
        /// Adds a reference of the profile to the Monitor Object
        /// </summary>
        /// <param name="profileId"></param>
        public void AddProfileReference(long profileId)
        {
            referencedProfiles.Add(profileId);
        }

        /// <summary>
        /// Removes the profile references of the Monitor Object
        /// </summary>
        /// <param name="profileId"></param>
        public void RemoveProfileReference(long profileId)
        {
            referencedProfiles.Remove(profileId);
        }

        /// <summary>
        /// Checks if the Monitor Object is referenced to any Profile
        /// </summary>
        /// <returns></returns>
        public bool IsFolderReferenced()
        {
            // True as soon as at least one profile id is held.
            bool isReferenced = false;
            if (referencedProfiles.Count != 0)
                isReferenced = true;
            return isReferenced;
        }

        /// <summary>
        /// Prints all the Monitro Objects reference list
        /// </summary>
        public void PrintFolderReferenced()
        {
            Agent.Log.Logger.FolderConfig.InfoFormat("     Folder : {0} :: References", localPath);
            foreach (long i in referencedProfiles)
            {
                Agent.Log.Logger.FolderConfig.InfoFormat("       Profile ID :: {0}", i);
            }
        }

        /// <summary>
        /// A path belongs when it equals the root, starts with the root plus a backslash, or starts
        /// with a root that itself ends in a backslash; the device path is tried first, then the
        /// local path, both ignoring case. Example with localPath "C:\Data": "c:\data\x.txt" and
        /// "C:\DATA" belong, "C:\Data2\x.txt" does not. Returns false when the device path is still
        /// null after one retry.
        /// </summary>
        public virtual bool isFileBelongsToThisFolder(string path)
        {
            if (dosDevicePath == null)
            {
                updateDOSDevicePath();
                if (dosDevicePath == null)
                {
                    return false;
                }
            }
            if (path.StartsWith(dosDevicePath + "\\", System.StringComparison.OrdinalIgnoreCase) ||
                path.Equals(dosDevicePath, StringComparison.OrdinalIgnoreCase) ||
                (dosDevicePath.EndsWith("\\") && path.StartsWith(dosDevicePath, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (path.StartsWith(localPath + "\\", System.StringComparison.OrdinalIgnoreCase) ||
                path.Equals(localPath, StringComparison.OrdinalIgnoreCase) ||
                (localPath.EndsWith("\\") && path.StartsWith(localPath, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts the separators left after removing the matched root and compares that count with
        /// level + 1. Example with localPath "C:\Data" and level 0: "C:\Data\a.txt" leaves
        /// "\a.txt", two parts, so pathlevel 1 passes; "C:\Data\Sub\b.txt" leaves "\Sub\b.txt",
        /// pathlevel 2, and fails. Null or empty paths give false, and level 999 gives true without
        /// any path test.
        /// </summary>
        public bool isFileWithinLevel(string path)
        {
            bool found = false;
            int len = 0;
            if (string.IsNullOrEmpty(path))
            {
                return found;
            }

            if (level == 999)
            {
                return true;
            }

            if (path.StartsWith(dosDevicePath + "\\", System.StringComparison.OrdinalIgnoreCase) ||
                path.Equals(dosDevicePath, StringComparison.OrdinalIgnoreCase) ||
                (dosDevicePath.EndsWith("\\") && path.StartsWith(dosDevicePath, StringComparison.OrdinalIgnoreCase)))
            {
                len = dosDevicePath.Length;
            }
            else if (path.StartsWith(localPath + "\\", System.StringComparison.OrdinalIgnoreCase) ||
                    path.Equals(localPath, StringComparison.OrdinalIgnoreCase) ||
                    (localPath.EndsWith("\\") && path.StartsWith(localPath, StringComparison.OrdinalIgnoreCase)))
            {
                len = localPath.Length;
            }

            // When neither root matched, len stays zero and the separators of the whole path are
            // counted.
            path = path.Substring(len); //subtract this portion from the original len
            int pathlevel = path.Split('\\').Length - 1;

            //level - 0 if we have to report changes done on the files in this folder .. so file level is 1
            if (pathlevel <= level + 1)
            {
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Follows subShares recursively and returns the id of the deepest nested object owning the
        /// old name, or the new name when isnewfile is set; the first matching child wins and ids
        /// absent from folderMap are skipped. Example: "C:\Data" with sub-share "C:\Data\Sub"
        /// returns the sub-share's id for "C:\Data\Sub\x.txt" and its own id for "C:\Data\y.txt".
        /// </summary>
        public long CheckForSubShares(string filename, string newfilename, bool isnewfile, Dictionary<long, MonitorObject> folderMap)
        {
            foreach (long subshareid in subShares)
            {
                if (folderMap.ContainsKey(subshareid))
                {
                    if (folderMap[subshareid].isFileBelongsToThisFolder(filename) ||
                        (isnewfile && folderMap[subshareid].isFileBelongsToThisFolder(newfilename)))
                    {
                        return folderMap[subshareid].CheckForSubShares(filename, newfilename, isnewfile, folderMap);
                    }
                }
            }
            return ObjectId;
        }
    }
}
