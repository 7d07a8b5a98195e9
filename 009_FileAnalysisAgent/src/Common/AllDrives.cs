/*
 * Finds the machine's fixed local drives and caches their root paths. GetAllDrives queries WMI
 * Win32_Volume first and, if that query fails, falls back to DriveInfo.GetDrives; both paths wrap
 * each drive in a DriveInformation. After either path, the drive letters replace the static path
 * list. GetDrivePath returns that list and scans only when it is empty.
 */
using System;
using System.Linq;
using System.IO;
using FileAnalysisAgent.Log;
using System.Collections.Generic;
using Utility.Helpers;
using Utility;
using System.Management;

namespace FileAnalysisAgent.Common
{
    public class AllDrives
    {
        /// <summary>
        /// Letter list from the last GetAllDrives run; it is replaced as a whole, never appended
        /// to.
        /// </summary>
        private static List<string> allDrivePaths = new List<string>();

        public static List<DriveInformation> GetAllDrives()
        {
           
            Logger.FileAnalysisAgent.InfoFormat("starting all drives scan");
            List<DriveInformation> dInfo = new List<DriveInformation>();

            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\ROOT\cimv2");

                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Volume ");

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                
                foreach (ManagementObject drive in searcher.Get())
                {
                    try
                    {
                        DriveInformation info = new DriveInformation(drive);
                        // Only volumes whose WMI DriveType equals DriveType.Fixed are kept; the
                        // DriveInformation above is built before this test, even for volumes that
                        // are then dropped.
                        if (int.Parse(drive["DriveType"].ToString()) == (int)DriveType.Fixed)
                        {
                            // Skips volumes whose Name contains "Volume", such as the volume GUID
                            // paths of volumes with no drive letter or folder mount.
                            if (drive["Name"].ToString().Contains("Volume"))
                            {
                                continue;
                            }

                          
                            dInfo.Add(info);
                        }


                    }
                    catch (Exception x)
                    {
                        Logger.FileAnalysisAgent.ErrorFormat("Error while processing driveInfo {0}", x.ToString());

                    }


                }
                Logger.FileAnalysisAgent.InfoFormat("finished all drives scan");
            }
            catch (Exception e)
            {//log this error sometimes I see this exception in agent.
                // A failure of the whole query throws away any volumes already collected and
                // rebuilds the list from DriveInfo, keeping only drives that are ready and fixed.
                Logger.FileAnalysisAgent.ErrorFormat("Error in getting drive info {0}", e);
                try
                {
                    Logger.FileAnalysisAgent.InfoFormat("starting all drives");
                    dInfo = new List<DriveInformation>();
                    foreach (DriveInfo d in DriveInfo.GetDrives())
                    {
                        try
                        {
                            if (d.IsReady)
                            {

                                if (d.DriveType.Equals(DriveType.Fixed))
                                {
                                    DriveInformation info = new DriveInformation(d);
                                    dInfo.Add(info);
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            Logger.FileAnalysisAgent.ErrorFormat("Error while processing disk usage {0}", x.ToString());

                        }

                    }
                }
                catch (Exception x)
                {
                    Logger.FileAnalysisAgent.ErrorFormat("Error in getting disk usage {0}", x.ToString());
                    System.Console.WriteLine(x);
                }
                Logger.FileAnalysisAgent.InfoFormat("finishing all drives");
            }

            List<String> drivePaths = new List<string>();
            foreach (DriveInformation drive in dInfo)
            {
                drivePaths.Add(drive.DriveLetter);
            }
            AllDrives.allDrivePaths = drivePaths;
            return dInfo;

        }
        public static List<string> GetDrivePath()
        {

            // Scans only while the cached list is empty, so a machine where no fixed drive was
            // found is rescanned on every call.
            if (allDrivePaths.Count < 1)
            {
                GetAllDrives();
            }

            return allDrivePaths;
        }
       
    }



}
