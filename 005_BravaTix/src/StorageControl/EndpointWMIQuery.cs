/*
 * Finds the device-manager entries for one peripheral type through WMI and enables or disables
 * them. WMIQueryForDeviceMgr builds a query from the device type, first resolving a Wi-Fi adapter
 * to its PnP description. For each DeviceID it calls RemovableStorageProfile.CallRootTerminal and
 * records or clears the path in PeripheralDevice's blocked list. One lazily created instance is
 * shared, and the static guid carries the Wi-Fi adapter id from one call to the next.
 */
using System;
using System.Net.NetworkInformation;
using System.Management;

using Utility.LocalPolicy;
using Utility.LocalPolicy.PolicyConstants;
using BravaTix.Log;

namespace BravaTix.StorageControl
{
    class EndpointWMIQuery
    {
        /// <summary>
        /// volatile plus the second null check inside the lock keeps concurrent first calls from
        /// creating two instances.
        /// </summary>
        private static volatile EndpointWMIQuery inst = null;
        private static object syncInstance = new object();

        public static EndpointWMIQuery Instance
        {
            get
            {
                if (inst == null)
                {
                    lock (syncInstance)
                    {
                        if (inst == null)
                        {
                            inst = new EndpointWMIQuery();
                        }
                    }
                }
                return inst;
            }
        }

        /// <summary>
        /// Only a Wi-Fi disable refreshes this id; other Wi-Fi calls, such as an enable, reuse the
        /// adapter found by the last disable.
        /// </summary>
        public static Guid guid = new Guid();

