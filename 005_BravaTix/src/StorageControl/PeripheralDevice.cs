/*
 * Keeps the peripheral device instance paths that are stored in the SQLite table under DEVICE_TYPE
 * "Peripheral Device", and turns numeric peripheral ids into enable or disable actions. Initialize
 * rebuilds the static PeripheralDevices set from the stored rows, and GetPeripheralDevices and
 * ParsePeripheralDevices call it before reading. UpdatePeripheralDevices adds rows built from
 * registry subkeys, while ClearBlockedPeripheralDevices deletes rows and reloads.
 * ParsePeripheralDevices adds ids to BlockPDeviceIds, and ExecutePeripheralDeviceActions disables
 * those ids and enables the rest of ids 1 to 3 through EndpointWMIQuery. Because
 * ParsePeripheralDevices only adds ids, ids from an earlier policy stay blocked until
 * InitializeMaps replaces the set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Constants;
using BravaTix.Log;
using SQLiteClient;
using Utility.LocalPolicy.PolicyConstants;
using static Utility.LocalPolicy.PolicyConstants.SCConstants;

namespace BravaTix.StorageControl
{
    class PeripheralDevice
    {
        static SQLiteHelper sQLiteHelper = SQLiteHelper.GetInstance;
        /// <summary>
        /// volatile makes a fully constructed instance visible to threads that skip the lock in
        /// Instance.
        /// </summary>
        private static volatile PeripheralDevice inst;
        private static object syncInstance = new object();
        /// <summary>
        /// The value written to and filtered on in the DEVICE_TYPE column. Every query in this
        /// class is scoped by it except the delete by DEVICE_NAME.
        /// </summary>
        private static string DEVICE_TYPE = "Peripheral Device";

        /// <summary>
        /// Null until Initialize first runs. Each Initialize call assigns a brand-new set, so a set
        /// returned earlier by GetPeripheralDevices keeps the older contents.
        /// </summary>
        public static HashSet<string> PeripheralDevices;

        public static HashSet<long> AllowPDeviceIds = new HashSet<long>();
        /// <summary>
        /// Holds values of SCConstants.PeripheralDevices cast to long.
        /// ExecutePeripheralDeviceActions disables these and enables the other ids from 1 to 3.
        /// </summary>
        public static HashSet<long> BlockPDeviceIds = new HashSet<long>();

        /// <summary>
        /// The raw table rows from the last Initialize that found rows, one Hashtable per row keyed
        /// by column name.
        /// </summary>
        public static List<Hashtable> usbPDevInstPath = new List<Hashtable>();

        /// <summary>
        /// Filling PeripheralDevice details from SCConstants enum contains all device ids for peripheralDevice(WIFI, Bluetooth, CDROM)
        /// </summary>
        public static List<string> pDevices = Enum.GetValues(typeof(SCConstants.PeripheralDevices))
                            .OfType<SCConstants.PeripheralDevices>()
                            .Select(x => x.ToString())
                            .ToList();

        /// <summary>
        /// Double-checked locking. The outer test avoids taking the lock once the instance exists.
        /// The inner test stops two threads that both saw null from creating two instances.
        /// </summary>
        public static PeripheralDevice Instance
        {
            get
            {
                if (inst == null)
                {
                    lock (syncInstance)
                    {
                        if (inst == null)
                        {
                            inst = new PeripheralDevice();
                        }
                    }
                }
                return inst;
            }
        }

        /// <summary>
        /// Pick PeripheralDevice details from DB
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // The set is replaced before any query runs. If reading fails later, callers see
                // an empty or partly filled set, never the previous one or null.
                PeripheralDevices = new HashSet<string>();
                // A count query runs first. Its JSON result is a one-row array, for example
                // [{"isRowExists":3}], so JsonData[0]["isRowExists"] yields 3.
                string query = "SELECT count(*) as isRowExists FROM " + SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE='" + DEVICE_TYPE + "';";

                string privilegedDBPeripheralDevices = sQLiteHelper.ReadData(SCConstants.DB_NAME, query);

                var JsonData = Utility.JsonAPI.JsonArrayToHashtableList(privilegedDBPeripheralDevices);

                Logger.Endpoint.InfoFormat("Check Peripheral Device Row Exists : {0} {1}", privilegedDBPeripheralDevices, JsonData[0]["isRowExists"]);

                if (Convert.ToInt32(JsonData[0]["isRowExists"]) != 0)
                {
                    query = "SELECT * from " + SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE='" + DEVICE_TYPE + "';";

                    usbPDevInstPath = Utility.JsonAPI.JsonArrayToHashtableList(sQLiteHelper.ReadData(SCConstants.DB_NAME, query));

                    foreach (Hashtable deviceMap in usbPDevInstPath)
                    {
                        foreach (string keys in deviceMap.Keys)
                        {
                            // Any column whose name contains PATH adds its value, for example
                            // DEVICE_INSTANCE_PATH. Repeated paths across rows collapse into one
                            // entry in the HashSet.
                            if (keys.Contains("PATH"))
                                PeripheralDevices.Add(deviceMap[keys].ToString());
                        }
                    }
                }
                else
                {
                    // With no peripheral rows, the set stays empty, so GetPeripheralDevices
                    // returns an empty set.
                    PeripheralDevices.Clear();
                }

                Logger.Endpoint.InfoFormat("PeripheralDevices Size From DB : {0} Map : {1} pdevice : {2}", PeripheralDevices.Count, Utility.JsonAPI.ObjectToJsonString(PeripheralDevices), Utility.JsonAPI.ObjectToJsonString(pDevices));

            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Data for Peripheral Devices from DB is Empty. : {0}", ex);
            }
        }

        /// <summary>
        /// Replaces the block set with an empty one. Call it before ParsePeripheralDevices when a
        /// policy should override rather than add to the previous one.
        /// </summary>
        public void InitializeMaps()
        {
            try
            {
                BlockPDeviceIds = new HashSet<long>();
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception From InitializeMaps() : {0}", ex);
            }
        }

        /// <summary>
        /// Deletes peripheral rows and reloads PeripheralDevices. The name "All" removes every row
        /// of this DEVICE_TYPE, and any other name deletes rows matching DEVICE_NAME. Nothing is
        /// deleted when the table does not exist.
        /// </summary>
        public HashSet<string> ClearBlockedPeripheralDevices(string deviceName, string dIPath)
        {
            HashSet<string> clearPDevice = new HashSet<string>();
            try
            {
                // This keeps a reference to the set object that existed before the delete.
                // Initialize assigns a new set instead of clearing this one, so the caller gets
                // the pre-delete paths.
                clearPDevice = PeripheralDevices;

                // sqlite_master lists schema objects. The count comes back as JSON text, which is
                // then tested for the digit 1.
                string query = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = '" + SCConstants.TABLE_NAME + "';";
                string tableExists = sQLiteHelper.ReadData(SCConstants.DB_NAME, query);

                Logger.Endpoint.InfoFormat("Check Table Exists from clearBlockedPeripheralDevices : {0}", tableExists);

                if (tableExists.Contains("1"))
                {
                    if (deviceName.Equals("All"))
                    {
                        query = "DELETE from " + SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE = '" + DEVICE_TYPE + "'; ";
                        PeripheralDevices = new HashSet<string>();
                    }
                    else
                    {
                        query = "DELETE from " + SCConstants.TABLE_NAME + " WHERE DEVICE_NAME='" + deviceName.Replace("'", "''") + "';";
                    }
                    // CreateTable is used here to run the DELETE statement. Initialize then
                    // reloads, so the in-memory set matches the table.
                    sQLiteHelper.CreateTable(SCConstants.DB_NAME, query);
                    Initialize();
                    Logger.Endpoint.InfoFormat("Peripheral Device of {0} Row Deleted", deviceName);
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception From clearBlockedPeripheralDevices() : {0}", ex);
            }
            return clearPDevice;
        }

        /// <summary>
        /// Reloads from the database on every call. When nothing is stored, it returns a fresh
        /// empty set rather than the shared static one.
        /// </summary>
        public HashSet<string> GetPeripheralDevices()
        {
            try
            {
                Initialize();
                if (PeripheralDevices.Count == 0)
                {
                    Logger.Endpoint.InfoFormat("From getPeripheralDevices() : PeripheralDevices is null");
                    return new HashSet<string>();
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception From getPeripheralDevices() : {0}", ex);
            }
            return PeripheralDevices;
        }

        /// <summary>
        /// Stores every registry instance of a device model as its own row. For example,
        /// pDevInstPath USB\VID_1234&amp;PID_5678\ABC splits into USB, VID_1234&amp;PID_5678 and
        /// ABC. Subkeys under deviceRegistryPath\VID_1234&amp;PID_5678 then yield one row each,
        /// with the path USB\VID_1234&amp;PID_5678\&lt;SUBKEY upper-cased&gt;.
        /// </summary>
        public void UpdatePeripheralDevices(string pDevInstPath, string deviceRegistryPath, string deviceName)
        {
            try
            {
                List<string> insertQuery = new List<string>();
                // An exact path already in the set skips the whole model, including sibling
                // instances that may not yet be stored.
                if (!PeripheralDevices.Contains(pDevInstPath))
                {
                    char[] DevInstSeparator = { '\\' };
                    //Use the DevInstSeparator to split the paths
                    string[] DevInstSplitListForReg = pDevInstPath.Split(DevInstSeparator);

                    string query = null;
                    long BaseID = RemovableStorageProfile.UpdateDBUniqueId();
                    // Single quotes and percent signs are removed from the name rather than
                    // escaped. For example, Bob's 100% Pad is stored as Bobs 100 Pad.
                    deviceName = deviceName.Replace("'", string.Empty);
                    deviceName = deviceName.Replace("%", string.Empty);
                    // When the registry key is absent, SubKeysFromGpo returns null. Enumerating
                    // null throws, and the catch below logs it, so no rows are written.
                    foreach (string subKeyNames in new RegistryEdit().SubKeysFromGpo(pDevInstPath, DevInstSplitListForReg, deviceRegistryPath))
                    {

                        Logger.Endpoint.InfoFormat("Updating DB with PDevice SubKey : {0}", subKeyNames);
                        // The check uses the same upper-cased path format as the INSERT, so an
                        // instance already stored from an earlier call is not inserted twice.
                        if (!PeripheralDevices.Contains(DevInstSplitListForReg[0] + "\\" + DevInstSplitListForReg[1] + "\\" + subKeyNames.ToUpper()))
                        {

                            // Column order is id, type, name, path, NULL. BaseID++ uses the
                            // current value and then increments, so three new subkeys get ids
                            // BaseID, BaseID+1 and BaseID+2.
                            query = "INSERT INTO " + SCConstants.TABLE_NAME + " VALUES(" + BaseID++ + ", '" + DEVICE_TYPE + "', '" + deviceName + "', '" + DevInstSplitListForReg[0].Replace("'", "''") + "\\" + DevInstSplitListForReg[1].Replace("'", "''") + "\\" + subKeyNames.ToUpper().Replace("'", "''") + "', NULL);";

                            insertQuery.Add(query);
                        }
                    }
                    if (insertQuery.Count != 0)
                    {
                        // All new rows go to InsertData in one call. When every subkey is already
                        // known, the database is not touched.
                        sQLiteHelper.InsertData(SCConstants.DB_NAME, insertQuery);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception From updatePeripheralDevices() : {0}", ex);
            }
        }

        /// <summary>
        /// Loads the stored paths, then adds each id to BlockPDeviceIds only when rsProfileEnabled
        /// is true. Each ArrayList element is unboxed as long, so a boxed int throws
        /// InvalidCastException, which is logged and stops the remaining ids.
        /// </summary>
        public void ParsePeripheralDevices(ArrayList peripheralDeviceList, bool rsProfileEnabled)
        {
            try
            {
                //Below method initializes the global hashSet for using the device path 
                Initialize();

                //BlockPDeviceIds is a global hashSet that holds all the hardware id to block
                foreach (long blockDevice in peripheralDeviceList)
                {
                    if (rsProfileEnabled)
                    {
                        BlockPDeviceIds.Add(blockDevice);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception From blockPeripheralDevices() : {0}", ex);
            }
        }
        /// <summary>
        /// Disables every id in BlockPDeviceIds, then enables each of ids 1 to 3 that is absent.
        /// For example, {2} disables id 2 and enables ids 1 and 3.
        /// </summary>
        public void ExecutePeripheralDeviceActions()
        {
            try
            {
                //if Blockdevice ids are already available, BlockDeviceIds->hashSet
                if (BlockPDeviceIds != null && BlockPDeviceIds.Count != 0)
                {
                    foreach (long blockDevice in BlockPDeviceIds)
                    {
                        //WMI query, for the given block id
                        CallToWMIQuery(blockDevice, DEVICE_DISABLE);
                    }
                }
                // The fixed range 1 to 3 is the set of ids that can be re-enabled. CallToWMIQuery
                // ignores any id that matches no BTH, WIFI or CDROM value.
                for (int hardwareID = 1; hardwareID <= 3; hardwareID++)
                {
                    //IF HASH DOES NOT CONTAIN, UNBLOCK
                    if (!BlockPDeviceIds.Contains(hardwareID))
                    {
                        CallToWMIQuery(hardwareID, DEVICE_ENABLE);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception From blockPeripheralDevices() : {0}", ex);
            }
        }

        public PeripheralDevice()
        {
        }

        /// <summary>
        /// Maps a numeric id to its Device Manager category and forwards the action. Ids matching
        /// none of the three enum values do nothing.
        /// </summary>
        private void CallToWMIQuery(long deviceId, string action)
        {
            try
            {
                if (deviceId == (long)(SCConstants.PeripheralDevices.BTH))
                {
                    EndpointWMIQuery.Instance.WMIQueryForDeviceMgr(SCConstants.DEV_MGR_BLUETOOTH, action);
                }
                else if (deviceId == (long)(SCConstants.PeripheralDevices.WIFI))
                {
                    EndpointWMIQuery.Instance.WMIQueryForDeviceMgr(SCConstants.DEV_MGR_WIFI, action);
                }
                else if (deviceId == (long)(SCConstants.PeripheralDevices.CDROM))
                {
                    EndpointWMIQuery.Instance.WMIQueryForDeviceMgr(SCConstants.DEV_MGR_CDROM, action);
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception From callToWMIQuery() : {0}", ex);
            }
        }
    }
}
