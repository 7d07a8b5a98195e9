using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using Utility.Log;
using SQLiteClient;
using System.Reflection;
using Utility.LocalPolicy;
using System.Text;
using SCConstants = Utility.LocalPolicy.PolicyConstants.SCConstants;


namespace Utility.RootTerminal
{
    /// <summary>
    /// Keeps the list of USB storage instance paths blocked through alert policy, mirrored in the
    /// local SQLite table, and drives enable, disable and restart of those drives through the
    /// native helper.
    /// </summary>
    public class WMIQuery
    {
        /// <summary>
        /// Shared by every caller and swapped for a fresh set in ClearBlockedUSBDevices, so a
        /// reference taken before that call keeps pointing at the old set.
        /// </summary>
        static private HashSet<string> usbDevicesMap = new HashSet<string>();

        private static volatile WMIQuery inst;

        private static object syncInstance = new object();

        //get #instance
        public static WMIQuery Instance
        {
            get
            {
                if (inst == null)
                {
                    lock (syncInstance)
                    {
                        // Checked a second time inside the lock so two threads that both saw null
                        // create only one instance; inst is volatile so the assignment is seen by
                        // the unlocked read.
                        if (inst == null)
                        {
                            inst = new WMIQuery();
                        }
                    }
                }
                return inst;
            }

        }

        //For Device Mgr approach
        public static readonly string DEVICE_TYPE = "USB through Alert";
        /// <summary>
        /// Next UNIQUE_USB_ID to insert; UpdateBlockedDevices post-increments it on every insert,
        /// so it never goes back down between refreshes.
        /// </summary>
        public static long tableUniqueId = 1;
        public static long tableCount = 0;
        public static void UpdateDBUniqueId()
        {
            try
            {
                // Reads the highest UNIQUE_USB_ID; the alias rowsCount is just the key read back
                // below, not a row count.
                string selectReturn = "SELECT UNIQUE_USB_ID as rowsCount FROM " + SCConstants.TABLE_NAME + " ORDER BY UNIQUE_USB_ID desc limit 1;";
                string resultString = sQLiteHelper.ReadData(SCConstants.DB_NAME, selectReturn);
                List<Hashtable> jsonMap = JsonAPI.JsonArrayToHashtableList(resultString);
                Logger.Common.InfoFormat("Row Count HashTable : {0}", JsonAPI.ObjectToJsonString(jsonMap));
                // A result of two characters or fewer is taken as an empty JSON array; a stored
                // maximum of 0 is also ignored, leaving tableUniqueId unchanged.
                if (resultString.Length > 2 && Convert.ToInt64(jsonMap[0]["rowsCount"]) != 0)
                {
                    tableUniqueId = Convert.ToInt64(jsonMap[0]["rowsCount"]);
                }
            }
            catch(Exception e) { Logger.Common.InfoFormat("Exception from RemovableStorageProfile Static Block : {0}", e); }
        }

        private static SQLiteClient.SQLiteHelper sQLiteHelper = SQLiteClient.SQLiteHelper.GetInstance;


