/*
 * Keeps the configured monitor objects in a static map keyed by ID, and decides which volumes the
 * file-system monitor should attach or detach. On an endpoint, every drive is attached; a
 * removable drive is included only when a device path can be resolved for it. On other machines,
 * the volumes are those of the configured objects plus the known USB drives. driveList records
 * what has been attached so far. GetVolumesToDetach uses it to drop volumes that no configured
 * object still uses, and the isServerEnabled setter uses it to detach or re-attach everything at
 * once. Both initializeAttach methods detach before they attach, then refresh the DOS device path
 * of each object whose local path exists.
 */
using System.Collections.Generic;
using Agent.Log;
using Agent.Native;
using Utility.Helpers;
using Agent.StartUp;
using Agent.Common;
using Utility.LocalPolicy;
using Utility;
using System.IO;
using System;

namespace Agent.Reports
{
    public class FolderManager
    {
        // Syncronisation object for FolderMap
        private static volatile object syncRWFolderMap = new object();

        // FolderMap to store all the configured data.
        public static volatile Dictionary<long, MonitorObject> folderMap = new Dictionary<long, MonitorObject>();
        /// <summary>
        /// Maps a drive name without its trailing backslash to the device path resolved for it. The
        /// endpoint branch of GetVolumesToAttach fills it, and the other branch attaches every
        /// drive listed here.
        /// </summary>
        public static Dictionary<string, string> USBDriveMap = new Dictionary<string, string>();
        /// <summary>
        /// Caches drive types by the first character of the drive name. GetDriveType fills an entry
        /// on the first lookup of that character.
        /// </summary>
        public static Dictionary<string, DriveType> driveTypeMap = new Dictionary<string, DriveType>();
        /// <summary>
        /// Volumes recorded as attached. GetVolumesToAttach adds to it, GetVolumesToDetach removes
        /// from it, and isServerEnabled passes it whole to detach or attach.
        /// </summary>
        private static CaselessList driveList = new CaselessList();
        private static bool _isServerEnabled = true;

        /// <summary>
        /// Strips the trailing backslash from drive names, turning "C:\" into "C:".
        /// </summary>
        private static char[] trimChars = new char[] { '\\' };

        /// <summary>
        /// Returns null when the ID isn't configured, instead of throwing as the dictionary indexer
        /// would.
        /// </summary>
        public static MonitorObject getFolderByID(long id)
        {
            MonitorObject obMonitor = null;
            if (folderMap.ContainsKey(id))
            {
                obMonitor = folderMap[id];
            }
            return obMonitor;
        }

        /// <summary>
        /// Setting the current value again does nothing. Turning the flag off detaches every volume
        /// in driveList, and turning it on attaches them again. driveList itself isn't changed, so
        /// the same set comes back.
        /// </summary>
        public static bool isServerEnabled
        {
            get
            {
                return _isServerEnabled;
            }
            set
            {
                if (value != _isServerEnabled)
                {
                    if (value == false)
                    {
                        _isServerEnabled = false;
                        FsMonitor.detachVolumes(driveList);
                    }
                    else if (value == true)
                    {
                        _isServerEnabled = true;
                        FsMonitor.attachVolumes(driveList);
                    }
                }
            }
        }

        public static List<string> GetVolumesToAttach()
        {
            CaselessList volumeList = new CaselessList();


            // On an endpoint, the configured objects aren't consulted; every drive the system
            // reports is a candidate.
            if (Initializer.isEndpoint)
            {
                Logger.FolderConfig.InfoFormat(" # Volumes to be attached :");
                foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
                {
                    bool addDrive = true;
                    String deviceDrive = drive.Name.TrimEnd(trimChars);
                    // A removable drive is kept only when a device path is found for it, and that
                    // path is recorded in USBDriveMap. A null result or an exception leaves the
                    // drive out.
                    if (drive.DriveType == System.IO.DriveType.Removable)
                    {
                        try
                        {
                            String devicePath = DeviceDriverUtil.GetFolderDevicePathFromLocalPath(deviceDrive);
                            if (devicePath != null)
                            {
                                USBDriveMap[deviceDrive] = devicePath;
                            }
                            else
                            {
                                addDrive = false;
                            }
                        }
                        catch (Exception)
                        {
                            addDrive = false;
                            Logger.Driver.ErrorFormat("Exception in attaching volume: {0}", deviceDrive);
                        }
                    }
                    if (addDrive == true)
                    {
                        Logger.FolderConfig.InfoFormat(" >> Volume : {0}", deviceDrive);
                        volumeList.Add(deviceDrive);
                        driveList.Add(deviceDrive);
                    }
                }
            }
            else
            {
                lock (syncRWFolderMap)
                {
                    Logger.FolderConfig.InfoFormat(" # Volumes to be attached :");
                    foreach (KeyValuePair<long, MonitorObject> kv in folderMap)
                    {
                        string volumePath = kv.Value.GetVolumePath();
                        // Several objects can share one volume, and a volume recorded on an
                        // earlier call is skipped. Only volumes not yet in driveList are returned.
                        if (volumePath != null && !driveList.Contains(volumePath))
                        {
                            volumeList.Add(volumePath);
                            driveList.Add(volumePath);
                            Logger.FolderConfig.InfoFormat(" >> Volume : {0}", volumePath);
                        }
                    }
                    Logger.FolderConfig.InfoFormat(" # USB's to be attached :");
                    // Every known USB drive is returned and recorded again, without the duplicate
                    // check used for the folder volumes.
                    foreach (KeyValuePair<string, string> kv in USBDriveMap)
                    {
                        string driveName = kv.Key;
                        volumeList.Add(driveName);
                        driveList.Add(driveName);
                        Logger.FolderConfig.InfoFormat(" >> USB : {0}", driveName);
                    }
                }
            }
            return volumeList;
        }

