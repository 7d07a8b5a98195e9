/*
 * Applies removable-storage profiles received as JSON and drives the native RootTerminal.dll
 * command that enables, disables or restarts a device instance. RSProfilesRegistryEntry resets the
 * BlockUSB and PeripheralDevice maps. It then feeds each profile's registry policies, selected USB
 * list and peripheral list to them with its enabled flag, runs their actions and refreshes the
 * device manager. CallRootTerminal is also called from EndpointWMIQuery; for an enable it looks up
 * stored instance paths through GetSubkeysOfDIPath. UpdateDBUniqueId keeps a static next-id
 * counter in step with the SQLite table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using BravaTix.Log;

using SQLiteClient;

using SCConstants = Utility.LocalPolicy.PolicyConstants.SCConstants;
using System.Management;
using Newtonsoft.Json.Linq;

using Utility.LocalPolicy;
using Utility.LocalPolicy.LocalPolicyImpl;


namespace BravaTix.StorageControl
{
    public class RemovableStorageProfile : Utility.LocalPolicy.LocalPolicyImpl.ComputerGroupPolicyObject
    {
        private static volatile RemovableStorageProfile inst = null;
        private static object syncInstance = new object();
        /// <summary>
        /// Next id for a row in the SQLite table; it starts at 1 and is raised only by
        /// UpdateDBUniqueId.
        /// </summary>
        private static long tableUniqueId = 1;

        public RemovableStorageProfile()
            : base(null)
        {
        }

        public static RemovableStorageProfile Instance
        {
            get
            {
                if (inst == null)
                {
                    lock (syncInstance)
                    {
                        if (inst == null)
                        {
                            inst = new RemovableStorageProfile();
                        }
                    }
                }
                return inst;
            }
        }

        public static long UpdateDBUniqueId()
        {
            try
            {
                // Reads the highest UNIQUE_USB_ID, aliased rowsCount, and sets the counter one
                // above it, so a top id of 41 gives 42.
                string query = "SELECT UNIQUE_USB_ID as rowsCount FROM " + SCConstants.TABLE_NAME + " ORDER BY UNIQUE_USB_ID desc limit 1;";
                string jsonData = sQLiteHelper.ReadData(SCConstants.DB_NAME, query);
                List<Hashtable> resultLst = Utility.JsonAPI.JsonArrayToHashtableList(jsonData);

                // An empty result is the two-character [], so the length test guards resultLst[0].
                // A top id of 0 also leaves the counter unchanged, and on any exception the
                // current value is returned.
                if (jsonData.Length > 2 && Convert.ToInt64(resultLst[0]["rowsCount"]) != 0)
                {
                    tableUniqueId = Convert.ToInt64(resultLst[0]["rowsCount"]) + 1;
                    Logger.Endpoint.InfoFormat("TableUniqueId Update Value : {0}", tableUniqueId);
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception from RemovableStorageProfile Static Block : {0}", ex);
            }
            return tableUniqueId;
        }

        static object DevicesToBlockList = new object();

        public static ArrayList RemovStrgProfiles = new ArrayList();
        private static SQLiteHelper sQLiteHelper = SQLiteHelper.GetInstance;

        //This method is used to get the DeviceInstancePath for the DeviceName as input.
        //used in this class only.
        private static ArrayList GetSubkeysOfDIPath(String deviceName)
        {
            ArrayList pDevList = new ArrayList();

            // Quotes and percent signs come from the WMI LIKE pattern form of the device type;
            // strDevName keeps hyphens and "Drive" for the substring match below, while temp also
            // drops them, and names Bluetooth by its key BTH, to match the keys in pDevices.
            String strDevName = deviceName.Replace("%", string.Empty);
            string temp = strDevName = strDevName.Replace("'", string.Empty);
            temp = temp.Replace("Bluetooth", "BTH");
            temp = temp.Replace("-", string.Empty);
            temp = temp.Replace("Drive", string.Empty);
            temp = temp.Replace(" ", string.Empty);
            Logger.Endpoint.InfoFormat("After tempDevice : {0} deviceName : {1}", temp, strDevName);

            try
            {
                // The fully normalized type, with BTH for Bluetooth, must be a known key in
                // pDevices. Only then are stored entries searched by the less-stripped name, so a
                // Bluetooth pattern checks BTH but collects entries whose DEVICE_NAME contains
                // Bluetooth.
                if (PeripheralDevice.pDevices.Contains(temp.ToUpper()))
                {
                    List<Hashtable> usbRegLst = PeripheralDevice.usbPDevInstPath;
                    for (int i = 0; i < usbRegLst.Count; i++)
                    {
                        Hashtable tempDevice = usbRegLst[i];
                        if (tempDevice["DEVICE_NAME"].ToString().Contains(strDevName))
                        {
                            pDevList.Add(tempDevice["DEVICE_INSTANCE_PATH"]);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception From getSubkeysOfDIPath : {0}", ex);
            }
            // An unknown type, no matching entries or an exception all give an empty list.
            return pDevList;
        }

        //This method makes a call to RootTerminal.dll to access the device in the requested mode.
        public static void CallRootTerminal(String DeviceInstancePath, string Operation, String deviceType)
        {
            try
            {
                int ret;
                // For an enable other than All, DeviceInstancePath is ignored. Each stored path
                // for the type is removed from both blocked lists before its enable command, so
                // later checks no longer treat it as blocked.
                if (Operation.Equals(SCConstants.DEVICE_ENABLE) && !deviceType.Equals("All"))
                {
                    foreach (string DIPath in GetSubkeysOfDIPath(deviceType))
                    {
                        BlockUSB.BlacklistedDevices.Remove(DIPath);
                        PeripheralDevice.PeripheralDevices.Remove(DIPath);
                        Logger.Endpoint.InfoFormat("Enable Instances : {0}", DIPath);
                        // The command line passed to the DLL reads RootTerminal.dll /r <operation>
                        // @<instance path>.
                        ret = ManagedCPPDll.RootTerminal(new StringBuilder("RootTerminal.dll /r " + Operation + " @" + DIPath));
                        Logger.Endpoint.InfoFormat("Return Value : {0}", ret);
                        // When the DLL reports that a restart is needed, a restart command follows
                        // for the same path.
                        if (ret.Equals(SCConstants.NEED_RESTART))
                        {
                            ret = ManagedCPPDll.RootTerminal(new StringBuilder("RootTerminal.dll /r restart @" + DIPath));
                            Logger.Endpoint.InfoFormat("Restart Required Return Enabled Value : {0}", ret);
                        }

                    }
                }
                else
                {
                    Logger.Endpoint.InfoFormat("Call RT Dll Operation : {0} DIPath : {1}", Operation, DeviceInstancePath);
                    ret = ManagedCPPDll.RootTerminal(new StringBuilder("RootTerminal.dll /r " + Operation + " @" + DeviceInstancePath));
                    Logger.Endpoint.InfoFormat("Return Value : {0}", ret);
                    // The restart follow-up is skipped when the operation was already restart, so
                    // that command is not issued twice.
                    if (ret.Equals(SCConstants.NEED_RESTART) && !Operation.Equals(SCConstants.DEVICE_RESTART))
                    {
                        ret = ManagedCPPDll.RootTerminal(new StringBuilder("RootTerminal.dll /r restart @" + DeviceInstancePath));
                        Logger.Endpoint.InfoFormat("Restart Required Return Disabled Value : {0}", ret);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception from RSProfilesRegistryEntry : {0}", ex);
            }

        }

        //This method transforms the storage profiles to in-memory datastructures for faster retrieval.
        public void RSProfilesRegistryEntry(String jsonStr)
        {
            Logger.Endpoint.InfoFormat("Inside RSProfilesRegistryEntry : {0}", jsonStr);
            // The whole profile list is replaced on each call.
            RemovStrgProfiles = Utility.JsonAPI.JsonToArrayList(jsonStr);

            try
            {
                // Both maps are reset before parsing, so only the profiles in this list contribute
                // actions.
                BlockUSB.Instance.InitializeMaps();
                PeripheralDevice.Instance.InitializeMaps();
                for (int index = 0; index < RemovStrgProfiles.Count; index++)
                {
                    Hashtable tempHT = Utility.JsonAPI.JsonToHashtable(RemovStrgProfiles[index].ToString());

                    ArrayList regPolicyList = Utility.JsonAPI.JsonToArrayList(tempHT["regPoliciesToBlock"].ToString());

                    ArrayList dnstPathList = new ArrayList();
                    // BlockSelectedUSBList is optional and defaults to an empty list.
                    // regPoliciesToBlock, PeripheralDevicesList and IS_ENABLED are required; a
                    // missing one throws, ends the loop and skips the action steps below.
                    if (tempHT.ContainsKey("BlockSelectedUSBList"))
                    {
                        dnstPathList = Utility.JsonAPI.JsonToArrayList(tempHT["BlockSelectedUSBList"].ToString());
                    }

                    ArrayList pDeviceList = Utility.JsonAPI.JsonToArrayList(tempHT["PeripheralDevicesList"].ToString());

                    // IS_ENABLED must be a boxed bool; it picks the flag passed to both parsers.
                    if ((bool)tempHT["IS_ENABLED"])
                    {
                        BlockUSB.Instance.ParseRegistryPolicies(regPolicyList, dnstPathList, true);
                        PeripheralDevice.Instance.ParsePeripheralDevices(pDeviceList, true);
                        try
                        {
                            // A plug-out notification failure is caught here, so the remaining
                            // profiles are still parsed.
                            EndpointNotifyUSBEvents.NotifyPluginPlugOut();
                        }
                        catch(Exception e) {
                            Logger.Endpoint.InfoFormat("Exception while NotifyPluginPlugOut : {0}", e.Message);
                        }
                    }
                    else if (!(bool)tempHT["IS_ENABLED"])
                    {
                        BlockUSB.Instance.ParseRegistryPolicies(regPolicyList, dnstPathList, false);
                        PeripheralDevice.Instance.ParsePeripheralDevices(pDeviceList, false);
                    }
                }

                // Actions run once, after every profile has been parsed into the maps, and then
                // the device manager is refreshed.
                BlockUSB.Instance.ExecuteRegistryPolicyActions();
                PeripheralDevice.Instance.ExecutePeripheralDeviceActions();
                Utility.RootTerminal.WMIQuery.Instance.RefreshDeviceManager();
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception from RSProfilesRegistryEntry : {0}", ex);
            }
        }
    }

}
