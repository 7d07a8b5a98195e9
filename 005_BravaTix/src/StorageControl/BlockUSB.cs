/*
 * Keeps the set of blacklisted USB disk-drive instance paths in step with a SQLite table and
 * applies USB access policies. Initialize reloads BlacklistedDevices from rows whose DEVICE_TYPE
 * is "Disk drive", and runs from the static constructor and after every change.
 * ParseRegistryPolicies fills BlockRegIds and BlockDevicesList, and InitializeMaps resets them.
 * ExecuteRegistryPolicyActions then reads both sets: ids 1 to 4 set or clear deny policies, and id
 * 5 turns on per-device blacklisting. That step enables devices no longer listed, disables new
 * USBSTOR ones and records them. Nearly every method catches and logs its exceptions without
 * rethrowing.
 */
using SQLiteClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

using BravaTix.Log;

using Utility;
using Utility.RootTerminal;
using Utility.LocalPolicy;


namespace BravaTix.StorageControl
{
    /// <summary>
    ///     Class name                 : BravaTix.StorageControl
    ///     Description                : Class file to block USB port and enable system drivers
    /// </summary>
    class BlockUSB
    {
        /// <summary>    
        ///     Member name       : BlacklistedDevices
        ///     Description       : Declaration of variable
        /// </summary>
        public static HashSet<string> BlacklistedDevices = new HashSet<string>();

        /// <summary>    
        ///     Member name       : blockRegIds
        ///     Description       : Declaration of variable
        /// </summary>
        public static HashSet<long> BlockRegIds = new HashSet<long>();


        /// <summary>    
        ///     Member name       : blockDevicesList
        ///     Description       : Declaration of variable
        /// </summary>
        public static HashSet<string> BlockDevicesList = new HashSet<string>();

        /// <summary>
        /// Shared helper obtained once, used for every read, insert and delete on the drive table.
        /// </summary>
        static private SQLiteHelper sQLiteHelper = SQLiteHelper.GetInstance;
        /// <summary>    
        ///     Member name       : GPOCallObject
        ///     Description       : Declaration of variable
        /// </summary>
        static private Object GPOCallObject = new Object();
        /// <summary>
        /// Stored in the DEVICE_TYPE column and used to filter reads and bulk deletes, so only
        /// disk-drive rows are affected.
        /// </summary>
        private static String DEVICE_TYPE = "Disk drive";


        /// <summary>    
        ///     Member name       : inst
        ///     Description       : Declaration of variable
        /// </summary>
        static private volatile BlockUSB inst;
        /// <summary>
        /// Lock used only while creating the singleton. The volatile field lets the first null
        /// check skip the lock once an instance exists.
        /// </summary>
        static object syncInstance = new object();

        public static BlockUSB Instance
        {
            get
            {
                if (inst == null)
                {
                    lock (syncInstance)
                    {
                        if (inst == null)
                        {
                            inst = new BlockUSB();
                        }
                    }
                }
                return inst;
            }
        }

        /// <summary>
        /// Runs on first use of any static member, so BlacklistedDevices is loaded from the
        /// database before any caller reads it.
        /// </summary>
        static BlockUSB()
        {
            Initialize();
        }