        /// <summary>
        /// Detaching runs first so that volumes dropped from the configuration leave driveList
        /// before the attach pass. An object whose local path doesn't exist keeps its old DOS
        /// device path.
        /// </summary>
        public static void initializeAttachForCluster()
        {
            Logger.Driver.Info("cluster attached attach/detach");
            FsMonitor.detachVolumes(GetVolumesToDetach());
            FsMonitor.attachVolumes(GetVolumesToAttach());

            lock (syncRWFolderMap)
            {
                foreach (KeyValuePair<long, MonitorObject> kv in folderMap)
                {
                    if (Directory.Exists(kv.Value.GetLocalPath()))
                    {
                        kv.Value.updateDOSDevicePath();
                    }
                }
            }
        }

        public static List<string> GetVolumesToDetach()
        {
            CaselessList volumeList = new CaselessList();


            // On an endpoint nothing is detached, and the method returns an empty list.
            if (!Initializer.isEndpoint)
            {
                Logger.FolderConfig.InfoFormat(" # Volumes to be detached :");
                CaselessList mappedMonitorVolumeList = new CaselessList();
                lock (syncRWFolderMap)
                {
                    foreach (KeyValuePair<long, MonitorObject> kv in folderMap)
                    {
                        try
                        {
                            string volumePath = kv.Value.GetVolumePath();
                            if (volumePath != null && !mappedMonitorVolumeList.Contains(volumePath))
                            {
                                mappedMonitorVolumeList.Add(volumePath);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Default.ErrorFormat("Exception in adding volume path to volume list: {0}", e);
                        }
                    }
                    // A recorded volume is detached when no configured object maps to it. For
                    // example, with volumes A and B recorded and objects only on A, the result is
                    // [B].
                    foreach (string addedVolume in driveList)
                    {
                        if (!mappedMonitorVolumeList.Contains(addedVolume))
                        {
                            volumeList.Add(addedVolume);
                        }
                    }
                }
                // The removals happen only after the whole list is built, because removing from
                // driveList while it is being enumerated above would throw.
                foreach (string volume in volumeList)
                {
                    driveList.Remove(volume);
                    Logger.FolderConfig.InfoFormat(" >> Volume : {0}", volume);
                }
            }
            return volumeList;
        }

        /// <summary>
        /// Runs the same steps as initializeAttachForCluster, with a different log line.
        /// </summary>
        public static void initializeAttachForDeviceAttachDetach()
        {
            Logger.Driver.Info("device mount attached attach/detach");
            FsMonitor.detachVolumes(GetVolumesToDetach());
            FsMonitor.attachVolumes(GetVolumesToAttach());

            lock (syncRWFolderMap)
            {
                foreach (KeyValuePair<long, MonitorObject> kv in folderMap)
                {
                    if (Directory.Exists(kv.Value.GetLocalPath()))
                    {
                        kv.Value.updateDOSDevicePath();
                    }
                }
            }
        }

        /// <summary>
        /// Returns each distinct DOS device path of the configured objects, in map order. The
        /// header line is logged once per object.
        /// </summary>
        public static List<string> GetFolderList()
        {
            List<string> folderList = new List<string>();

            lock (syncRWFolderMap)
            {
                foreach (KeyValuePair<long, MonitorObject> kv in folderMap)
                {
                    Logger.FolderConfig.InfoFormat(" # Configured share folders :");
                    if (!folderList.Contains(kv.Value.GetDosDevicePath()))
                    {
                        folderList.Add(kv.Value.GetDosDevicePath());
                        Logger.FolderConfig.InfoFormat(" >> Folder : {0}", kv.Value.GetDosDevicePath());
                    }
                }
            }
            return folderList;
        }
        /// <summary>
        /// Only the first character of driveName is used, so "D:\data" and "D" share one cache
        /// entry, and an empty name throws from Substring. An unseen character is resolved through
        /// DriveInfo and cached. The whole cache is logged on every call.
        /// </summary>
        public static DriveType GetDriveType(string driveName)
        {
            DriveType type = DriveType.Unknown;
            driveName = driveName.Substring(0, 1);
            if (driveTypeMap.ContainsKey(driveName))
            {
                type = driveTypeMap[driveName];
            }
            else
            {
                DriveInfo info = new DriveInfo(driveName);
                driveTypeMap[driveName] = info.DriveType;
                type = driveTypeMap[driveName];
            }
            foreach (KeyValuePair<string, DriveType> kv in driveTypeMap)
            {
                Agent.Log.Logger.ServerReports.InfoFormat("{0} : {1}", kv.Key, kv.Value);
            }
            Console.WriteLine("{0} : {1}", driveName, type);
            return type;
        }
    }
}