        //Queries Win32_PnPEntity Object for Peripheral Devices like Bluetooth, 
        //WiFi Adapter inserted in the user system.
        public void WMIQueryForDeviceMgr(String deviceType, string Operation)
        {
            SelectQuery selectQuery = null;

            try
            {
                Logger.Endpoint.InfoFormat("DeviceType : {0} Operation : {1}", deviceType, Operation);
                // The Bluetooth, CD-ROM and fallback queries splice deviceType in as it stands, so
                // it must already carry its own quotes and, for LIKE, its % wildcards.
                if (deviceType.Equals(SCConstants.DEV_MGR_BLUETOOTH))
                {
                    selectQuery = new SelectQuery("SELECT DeviceID FROM Win32_PnPEntity where Description like " + deviceType);
                }
                else if (deviceType.Equals(SCConstants.DEV_MGR_WIFI))
                {
                    if (Operation.Equals(SCConstants.DEVICE_DISABLE))
                    {
                        foreach (NetworkInterface neti in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            // Matches a wireless interface whose name equals the Wi-Fi type
                            // constant; if several match, the last one wins. A malformed Id makes
                            // the Guid constructor throw, and the catch below then ends the call.
                            if (neti.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && neti.Name.Equals(SCConstants.DEV_MGR_WIFI))
                            {
                                guid = new Guid(neti.Id.ToLower());
                            }
                        }
                    }
                    // Guid's default string has no braces, so they are added here to match the
                    // braced form stored in Win32_NetworkAdapter.GUID.
                    var searcher2 = new ManagementObjectSearcher(
                        new SelectQuery("SELECT Name FROM Win32_NetworkAdapter where GUID='{" + guid + "}'"));

                    foreach (ManagementObject queryObj in searcher2.Get())
                    {
                        string name = queryObj.GetPropertyValue("Name").ToString();
                        // Backslashes and single quotes are escaped so the adapter name stays one
                        // WQL string literal. The loop keeps the query built from the first
                        // non-empty name.
                        selectQuery = new SelectQuery("SELECT DeviceID FROM Win32_PnPEntity where Description='" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                        if (name.Length != 0)
                            break;
                    }

                }
                else if (deviceType.Equals(SCConstants.DEV_MGR_CDROM))
                {
                    // CD-ROM drives are read from Win32_CDROMDrive rather than Win32_PnPEntity,
                    // but their DeviceID is read the same way below.
                    selectQuery = new SelectQuery("SELECT DeviceID FROM Win32_CDROMDrive where Description like " + deviceType);
                }
                else
                {
                    selectQuery = new SelectQuery("SELECT DeviceID FROM Win32_PnPEntity where Description=" + deviceType);
                }

                var searcher = new ManagementObjectSearcher(selectQuery);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    String DeviceInstancePath = queryObj.GetPropertyValue("DeviceID").ToString();
                    String blockDeviceTypeString = deviceType;
                    Logger.Endpoint.InfoFormat("DeviceInsertedEvent DINSTPATH : {0} ", DeviceInstancePath);

                    if (deviceType.Equals(SCConstants.DEV_MGR_BLUETOOTH))
                    {
                        // Only USB-attached Bluetooth devices, whose instance path names USB, VID
                        // and PID, are acted on; others are skipped.
                        if (DeviceInstancePath.Contains("USB") && DeviceInstancePath.Contains("VID") && DeviceInstancePath.Contains("PID"))
                        {
                            // A path already on the blocked list is not disabled again; it is
                            // recorded only on its first disable. Enables run below.
                            if (!PeripheralDevice.PeripheralDevices.Contains(DeviceInstancePath) && !Operation.Equals(SCConstants.DEVICE_ENABLE))
                            {
                                RemovableStorageProfile.CallRootTerminal(DeviceInstancePath, Operation, deviceType);
                                if (Operation.Equals(SCConstants.DEVICE_DISABLE))
                                {
                                    PeripheralDevice.Instance.UpdatePeripheralDevices(DeviceInstancePath, SCConstants.REG_DINSTPATH_BTH, deviceType);
                                }

                            }


                            // For an enable, CallRootTerminal ignores this path and enables every
                            // stored path for the type. The quotes and % of the LIKE pattern are
                            // then stripped so the plain type name matches the stored blocked
                            // entries.
                            if (Operation.Equals(SCConstants.DEVICE_ENABLE))
                            {
                                RemovableStorageProfile.CallRootTerminal(DeviceInstancePath, Operation, deviceType);
                                blockDeviceTypeString = blockDeviceTypeString.Replace("'", string.Empty);
                                blockDeviceTypeString = blockDeviceTypeString.Replace("%", string.Empty);
                                PeripheralDevice.Instance.ClearBlockedPeripheralDevices(blockDeviceTypeString, DeviceInstancePath);
                            }
                        }

                    }
                    else if (deviceType.Equals(SCConstants.DEV_MGR_WIFI) || deviceType.Equals(SCConstants.DEV_MGR_CDROM))
                    {
                        // Unlike Bluetooth, Wi-Fi and CD-ROM paths need no USB filter, and a path
                        // not yet listed is sent to CallRootTerminal with any operation, an enable
                        // included.
                        if (!PeripheralDevice.PeripheralDevices.Contains(DeviceInstancePath))
                        {
                            RemovableStorageProfile.CallRootTerminal(DeviceInstancePath, Operation, deviceType);
                            if (Operation.Equals(SCConstants.DEVICE_DISABLE))
                            {
                                if (deviceType.Equals(SCConstants.DEV_MGR_WIFI))
                                {
                                    PeripheralDevice.Instance.UpdatePeripheralDevices(DeviceInstancePath, SCConstants.REG_DINSTPATH_WIFI, deviceType);
                                }
                                else if (deviceType.Equals(SCConstants.DEV_MGR_CDROM))
                                {
                                    PeripheralDevice.Instance.UpdatePeripheralDevices(DeviceInstancePath, SCConstants.REG_DINSTPATH_CDROM, deviceType);
                                }
                            }
                        }

                        // Enable runs for listed and unlisted paths alike, then clears the type's
                        // blocked entries as for Bluetooth.
                        if (Operation.Equals(SCConstants.DEVICE_ENABLE))
                        {
                            RemovableStorageProfile.CallRootTerminal(DeviceInstancePath, Operation, deviceType);
                            blockDeviceTypeString = blockDeviceTypeString.Replace("'", string.Empty);
                            blockDeviceTypeString = blockDeviceTypeString.Replace("%", string.Empty);
                            PeripheralDevice.Instance.ClearBlockedPeripheralDevices(blockDeviceTypeString, DeviceInstancePath);
                        }

                    }
                    else
                    {
                        // Reached for each result of the fallback query; those devices are only
                        // logged.
                        Logger.Endpoint.InfoFormat("Peripheral Device doesn't exists...");
                    }

                }
            }
            catch (Exception ex)
            {
                // A failed query or command ends the call and is logged at info level, not
                // rethrown.
                Logger.Endpoint.InfoFormat("Exception from WMIQueryForDeviceMgr : {0}", ex);
            }

        }
    }
}