        //Usb's Blocked through Alert DB
        public static void Initialize()
        {
            try
            {
                
                
                // DEVICE_TYPE is a constant, so building the filter by string concatenation takes
                // no outside input here.
                string selectReturn = "SELECT count(*) as isRowExists FROM " + SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE='" + DEVICE_TYPE + "';";
                
                string resultString = sQLiteHelper.ReadData(SCConstants.DB_NAME, selectReturn);
                List<Hashtable> jsonMap = JsonAPI.JsonArrayToHashtableList(resultString);
                Logger.Common.InfoFormat("Check Alert USB Device Row Exists : {0} {1}", resultString, jsonMap[0]["isRowExists"]);
                // With no alert rows the in-memory set is cleared, so a database emptied elsewhere
                // is reflected on the next call; when rows exist, entries are only added, never
                // removed.
                if (Convert.ToInt32(jsonMap[0]["isRowExists"]) != 0)
                {
                    selectReturn = "SELECT * from " + SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE='" + DEVICE_TYPE + "';";
                    string resultQuery = sQLiteHelper.ReadData(SCConstants.DB_NAME, selectReturn);
                    List<Hashtable> jsonMapQuery = JsonAPI.JsonArrayToHashtableList(resultQuery);
                    foreach (Hashtable item in jsonMapQuery)
                    {
                        foreach (string column in item.Keys)
                        {
                            // Any column whose name contains PATH is treated as an instance path,
                            // so more than one such column per row adds several entries.
                            if (column.Contains("PATH"))
                            {
                                usbDevicesMap.Add(item[column].ToString());
                            }
                        }
                    }
                }
                else
                {
                    usbDevicesMap.Clear();
                }

                tableCount = usbDevicesMap.Count;
                Logger.Common.InfoFormat("usbDevicesMap Size From DB : {0} Map : {1}", usbDevicesMap.Count, JsonAPI.ObjectToJsonString(usbDevicesMap));
            }
            catch (Exception e)
            {
                Logger.Event.InfoFormat("Exception at WMIQuery :: Initialize() : {0}", e);
            }
        }

        /// <summary>
        /// Doubles single quotes so names can sit inside a quoted SQL literal; null passes through
        /// as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void UpdateBlockedDevices(string name, string deviceName, long queryAction)
        {
            try
            {
                Logger.Common.InfoFormat("UpdateBlockedDevices : {0} {1}", name, queryAction);
                string insertQuery;
                // Inserts only for action 1, only for USBSTOR paths and only if the path is not
                // already in the set; action 2 deletes no matter what the set holds, and any other
                // action does nothing.
                if (!usbDevicesMap.Contains(name) && name.Contains("USBSTOR") && queryAction.Equals(1L)) //Should not update the Map when not a USBSTOR Device ForceRole
                {
                    insertQuery = "INSERT INTO " + SCConstants.TABLE_NAME + " VALUES(" + tableUniqueId++ + ", '" + DEVICE_TYPE + "', '" + EscapeSql(deviceName) + "', '" + EscapeSql(name) + "', NULL);";
                    sQLiteHelper.InsertData(SCConstants.DB_NAME, insertQuery);
                }
                else if (queryAction.Equals(2L))
                {
                    insertQuery = "DELETE FROM " + SCConstants.TABLE_NAME + " WHERE DEVICE_INSTANCE_PATH='" + EscapeSql(name) + "';";
                    sQLiteHelper.InsertData(SCConstants.DB_NAME, insertQuery);
                }
            }
            catch (Exception e)
            {
                Logger.Event.InfoFormat("Exception at updateBlockedDevices : {0}", e);
            }
        }

        public HashSet<string> ClearBlockedUSBDevices()
        {
            HashSet<string> removedMap = new HashSet<string>();
            try
            {
                // The old set is handed back to the caller and a new empty one takes its place, so
                // the caller can still re-enable every drive that had been blocked.
                removedMap = usbDevicesMap;
                usbDevicesMap = new HashSet<string>();
                string tableExists = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = '" + SCConstants.TABLE_NAME + "';";
                string resultTable = sQLiteHelper.ReadData(SCConstants.DB_NAME, tableExists);
                Logger.Common.InfoFormat("Check Alert USB Table Exists : {0}", resultTable);

                // Checks for the character 1 in the returned text instead of parsing the count, so
                // a count such as 10 or 21 also passes.
                if (resultTable.Contains("1"))
                {
                    tableExists = "DELETE from " + SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE='" + DEVICE_TYPE + "';";
                    sQLiteHelper.CreateTable(SCConstants.DB_NAME, tableExists);
                    // Re-reads the highest remaining ID so new inserts carry on after rows of
                    // other device types that were not deleted.
                    UpdateDBUniqueId();
                    Logger.Common.InfoFormat("Alert USB Row Deleted ...");
                }
            }
            catch (Exception e)
            {
                Logger.Event.InfoFormat("Exception at clearBlockedUSBDevices : {0}", e);
            }
            return removedMap;
        }



