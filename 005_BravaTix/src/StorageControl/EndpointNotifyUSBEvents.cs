/*
 * Watches WMI for devices being plugged in and removed, and disables newly seen devices whose
 * instance paths are on a block list. NotifyPluginPlugOut starts one of two watcher pairs, chosen
 * by isBlockRestrictAll at the moment it runs. When that flag is true, it watches volume change
 * events. When it is false, it watches polled creation and deletion events on Win32_PnPDevice. On
 * a PnP arrival, DeviceInsertedEvent reloads the shared static sets DeviceList and
 * peripheralDeviceList from BlockUSB and PeripheralDevice, then reads the event's TargetInstance
 * to pick Wi-Fi, Bluetooth or disk drive. WMIQueryForParticularDeviceType then lists the present
 * devices of that kind and has RemovableStorageProfile.CallRootTerminal disable every listed
 * match. Call SetBlockRestrictAll before NotifyPluginPlugOut, because the watcher choice depends
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Collections;

using Constants;
using BravaTix.StorageControl;
using SQLiteClient;
using Utility.LocalPolicy.PolicyConstants;
using Utility.RootTerminal;
using System.Net.NetworkInformation;

namespace BravaTix.StorageControl
{
    class EndpointNotifyUSBEvents
    {
        /// <summary>
        /// Blocked device instance paths. DeviceInsertedEvent replaces the whole set on every PnP
        /// arrival, and the disk-drive branch of WMIQueryForParticularDeviceType reads it.
        /// </summary>
        static HashSet<string> DeviceList = new HashSet<string>();
        /// <summary>
        /// Peripheral instance paths loaded from the database. They are refreshed together with
        /// DeviceList and consulted only for the Bluetooth and Wi-Fi branches.
        /// </summary>
        static HashSet<string> peripheralDeviceList = new HashSet<string>();

        /// <summary>
        /// Read in two places: by NotifyPluginPlugOut, to choose which watchers to start, and by
        /// USBAlertDeviceInsertedEvent, at each volume arrival.
        /// </summary>
        private static bool isBlockRestrictAll = false;
        private static bool isBlockRestrictConnected = false;

        public const long DICS_ENABLE = 1;
        public const long DICS_DISABLE = 2;

        /// <summary>
        /// Static fields keep the started watchers referenced while they listen. Each call to
        /// NotifyPluginPlugOut overwrites them with a new started pair.
        /// </summary>
        static ManagementEventWatcher pluggedInWatcher;
        static ManagementEventWatcher pluggedOutWatcher;

        static WqlEventQuery pluggedInQuery;
        static WqlEventQuery pluggedOutQuery;

        private static RemovableStorageProfile removableStorageProfile = new RemovableStorageProfile();
        static SQLiteHelper sQLiteHelper = SQLiteHelper.GetInstance;

        public static void SetBlockRestrictAll(bool actionValue)
        {
            isBlockRestrictAll = actionValue;
        }

        public static void SetBlockRestrictOnlyConnected(bool actionValue)
        {
            isBlockRestrictConnected = actionValue;
        }

        /// <summary>
        /// Builds a Win32_PnPEntity query for one device type, walks the returned DeviceIDs and
        /// disables matches. A disk drive is disabled when its DeviceID is in DeviceList. Bluetooth
        /// needs a USB VID/PID path that is also in peripheralDeviceList. Wi-Fi needs only
        /// peripheralDeviceList membership. Any exception is logged at info level and swallowed, so
        /// the caller never sees a failure.
        /// </summary>
        private static void WMIQueryForParticularDeviceType(string deviceType)
        {
            try
            {
                // The whole body depends on DeviceList being non-null. This includes the Bluetooth
                // and Wi-Fi branches, even though they only consult peripheralDeviceList.
                if (DeviceList != null)
                {
                    SelectQuery query = new SelectQuery();

                    #region QueryGeneration
                    if (deviceType.Equals(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_BLUETOOTH))
                    {
                        // The type string is appended verbatim after LIKE. Any WQL quoting or
                        // wildcard the query needs must already be part of DEV_MGR_BLUETOOTH's
                        // value.
                        query.QueryString = "SELECT DeviceID FROM Win32_PnPEntity where Description like " + deviceType;
                    }
                    else if (deviceType.Equals(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_WIFI))
                    {
                        // Wi-Fi is resolved in three hops: the wireless interface whose connection
                        // name equals DEV_MGR_WIFI, then its GUID to Win32_NetworkAdapter.Name,
                        // then that name matched against Win32_PnPEntity.Description.
                        System.Guid strAdapterId = new System.Guid();
                        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
                                networkInterface.Name.Equals(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_WIFI))
                            {
                                // If several interfaces match, the last one enumerated wins. The
                                // lower-cased Id is parsed back into a Guid, which normalises its
                                // text form for the next query.
                                strAdapterId = new System.Guid(networkInterface.Id.ToLower());
                            }
                        }

                        // Guid.ToString() uses the default format without braces. Braces are added
                        // because Win32_NetworkAdapter.GUID stores the braced form, as in
                        // {xxxxxxxx-...}.
                        SelectQuery groupNameQuery = new SelectQuery("SELECT Name FROM Win32_NetworkAdapter where GUID='" +
                             "{" + strAdapterId + "}" +
                            "'");

                        string Wlan_Name;
                        ManagementObjectSearcher searchNet = new ManagementObjectSearcher(groupNameQuery);

                        // Each returned adapter replaces query, so the last one decides. If none
                        // is returned, query keeps the empty SelectQuery created at the top.
                        foreach (ManagementObject obj in searchNet.Get())
                        {
                            Wlan_Name = obj.GetPropertyValue("Name").ToString();
                            // Backslashes and single quotes are escaped for a WQL string literal.
                            // For example, the adapter name A\B's becomes 'A\\B\'s'.
                            query = new SelectQuery("SELECT DeviceID FROM Win32_PnPEntity where Description='" + Wlan_Name.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                        }
                    }
                    else
                    {
                        // Disk drives and any other type use plain equality with the raw constant,
                        // so the constant itself has to supply the quotes.
                        query.QueryString = "SELECT DeviceID FROM Win32_PnPEntity where Description=" + deviceType;
                    }
                    #endregion

                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

                    #region DevicePathChecking
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // Win32_PnPEntity.DeviceID is the device instance path. That is the form
                        // stored in both lists, so it is compared directly.
                        string dinstPath = queryObj.GetPropertyValue("DeviceID").ToString();

                        Utility.Log.Logger.Common.InfoFormat("EndpointDeviceInsertedEvent DINSTPATH : {0} ", dinstPath);

                        //Compare DINSTPATH with the blocked device paths
                        if (DeviceList.Contains(dinstPath) && deviceType.Equals(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_DISK_DRIVE))
                        {
                            // Only a disk-drive scan disables devices found in DeviceList. Another
                            // type whose path happens to be in DeviceList falls through to the
                            // branches below.
                            RemovableStorageProfile.CallRootTerminal(dinstPath, Utility.LocalPolicy.PolicyConstants.SCConstants.DEVICE_DISABLE, deviceType);
                        }
                        else if (deviceType.Equals(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_BLUETOOTH))
                        {
                            // All four conditions must hold. A listed Bluetooth entry whose
                            // instance path lacks USB, VID or PID, such as an internal enumerator
                            // node, is left enabled.
                            if (dinstPath.Contains("USB") && dinstPath.Contains("VID") && dinstPath.Contains("PID") && peripheralDeviceList.Contains(dinstPath))
                            {
                                RemovableStorageProfile.CallRootTerminal(dinstPath, Utility.LocalPolicy.PolicyConstants.SCConstants.DEVICE_DISABLE, deviceType);
                            }
                        }
                        else if (deviceType.Equals(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_WIFI))
                        {
                            // Wi-Fi has no path-shape test: any present adapter entry whose
                            // DeviceID is in peripheralDeviceList is disabled.
                            if(peripheralDeviceList.Contains(dinstPath))
                            {
                                RemovableStorageProfile.CallRootTerminal(dinstPath, Utility.LocalPolicy.PolicyConstants.SCConstants.DEVICE_DISABLE, deviceType);
                            }
                        }
                    }
                    #endregion
                }

            }
            catch (Exception ex)
            {
                Utility.Log.Logger.Common.InfoFormat("Exception From WMIQueryForParticularDeviceType : {0}", ex);
            }
        }
        /// <summary>
        /// Runs on a WMI delivery thread for each Win32_PnPDevice creation. Both lists are reloaded
        /// from the database first, so block-list edits made since startup take effect on the next
        /// arrival without restarting the watchers.
        /// </summary>
        private static void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            DeviceList = BlockUSB.Instance.GetBlackListedDevices();
            peripheralDeviceList = PeripheralDevice.Instance.GetPeripheralDevices();

            Utility.Log.Logger.Common.InfoFormat("EndpointDeviceInsertedEvent");
            Utility.Log.Logger.Common.InfoFormat("DeviceList :{0} peripheralDeviceList : {1}", Utility.JsonAPI.ObjectToJsonString(DeviceList), Utility.JsonAPI.ObjectToJsonString(peripheralDeviceList));

            try
            {
                // The OR means one non-null list is enough to proceed.
                // WMIQueryForParticularDeviceType still applies its own DeviceList check.
                if (DeviceList != null || peripheralDeviceList != null)
                {
                    foreach (PropertyData pd in ((ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value).Properties.Cast<PropertyData>().ToList())
                    {

                        // Win32_PnPDevice carries the reference properties SystemElement and
                        // SameElement, and both arrive as WMI object path strings. A non-string
                        // value would throw here and end the loop through the catch below.
                        string eventString = (string)pd.Value;

                        //if system element contains wifi or bth 
                        if (pd.Name.Equals("SystemElement") && eventString.Contains("Win32_PnPEntity")
                            && eventString.Contains("WIFI"))
                        {
                            // The tests are ordered. A SystemElement path containing both WIFI and
                            // BTH triggers only the Wi-Fi scan, because the else-if stops at the
                            // first match.
                            WMIQueryForParticularDeviceType(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_WIFI);
                        }
                        else if (pd.Name.Equals("SystemElement") && eventString.Contains("Win32_PnPEntity")
                            && eventString.Contains("BTH"))
                        {
                            WMIQueryForParticularDeviceType(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_BLUETOOTH);
                        }
                        //check same element contains diske drive entry, block the device
                        else if (pd.Name.Equals("SameElement") && eventString.Contains("Win32_DiskDrive"))
                        {
                            // SameElement naming Win32_DiskDrive marks the new device as a disk.
                            // The scan that follows covers every present disk drive, so any
                            // blocked disk still attached is disabled too, not just the new one.
                            WMIQueryForParticularDeviceType(Utility.LocalPolicy.PolicyConstants.SCConstants.DEV_MGR_DISK_DRIVE);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.Log.Logger.Common.InfoFormat("exe exception: {0}", ex);
            }
        }

        /// <summary>
        /// Only logs each property of the removed Win32_PnPDevice; nothing is re-enabled or updated
        /// here. A property whose Value is null makes ToString throw, which ends the loop and is
        /// logged.
        /// </summary>
        private static void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            Utility.Log.Logger.Common.InfoFormat("EndpointDeviceRemovedEvent");

            try
            {
                foreach (PropertyData pd in ((ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value).Properties.Cast<PropertyData>().ToList())
                {
                    Utility.Log.Logger.Common.InfoFormat("{0}={1}", pd.Name.ToString(), pd.Value.ToString());
                }
            }
            catch (Exception ex)
            {
                Utility.Log.Logger.Common.InfoFormat("Exception from USBAlertDeviceRemovedEvent 2 : {0}", ex);
            }
        }

        /// <summary>
        /// Handles Win32_VolumeChangeEvent with EventType 2, a device arrival. Values are passed to
        /// the formatter without ToString, so null properties log as empty instead of throwing.
        /// </summary>
        private static void USBAlertDeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            Utility.Log.Logger.Common.InfoFormat("USBAlertDeviceInsertedEvent");

            // A volume change event carries its own properties (DriveName, EventType), not a
            // TargetInstance; some of them, such as its security descriptor, may be null.
            foreach (PropertyData pd in e.NewEvent.Properties.Cast<PropertyData>().ToList())
            {
                Utility.Log.Logger.Common.InfoFormat("Name : {0} Value : {1}" ,pd.Name.ToString(), pd.Value);
            }

            // The flag is read again at event time. If it is cleared after the watchers started,
            // arrivals are still logged, but disk drives are no longer disabled.
            if (isBlockRestrictAll)
            {
                Utility.Log.Logger.Common.InfoFormat("Inside IsBlockRestrictAll(TRUE)..");
                WMIQuery.Instance.WMIQueryForDeviceMgr(Utility.LocalPolicy.GPOConstants.DEV_MGR_DISK_DRIVE,
                 Utility.LocalPolicy.GPOConstants.DEVICE_DISABLE, Utility.LocalPolicy.GPOConstants.USB_IS_BLOCK_RESTRICT_ALL, null);
            }
        }

        /// <summary>
        /// Handles Win32_VolumeChangeEvent with EventType 3, a device removal. The sleep blocks
        /// this WMI delivery thread for five seconds before anything else runs.
        /// </summary>
        private static void USBAlertDeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            String RemovedDriveLetter;

            Utility.Log.Logger.Common.InfoFormat("USBAlertDeviceRemovedEvent");
            //Below is used to prevent the usb storage device removed before fetching the removed instance path
            Thread.Sleep(5000);
            try
            {
                // WMIQuery sets RemovedDIPath outside this class. A null value throws on Length,
                // and that is logged by the first catch without skipping the drive-name logging
                // below.
                string removedInstPath = WMIQuery.RemovedDIPath;

                if (removedInstPath.Length != 0)
                {
                    // Single quotes in the path are doubled for the SQLite literal. For example,
                    // O'Brien becomes O''Brien inside DEVICE_INSTANCE_PATH='...'.
                    String query = "SELECT * from " + SCConstants.TABLE_NAME + " WHERE DEVICE_TYPE='" + WMIQuery.DEVICE_TYPE + "' and DEVICE_INSTANCE_PATH='" + removedInstPath.Replace("'", "''") + "';";

                    String readDataValues = sQLiteHelper.ReadData(SCConstants.DB_NAME, query);

                    Hashtable dataRow = Utility.JsonAPI.JsonToHashtable(readDataValues);
                }
            }
            catch (Exception ex)
            {
                Utility.Log.Logger.Common.InfoFormat("Exception from RemovedDIPath : {0}", ex);
            }

            try
            {
                // DriveName holds the volume's drive letter, such as E:. Any other property of the
                // event is skipped.
                foreach (PropertyData pd in e.NewEvent.Properties)
                {
                    if (pd.Name == "DriveName")
                    {
                        RemovedDriveLetter = pd.Value.ToString();
                        Utility.Log.Logger.Common.InfoFormat("USB Device: {0} removed", RemovedDriveLetter);
                    }
                }

            }
            catch (Exception ex)
            {
                Utility.Log.Logger.Common.InfoFormat("Exception from USBAlertDeviceRemovedEvent 1 : {0}", ex);
            }

        }

        /// <summary>
        /// Starts exactly one watcher pair. Volume change events are delivered without a polling
        /// interval. The __Instance events use WITHIN 2, so WMI polls about every two seconds and a
        /// device can be noticed up to roughly two seconds after it appears.
        /// </summary>
        public static void NotifyPluginPlugOut()
        {
            if (isBlockRestrictAll)
            {
                Utility.Log.Logger.Common.InfoFormat("Inside Win32_VolumeChangeEvent ...");

                pluggedInQuery = new WqlEventQuery();
                // In Win32_VolumeChangeEvent, EventType 2 means device arrival and 3 means device
                // removal. That is why the two watchers differ only in this filter.
                pluggedInQuery.QueryString = "SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2";
                pluggedInWatcher = new ManagementEventWatcher(pluggedInQuery);
                pluggedInWatcher.EventArrived += new EventArrivedEventHandler(USBAlertDeviceInsertedEvent);
                // Start begins asynchronous delivery. Handlers run on WMI threads rather than the
                // caller's, so the static lists and flags are read from those threads.
                pluggedInWatcher.Start();

                pluggedOutQuery = new WqlEventQuery();
                pluggedOutQuery.QueryString = "SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 3";
                pluggedOutWatcher = new ManagementEventWatcher(pluggedOutQuery);
                pluggedOutWatcher.EventArrived += new EventArrivedEventHandler(USBAlertDeviceRemovedEvent);
                pluggedOutWatcher.Start();
            }
            else
            {
                Utility.Log.Logger.Common.InfoFormat("Inside Win32_PnPDevice ...");

                pluggedInQuery = new WqlEventQuery();
                // Win32_PnPDevice links each PnP entity to its class-specific object, so this one
                // query sees Wi-Fi, Bluetooth and disk arrivals alike.
                pluggedInQuery.QueryString = "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPDevice'";
                pluggedInWatcher = new ManagementEventWatcher(pluggedInQuery);
                pluggedInWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
                pluggedInWatcher.Start();

                pluggedOutQuery = new WqlEventQuery();
                pluggedOutQuery.QueryString = "SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPDevice'";
                pluggedOutWatcher = new ManagementEventWatcher(pluggedOutQuery);
                pluggedOutWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
                pluggedOutWatcher.Start();
            }

        }

    }


}