        /// <summary>    
        ///     Member name       : EscapeSql
        ///     Description       : Doubles single quotes of a value used inside an SQL string literal
        /// </summary>
        private static String EscapeSql(String value)
        {
            // Doubles each single quote, so "a'b" becomes "a''b" inside a quoted SQL literal. A
            // null value stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>    
        ///     Member name       : Initialize
        ///     Description       : Initialize static variables
        /// </summary>
        /// <param name="NA">na</param>
        /// <returns></returns>
        private static void Initialize()
        {
            try
            {
                // The set is replaced before the query runs, so a failed read leaves it empty and
                // does not keep the old entries.
                BlacklistedDevices = new HashSet<string>();

                // DEVICE_TYPE is a fixed constant, so it goes into the query without escaping.
                String SELPathDetails = "SELECT * from " + PolicyConstants.SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE='" + DEVICE_TYPE + "';";
                String jsonPath = sQLiteHelper.ReadData(PolicyConstants.SCConstants.DB_NAME, SELPathDetails);
                List<Hashtable> splitData = JsonAPI.JsonArrayToHashtableList(jsonPath);

                foreach (Hashtable data in splitData)
                {
                    foreach (String key in data.Keys)
                    {
                        // Any column whose name contains "PATH" adds its value to the set, so one
                        // row can add several paths.
                        if (key.Contains("PATH"))
                        {
                            BlacklistedDevices.Add(data[key].ToString());
                        }
                    }
                }
                Logger.Endpoint.InfoFormat("BlacklistedDevices Size From DB : {0} Map : {1}", BlacklistedDevices.Count, JsonAPI.ObjectToJsonString(BlacklistedDevices));
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception at DEVICE_ENABLE : {0}", ex);
            }
        }
        /// <summary>    
        ///     Member name       : InitializeMaps
        ///     Description       : Resetting the Hashset maps
        /// </summary>
        /// <param name="NA">na</param>
        /// <returns></returns>
        public void InitializeMaps()
        {
            try
            {
                // New sets replace the old ones. Callers that hold references to the previous sets
                // keep their old contents.
                BlockRegIds = new HashSet<long>();
                BlockDevicesList = new HashSet<string>();
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception From InitializeMaps() : {0}", e);
            }
        }

        /// <summary>    
        ///     Member name       : getBlackListedDevices
        ///     Description       : Get func() for BlackListedDevices Map
        /// </summary>
        /// <param name="NA">na</param>
        /// <returns>HashSet<string,string></returns>
        public HashSet<string> GetBlackListedDevices()
        {
            try
            {
                // Reloads from the database on every call. When no rows are found, a new empty set
                // is returned instead of the shared field.
                Initialize();
                if (BlacklistedDevices.Count == 0)
                {
                    Logger.Endpoint.InfoFormat("From getBlackListedDevices() : BlacklistedDevices is null");
                    return new HashSet<string>();
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception From getBlackListedDevices() : {0}", e);
            }
            return BlacklistedDevices;
        }

        /// <summary>    
        ///     Member name       : UpdateBlackListedDevices
        ///     Description       : Update BlackListedDevices Hashset
        /// </summary>
        private void UpdateBlackListedDevices(string name, long size, String deviceName)
        {
            try
            {
                List<String> sendToDB = new List<String>();
                // Only a path not yet in the blacklist triggers any database work.
                if (!BlacklistedDevices.Contains(name))
                {
                    // The path must have at least two backslash-separated segments. For example,
                    // "USBSTOR\DISK&VEN_X\123" gives "USBSTOR" and "DISK&VEN_X". With fewer
                    // segments, indexing throws and the exception is logged.
                    string[] splitDevInsPath = name.Split('\\');
                    string insInDB;
                    // Gets the starting id from the profile. Each inserted row takes the next
                    // value through the post-increment.
                    long uniqueId = RemovableStorageProfile.UpdateDBUniqueId();
                    foreach (String parentKey in (new RegistryEdit()).SubKeysFromGpo(name, splitDevInsPath, PolicyConstants.SCConstants.REG_DINSTPATH_USB))
                    {
                        // Builds one path per subkey returned from the registry, with the subkey
                        // upper-cased. For example, subkey "abc" gives "USBSTOR\DISK&VEN_X\ABC".
                        // Paths already in the blacklist are skipped.
                        if (!BlacklistedDevices.Contains(splitDevInsPath[0] + "\\" + splitDevInsPath[1] + "\\" + parentKey.ToUpper()))
                        {
                            insInDB = "INSERT INTO " + PolicyConstants.SCConstants.TABLE_NAME
                                + " VALUES(" + (uniqueId++) + ", '" + DEVICE_TYPE + "', '" + EscapeSql(deviceName)
                                + "', '" + EscapeSql(splitDevInsPath[0] + @"\" + splitDevInsPath[1] + @"\" + parentKey.ToUpper()) + "', NULL);";
                            sendToDB.Add(insInDB);
                        }
                    }

                    // All new rows are inserted in one call, then the set is reloaded so it
                    // matches the table.
                    if (sendToDB.Count != 0)
                    {
                        sQLiteHelper.InsertData(PolicyConstants.SCConstants.DB_NAME, sendToDB);
                        Initialize();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception From updateBlackListedDevices() : {0}", e);
            }
        }
        /// <summary>    
        ///     Member name       : ClearBlockedUSBDevices
        ///     Description       : Clearing the recently blocked USB devices
        /// </summary>
        public HashSet<string> ClearBlockedUSBDevices(string deviceName, string dIPath)
        {
            // Captures the current set before any change. In the "All" case the field is replaced,
            // so the caller gets the paths as they were before the clear. In the "PATH" case the
            // removal happens on this same set.
            HashSet<string> blackListedDevices = BlacklistedDevices;
            try
            {
                /* Before Deleting from TABLE drive_list, check whether table exists or not */
                String sqlChkTblExists = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = '" + PolicyConstants.SCConstants.TABLE_NAME + "';";
                String dlResult = sQLiteHelper.ReadData(PolicyConstants.SCConstants.DB_NAME, sqlChkTblExists);
                Logger.Endpoint.InfoFormat("Check Table Exists from clearBlockedUSBDevices : {0}", dlResult);
                // The delete runs only when the text returned for the sqlite_master count contains
                // the character "1".
                if (dlResult.Contains("1"))
                {
                    String sqlDelRecord;
                    // "All" deletes every disk-drive row, "PATH" deletes by instance path, and any
                    // other value deletes by DEVICE_NAME.
                    if (deviceName.Equals("All"))
                    {
                        sqlDelRecord = "DELETE from " + PolicyConstants.SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE = '" + DEVICE_TYPE + "'; ";
                        BlacklistedDevices = new HashSet<String>();
                    }
                    else if (deviceName.Equals("PATH"))
                    {
                        sqlDelRecord = "DELETE from " + PolicyConstants.SCConstants.TABLE_NAME + " WHERE DEVICE_INSTANCE_PATH='" + EscapeSql(dIPath) + "';";
                        BlacklistedDevices.Remove(dIPath);
                    }
                    else
                    {
                        sqlDelRecord = "DELETE from " + PolicyConstants.SCConstants.TABLE_NAME + " WHERE DEVICE_NAME='" + EscapeSql(deviceName) + "';";
                    }
                    // The DELETE statement is run through CreateTable, which executes it on the
                    // drive database.
                    sQLiteHelper.CreateTable(PolicyConstants.SCConstants.DB_NAME, sqlDelRecord);
                    Logger.Endpoint.InfoFormat("USB Disk Drive Row Deleted ...");
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception From clearBlockedUSBDevices() : {0}", e);
            }
            return blackListedDevices;
        }
        /// <summary>    
        ///     Member name       : ParseRegistryPolicies
        ///     Description       : Poto and List of regId from File, To store in a Map/List/Hashset
        /// </summary>
        public void ParseRegistryPolicies(ArrayList regPoliciesToBlock, ArrayList blockSelectedUSBList, Boolean rsProfileEnabled)
        {
            try
            {
                // Each element must be a boxed long. Any other type throws an
                // InvalidCastException, which is logged, and the rest of both lists is skipped.
                foreach (long regId in regPoliciesToBlock)
                {
                    if (rsProfileEnabled)
                    {
                        BlockRegIds.Add(regId);
                    }
                }

                // Entries are added only when rsProfileEnabled is true. Existing entries stay
                // until InitializeMaps is called.
                foreach (String deviceName in blockSelectedUSBList)
                {
                    if (rsProfileEnabled)
                    {
                        BlockDevicesList.Add(deviceName);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception From BlockRegistryPolicies() : {0}", e);
            }
        }

        /// <summary>    
        ///     Member name       : ExecuteRegistryPolicyActions
        ///     Description       : Applies the block or allow registry policies and the black listed devices
        /// </summary>
        public void ExecuteRegistryPolicyActions()
        {
            try
            {
                Boolean regStatusBlock = false, regStatusAllow = false;
                // Reloads the blacklist so the steps below work from the current table contents.
                Initialize();

                // When policy 5 is not requested, the rows recorded under BLACK_LISTED_USBSTOR are
                // deleted, each device in the returned set is enabled, and the set is reloaded.
                if (!BlockRegIds.Contains(5L))
                {
                    foreach (String BLACK_LISTED_USBSTOR in ClearBlockedUSBDevices("BLACK_LISTED_USBSTOR", null))
                    {
                        RemovableStorageProfile.CallRootTerminal(BLACK_LISTED_USBSTOR, PolicyConstants.SCConstants.DEVICE_ENABLE, "All");
                    }
                    Initialize();
                }

                // Goes through policy ids 1 to 5. Each int id is widened to long for the lookup. A
                // requested id goes to the block method and any other id to the allow method.
                for (int regPolicy = 1; regPolicy <= 5; regPolicy++)
                {
                    if (BlockRegIds.Contains(regPolicy))
                    {
                        regStatusBlock = RegistryPoliciesToBlock(regPolicy);
                        if (regPolicy == 5L)
                        {
                            // Iterates over a copy because ClearBlockedUSBDevices("PATH", ...)
                            // removes from BlacklistedDevices, and changing a HashSet while
                            // enumerating it would throw.
                            foreach (String storageDevice in new List<String>(BlacklistedDevices))
                            {
                                Logger.Endpoint.InfoFormat("BlackListed Devices Popped, Enabling Black Listed devices :: {0}", storageDevice);
                                if (!BlockDevicesList.Contains(storageDevice))
                                {
                                    RemovableStorageProfile.CallRootTerminal(storageDevice, PolicyConstants.SCConstants.DEVICE_ENABLE, "All");
                                    ClearBlockedUSBDevices("PATH", storageDevice);
                                }
                            }
                            // Only USBSTOR paths not yet in the blacklist are recorded and
                            // disabled. Recording first reloads the blacklist, so a path is not
                            // recorded twice.
                            foreach (String DevInsPath in BlockDevicesList)
                            {
                                if (!BlacklistedDevices.Contains(DevInsPath) && DevInsPath.Contains("USBSTOR"))
                                {
                                    UpdateBlackListedDevices(DevInsPath, BlockDevicesList.Count, "BLACK_LISTED_USBSTOR");
                                    RemovableStorageProfile.CallRootTerminal(DevInsPath, PolicyConstants.SCConstants.DEVICE_DISABLE, "BLACK_LISTED_USBSTOR");
                                }
                            }
                        }
                    }
                    else
                    {
                        regStatusAllow = RegistryPoliciesToAllow(regPolicy);
                    }
                    // Neither flag is reset inside the loop, so each log line shows the most
                    // recent block and allow results up to that policy.
                    Logger.Endpoint.InfoFormat("RegPolicy : {0} RegStatusBlock : {1} RegStatusAllow : {2}", regPolicy, regStatusBlock, regStatusAllow);
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception From BlockRegistryPolicies() : {0}", e);
            }

        }

        /// <summary>    
        ///     Member name       : RegistryPoliciesToBlock
        ///     Description       : Blocking access permissions for USBRAW
        /// </summary>
        /// <param name="regPolicy">1 to 4 set a deny policy, other values change nothing</param>
        public Boolean RegistryPoliciesToBlock(long regPolicy)
        {
            // Returns the registry setter's result for ids 1 to 4. For any other id, or when the
            // setter throws, it stays true.
            Boolean _response = true;
            try
            {
                if (regPolicy == 1L)
                {
                    // GPOCallObject makes these registry edits from this class run one at a time.
                    lock (GPOCallObject)
                    {
                        _response = new RegistryEdit().SetUSBDenyReadAccess(PolicyConstants.SCConstants.USB_ENABLED_VALUE);
                    }
                }
                else if (regPolicy == 2L)
                {
                    lock (GPOCallObject)
                    {
                        _response = new RegistryEdit().SetUSBDenyWriteAccess(PolicyConstants.SCConstants.USB_ENABLED_VALUE);
                    }
                }
                else if (regPolicy == 3L)
                {
                    lock (GPOCallObject)
                    {
                        _response = new RegistryEdit().SetUSBDenyExecuteAccess(PolicyConstants.SCConstants.USB_ENABLED_VALUE);
                    }
                }
                else if (regPolicy == 4L)
                {
                    lock (GPOCallObject)
                    {
                        _response = new RegistryEdit().SetUSBDenyAllAccess(PolicyConstants.SCConstants.USB_ENABLED_VALUE);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception From RegistryPoliciesToBlock() : {0}", e);
            }
            return _response;
        }


        /// <summary>    
        ///     Member name       : RegistryPoliciesToAllow
        ///     Description       : Removing the Block Method - Eases out the protection
        /// </summary>
        /// <param name="regPolicy">1 to 4 clear a deny policy, other values change nothing</param>
        public Boolean RegistryPoliciesToAllow(long regPolicy)
        {
            // Always returns true, since the setters' results are not stored.
            Boolean _response = true;
            try
            {
                if (regPolicy == 1L)
                {
                    lock (GPOCallObject)
                    {
                        new RegistryEdit().SetUSBDenyReadAccess(PolicyConstants.SCConstants.USB_DISABLED_VALUE);
                    }
                }
                else if (regPolicy == 2L)
                {
                    lock (GPOCallObject)
                    {
                        new RegistryEdit().SetUSBDenyWriteAccess(PolicyConstants.SCConstants.USB_DISABLED_VALUE);
                    }
                }
                else if (regPolicy == 3L)
                {
                    lock (GPOCallObject)
                    {
                        new RegistryEdit().SetUSBDenyExecuteAccess(PolicyConstants.SCConstants.USB_DISABLED_VALUE);
                    }
                }
                else if (regPolicy == 4L)
                {
                    lock (GPOCallObject)
                    {
                        new RegistryEdit().SetUSBDenyAllAccess(PolicyConstants.SCConstants.USB_DISABLED_VALUE);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception From RegistryPoliciesToAllow() : {0}", e);
            }
            return _response;
        }

    }
}
