/*
 * Keeps a cache from drive letters to drive types, so copy handling can tell network drives apart.
 * NotifyPluginPlugOut starts two WMI watchers on Win32_VolumeChangeEvent. Arrivals (EventType 2)
 * store the drive's current type, and removals (EventType 3) drop the letter. GetDriveType answers
 * from the cache. On a miss it queries DriveInfo and stores the answer. Every read and write of
 * the map happens under a lock on the map itself, because WMI events arrive on their own threads.
 */
using System.Management;
using System.Collections.Generic;
using System.IO;
using JalrenorUI.Log;





namespace JalrenorUI
{
    class DriveUtil
    {
        #region -------------- Attributes ---------------
        /// <summary>
        /// Keyed by the first character of the drive name only, e.g. "E:\\" is stored as "E".
        /// Written from WMI event threads and read from copy handling, each under a lock on it.
        /// </summary>
        public static Dictionary<string, DriveType> driveTypeMap = new Dictionary<string, DriveType>();

        #endregion -------------- Attributes ---------------

        #region -------------- Methods -----------------
        /// <summary>
        /// The watchers are kept in static fields so they stay referenced and continue delivering
        /// events after NotifyPluginPlugOut returns.
        /// </summary>
        private static ManagementEventWatcher pluggedInWatcher;
        private static ManagementEventWatcher pluggedOutWatcher;
        private static WqlEventQuery pluggedInQuery;
        private static WqlEventQuery pluggedOutQuery;


        private static void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            foreach (var property in e.NewEvent.Properties)
            {
                if (property.Name == "DriveName")
                {
                    string driveName = property.Value.ToString();
                    // A value such as "E:" is reduced to "E", which matches the key format used by
                    // GetDriveType.
                    driveName = driveName.Substring(0, 1);
                    var drive = new DriveInfo(driveName);

                    if (drive != null)
                    {
                        // Update DriveTypeMap for Pen drive
                        var     driveHash = driveTypeMap;
                        // An existing entry is overwritten, so a reused letter takes the type of
                        // the newly arrived volume.
                        lock (driveTypeMap) driveHash[driveName] = drive.DriveType;
                    }

                }
            }
            Logger.JalrenorUI.InfoFormat("DeviceInsertedEvent");
        }

        private static void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            foreach (var property in e.NewEvent.Properties)
            {
                if (property.Name == "DriveName")
                {
                    var driveName = property.Value.ToString();
                    // Guards Substring against an empty DriveName, which would otherwise throw on
                    // this WMI thread.
                    if (driveName.Length >= 1) 
                    {
                        driveName = driveName.Substring(0, 1);
                        lock (driveTypeMap) driveTypeMap.Remove(driveName);
                    }
                }
            }
            Logger.JalrenorUI.InfoFormat("DeviceRemovedEvent");
        }


        public static void NotifyPluginPlugOut()
        {
            pluggedInQuery = new WqlEventQuery();
            // In Win32_VolumeChangeEvent, EventType 2 is device arrival and 3 is device removal.
            pluggedInQuery.QueryString = @"SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2";
            pluggedInWatcher = new ManagementEventWatcher(pluggedInQuery);
            pluggedInWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            pluggedInWatcher.Start();

            pluggedOutQuery = new WqlEventQuery();
            pluggedOutQuery.QueryString = @"SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 3";
            pluggedOutWatcher = new ManagementEventWatcher(pluggedOutQuery);
            pluggedOutWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            pluggedOutWatcher.Start();
        }

        /// <summary>
        /// Callers must pass a non-empty, drive-letter path. CheckIsNetworkEvent filters out paths
        /// starting with a backslash before calling this, because a key like "\" is not a valid
        /// drive for DriveInfo.
        /// </summary>
        public static DriveType GetDriveType(string driveName)
        {
            DriveType entryDriveType = DriveType.Unknown;
            // For example, "Z:\docs\a.txt" becomes key "Z". If "Z" is not cached,
            // DriveInfo("Z").DriveType is read once and stored for later calls.
            driveName = driveName.Substring(0, 1);
            lock (driveTypeMap)
            {
                if (driveTypeMap.ContainsKey(driveName))
                {
                    entryDriveType = driveTypeMap[driveName];
                }
                else
                {
                    var drive = new DriveInfo(driveName);
 
                    driveTypeMap[driveName] = drive.DriveType;
                    entryDriveType = driveTypeMap[driveName];
                }

                // The whole map is logged on every lookup while the lock is held, so WMI handlers
                // wait until logging finishes.
                foreach (var keyValuePair in driveTypeMap)
                {
                    Logger.JalrenorUI.InfoFormat("{0} : {1}", keyValuePair.Key, keyValuePair.Value);
                }
            }
            Logger.JalrenorUI.InfoFormat("{0} : {1}", driveName, entryDriveType);
            return entryDriveType;
        }
        #endregion ------------- Methods ----------------

    }
}