        /// <summary>
        /// Loads a dependency from a lib folder next to the base directory, for example
        /// base\..\lib\Net4.0\Name.dll on runtime 4 or later; the three named assemblies load
        /// straight from base\..\lib\.
        /// </summary>
        static private Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            int framework_version = 2;
            if (Environment.Version.Major >= 4)
            {
                framework_version = 4;
            }
            else if (Environment.Version.Major < 4)
            {
                framework_version = 2;
            }

            string subfolder = "\\..\\lib\\Net" + framework_version + ".0\\";

            // Takes the simple name before the first comma of the full assembly name, or the whole
            // name when it has no comma.
            string assemblyName = args.Name.Split(',')[0];
            if (assemblyName.Contains("Interop.DSOFile") ||
                assemblyName.Contains("DocumentFormat.OpenXml") ||
                assemblyName.Contains("PrinterMonitor"))
            {
                subfolder = "\\..\\lib\\";
            }

            string path = AppDomain.CurrentDomain.BaseDirectory;
            if (path.EndsWith(@"\"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            return Assembly.LoadFrom(path + subfolder + assemblyName + ".dll");
        }

        
        public bool WMIQueryForDeviceMgr(string deviceType, string Operation, long usbAction, string deviceInstance)
        {
            // Reloads the blocked set from the database first, so the checks below see what is
            // stored.
            Initialize();
            bool entryForceRoleUsbAlert = false;
            HashSet<string> removedUSBDevices = new HashSet<string>();

            if (Operation.Equals(GPOConstants.DEVICE_ENABLE))
            {
                try
                {
                    // Action 2 re-enables only the given instance; any other action re-enables
                    // everything that was blocked and empties the table.
                    if (usbAction.Equals(2L))
                    {
                        removedUSBDevices.Add(deviceInstance);
                        UpdateBlockedDevices(deviceInstance, "USBSTOR", 2L);
                    }
                    else
                    {
                        removedUSBDevices = ClearBlockedUSBDevices();
                        Logger.Common.InfoFormat("ClearBlockedUSBDevices List : {0}", removedUSBDevices.Count);
                    }

                    foreach (string removedInstance in removedUSBDevices)
                    {
                        Logger.Common.InfoFormat("Clearing Blocked Usb's Instances : {0}", removedInstance);
                        // Every re-enable is followed by a restart of the same instance; only a
                        // result of 1 from the enable marks the call as handled, and that skips
                        // the device scan below.
                        int actionVal = CallRootTerminal(removedInstance, Operation);
                        CallRootTerminal(removedInstance, GPOConstants.DEVICE_RESTART);
                        if (actionVal.Equals(1))
                        {
                            entryForceRoleUsbAlert = true;
                        }
                    }
                }
                catch (Exception e) { Logger.Common.InfoFormat("Exception at DEVICE_ENABLE : {0}", e); }
            }

            try
            {
                if (!entryForceRoleUsbAlert)
                {
                    // deviceType is placed into the WQL text without quotes, so the caller has to
                    // pass it already quoted.
                    ManagementObjectSearcher searchDiskDrives = new ManagementObjectSearcher(new SelectQuery("SELECT DeviceID FROM Win32_PnPEntity where Description=" + deviceType));
                    foreach (ManagementObject diskDrive in searchDiskDrives.Get())
                    {
                        string DeviceInstancePath = diskDrive.GetPropertyValue("DeviceID").ToString();
                        // When connected drives are blocked, drives already in the set are skipped
                        // so they are neither disabled again nor recorded twice.
                        if (Operation.Equals(GPOConstants.DEVICE_DISABLE) && (usbAction.Equals(GPOConstants.USB_IS_BLOCK_RESTRICT_CONNECTED)) && (usbDevicesMap.Contains(DeviceInstancePath))) //Can be used when USB Removable storage is "Blocked"
                        {
                            continue;
                        }
                        if (deviceType == GPOConstants.DEV_MGR_DISK_DRIVE)
                        {
                            if (DeviceInstancePath.Contains("USBSTOR") || DeviceInstancePath.Contains("usbstor"))
                            {
                                // Drives that were just re-enabled above are not processed a
                                // second time in the same call.
                                if (!removedUSBDevices.Contains(DeviceInstancePath))
                                {
                                    int result = CallRootTerminal(DeviceInstancePath, Operation);
                                    CallRootTerminal(DeviceInstancePath, GPOConstants.DEVICE_RESTART);
                                    // Results 0 and 1 both count as success here, while the enable
                                    // loop above accepts only 1; 2 is CallRootTerminal's default
                                    // for a skipped or failed call.
                                    if (result.Equals(0) || result.Equals(1))
                                    {
                                        entryForceRoleUsbAlert = true;
                                        if (Operation.Equals(GPOConstants.DEVICE_DISABLE))
                                        {
                                            UpdateBlockedDevices(DeviceInstancePath, "USBSTOR", 1L);
                                        }
                                        // Drops the path from memory and from the table so a drive
                                        // re-enabled during the scan is no longer listed as
                                        // blocked.
                                        if (Operation.Equals(GPOConstants.DEVICE_ENABLE) && usbDevicesMap.Contains(DeviceInstancePath))
                                        {
                                            usbDevicesMap.Remove(DeviceInstancePath);
                                            UpdateBlockedDevices(DeviceInstancePath, "USBSTOR", 2L);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Logger.Common.InfoFormat("Exception at WMIQueryForDeviceMgr() from utility : {0} Operation : {1}", e, Operation); }
            return entryForceRoleUsbAlert;
        }

        /// <summary>
        /// Returns 2 when the path is not USBSTOR or when the native call throws; otherwise it
        /// returns whatever the helper returns.
        /// </summary>
        public static int CallRootTerminal(string DeviceInstancePath, string Operation)
        {
            int value = 2;
            try
            {
                // Only the all-upper or all-lower spelling is matched, so mixed-case paths are
                // left alone.
                if (DeviceInstancePath.Contains("USBSTOR") || DeviceInstancePath.Contains("usbstor")) //Only For Usb Ports
                {
                    value = ManagedCPPDll.RootTerminal(new StringBuilder("RootTerminal.dll /r " + Operation +
                    " @" + DeviceInstancePath));

                    Logger.Common.InfoFormat("Result from Utility.CallRootTerminal() : {0} {1} {2}", value, DeviceInstancePath, Operation);
                }
                else
                {
                    Logger.Common.InfoFormat("{0} is not an USB storage device", DeviceInstancePath);
                }
                return value;
            }
            catch (Exception e)
            {
                Logger.Event.InfoFormat("Exception from Utility.CallRootTerminal() : {0}", e);
                return value;
            }
        }

        public void RefreshDeviceManager()
        {
            int val = 0;
            try
            {
                // Restarts every USB storage disk drive WMI reports; val counts them but is never
                // returned.
                ManagementObjectSearcher searchDiskDrives = new ManagementObjectSearcher(new SelectQuery("SELECT DeviceID FROM Win32_PnPEntity where Description=" + SCConstants.DEV_MGR_DISK_DRIVE));
                foreach (ManagementObject diskDrive in searchDiskDrives.Get())
                {
                    string DeviceInstancePath = diskDrive.GetPropertyValue("DeviceID").ToString();
                    if (DeviceInstancePath.Contains("USBSTOR") || DeviceInstancePath.Contains("usbstor"))
                    {
                        CallRootTerminal(DeviceInstancePath, SCConstants.DEVICE_RESTART);
                        val++;
                    }
                }
            }
            catch (Exception e) { Logger.Event.InfoFormat("Exception from RefreshDeviceManager : {0}", e); }
        }

        public static string RemovedDIPath = "";
    }
}
