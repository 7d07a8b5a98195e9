using System;
using System.Collections.Generic;
using System.Management;
using Newtonsoft.Json.Linq;
using Agent.Log;

namespace Agent.Common
{
    /// <summary>
    /// Drive letters and the device paths the driver reports: "C:\a\b" is
    /// "\Device\HarddiskVolumeN\a\b", N counting the letters from A (C: is volume 3).
    /// </summary>
    public static class DeviceDriverUtil
    {
        private const string VOLUME_PREFIX = @"\Device\HarddiskVolume";
        private static Dictionary<string, string> driveToDevice = BuildMap();

        private static Dictionary<string, string> BuildMap()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                map[letter + ":"] = VOLUME_PREFIX + (letter - 'A' + 1);
            }
            return map;
        }

        public static void InitializeDeviceInfo()
        {
            driveToDevice = BuildMap();
            Logger.Driver.InfoFormat("Device info initialized for {0} drives", driveToDevice.Count);
        }

        /// <summary>
        /// The device path of the volume holding localPath; throws for a path without a drive.
        /// </summary>
        public static string GetDriveDevicePathFromLocalPath(string localPath)
        {
            return driveToDevice[localPath.Substring(0, 2)];
        }

        public static string GetFolderDevicePathFromLocalPath(string localPath)
        {
            return GetDriveDevicePathFromLocalPath(localPath) + localPath.Substring(2);
        }

        /// <summary>
        /// The local path of a device path, or null when no drive holds it.
        /// </summary>
        public static string getLocalPath(string devicePath)
        {
            foreach (KeyValuePair<string, string> drive in driveToDevice)
            {
                if (devicePath.Equals(drive.Value, StringComparison.OrdinalIgnoreCase) || devicePath.StartsWith(drive.Value + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return drive.Key + devicePath.Substring(drive.Value.Length);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// USB drives by letter ("E:"), each a JObject {DeviceInstancePath, DeviceName}, from WMI's
    /// removable logical disks.
    /// </summary>
    public static class DriveVolumeMapInformation
    {
        public static System.Collections.Hashtable getDriveInfo()
        {
            System.Collections.Hashtable drives = new System.Collections.Hashtable();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("SELECT DeviceID, VolumeName, PNPDeviceID FROM Win32_LogicalDisk WHERE DriveType=2"));
                foreach (ManagementObject disk in searcher.Get())
                {
                    JObject drive = new JObject();
                    drive.Add("DeviceInstancePath", Convert.ToString(disk["PNPDeviceID"]));
                    drive.Add("DeviceName", Convert.ToString(disk["VolumeName"]));
                    drives[Convert.ToString(disk["DeviceID"])] = drive;
                }
            }
            catch (Exception ex)
            {
                Logger.Driver.Error("Exception in getting drive info", ex);
            }
            return drives;
        }
    }
}
