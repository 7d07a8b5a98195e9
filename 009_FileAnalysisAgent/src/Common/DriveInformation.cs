/*
 * Captures a drive's name, type, file system, label, space figures and a timestamp in a Hashtable,
 * from either a DriveInfo or a WMI Win32_Volume object. Typed getters read the table back. ToMap
 * adds incident fields and hands out the same table. Any exception in a constructor is logged and
 * leaves the entries added so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using FileAnalysisAgent.Log;
using System.Management;
using Utility;
using Utility.Helpers;

namespace FileAnalysisAgent.Common
{
    public class DriveInformation
    {
        public Hashtable driveInfo  = new Hashtable();
        /// <summary>
        /// ToMap adds these as a JSON array only when the list is not null.
        /// </summary>
        public List<long> IncidentResults = null;
        public bool IsIncident = false;

        public DriveInformation(DriveInfo d)
        {
            try
            {
                DateTime now = DateTime.Now;
                driveInfo.Add("DriveLetter", d.Name);
                driveInfo.Add("DriveType",d.DriveType.ToString());
                driveInfo.Add("FormatedDate",now.ToString("MMM dd"));
                driveInfo.Add("FormatedYear",now.ToString("yyyy"));
                // Whole seconds since 1970-01-01 UTC, independent of FormatedDate and
                // FormatedYear, which use local time.
                driveInfo.Add("Time", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                driveInfo.Add("FileSystem", d.DriveFormat);
                driveInfo.Add("DriveName", d.VolumeLabel);
                long freeSpace = d.TotalFreeSpace;
                driveInfo.Add("FreeSpace", freeSpace);
                long totalSpace = d.TotalSize;
                driveInfo.Add("TotalSpace", totalSpace);
                long usedSpace = totalSpace - freeSpace;
                driveInfo.Add("UsedSpace", usedSpace);
                // Bytes divided by 2^30 and rounded to two places; for example, 53687091200 used
                // bytes gives 50.
                driveInfo.Add("UsedSpaceInGB", Math.Round(usedSpace / 1073741824.0f, 2));
                // The free share, not the used share, in whole percent by integer division; for
                // example, 25 GB free of 100 GB gives 25. A zero total throws here, so this key is
                // then missing.
                driveInfo.Add("Percent", freeSpace * 100 / totalSpace);
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Exception in driveInformation for drive " + d.Name + " : " + e);
            }
        }

        public DriveInformation(ManagementObject d)
        {
            try
            {
                DateTime now = DateTime.Now;
                driveInfo.Add("DriveLetter", d["Name"].ToString());
                driveInfo.Add("DriveType", d["DriveType"].ToString());
                driveInfo.Add("FormatedDate", now.ToString("MMM dd"));
                driveInfo.Add("FormatedYear", now.ToString("yyyy"));
                driveInfo.Add("Time", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                driveInfo.Add("FileSystem", d["FileSystem"].ToString());
                // A volume without a label gets no DriveName entry.
                if (d["Label"] != null)
                {
                    driveInfo.Add("DriveName", d["Label"].ToString());
                }
                long freeSpace = long.Parse(d["FreeSpace"].ToString());
                driveInfo.Add("FreeSpace", freeSpace);
                long totalSpace = long.Parse(d["Capacity"].ToString());                

               
                driveInfo.Add("TotalSpace", totalSpace);
                long usedSpace = totalSpace - freeSpace;
                driveInfo.Add("UsedSpace", usedSpace);
                driveInfo.Add("UsedSpaceInGB", Math.Round(usedSpace / 1073741824.0f, 2));
                driveInfo.Add("Percent", freeSpace * 100 / totalSpace);
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Exception in driveInformation for drive from ManagementObject " + d["Name"] + " : " + e);
            }
        }
                        
        /// <summary>
        /// Hashtable returns null for a missing key, so these getters throw when the constructor
        /// stopped before storing their entry.
        /// </summary>
        public long FreeSpace { get { return long.Parse(driveInfo["FreeSpace"].ToString()); } }
        public long FreeSpacePercent { get { return long.Parse(driveInfo["Percent"].ToString()); } }
        public string DriveLetter { get { return driveInfo["DriveLetter"].ToString(); } }
        /// <summary>
        /// Writes the incident fields into driveInfo itself and returns that same table, so
        /// repeated calls overwrite those keys rather than adding copies; OriginatingTime is set
        /// only for an incident.
        /// </summary>
        public Hashtable ToMap() 
        {
            if (this.IncidentResults != null )
            {
                this.driveInfo["IncidentResults"] = JsonAPI.ListToJsonArray(this.IncidentResults);
            }
            this.driveInfo["IsIncident"] = this.IsIncident;
            if (this.IsIncident)
            {
                this.driveInfo["OriginatingTime"] = Utility.Helpers.TimeUtil.CurrentTimeSeconds();
            }
            return driveInfo; 
        }

    }
}
