/*
 * Blocks, allows and checks USB removable-storage access by writing a deny-all value in the
 * machine section of the local group policy, and can hand disk-drive blocking to a WMI helper. All
 * methods serialize on one static lock and share one static policy object, which each constructor
 * replaces. Blocking, checking and deleting each call IsUSBDeviceUtilPolicy first to learn whether
 * the deny-all key exists. They then open, create or delete that key and save the policy. After an
 * allow or block write, the device manager is refreshed through WMIQuery.
 */
using System;
using Utility.Log;
using Utility.RootTerminal;
using Microsoft.Win32;
using System.Management;

namespace Utility.LocalPolicy
{
     /// <summary>
    /// Class for deal all the USB Actions. eg. Prevent USB
    /// </summary>
    public class USBActions
    {
        /// <summary>
        /// This lock guards the shared policy object across threads. A C# lock is reentrant, so the
        /// public methods can call IsUSBDeviceUtilPolicy while already holding it.
        /// </summary>
        private static object gpoEdit = new object();
        private static LocalPolicyImpl.ComputerGroupPolicyObject LocalGPO = null;

        public USBActions()
        {
            lock (gpoEdit)
            {
                // Replacing the static object under the lock stops one thread from swapping it
                // while another method is in the middle of an edit.
                LocalGPO = new LocalPolicyImpl.ComputerGroupPolicyObject();
            }
        }

        /// <summary>
        /// to check RegistryKey is present or not
        /// if present then operate
        /// else not required
        /// </summary>
        /// <returns></returns>
       private static bool IsUSBDeviceUtilPolicy(int value)
        {
            lock (gpoEdit)
            {
                Logger.Common.InfoFormat("LocalGPO is accessible check : {0}", LocalPolicyImpl.GroupPolicyObject.IsLocalGpoAccessible);
                // Any value other than USB_BLOCK_ALL, or an inaccessible policy, returns false
                // without reading the registry. Every caller here passes USB_BLOCK_ALL.
                if (LocalPolicyImpl.GroupPolicyObject.IsLocalGpoAccessible && value == (int)GPOConstants.USBKeyPresentorNot.USB_BLOCK_ALL)
                {
                    try
                    {
                        RegistryKey rkAllFlags = LocalGPO.GetRootRegistryKey(LocalPolicyImpl.GroupPolicySection.Machine).OpenSubKey(GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL);
                        if (rkAllFlags == null)
                        {
                            return false;
                        }

                        return true;
                    }
                    catch (Exception e)
                    {
                        // Errors while opening the key are logged, and the key is then treated as
                        // absent.
                        Logger.Event.InfoFormat("Exception From USB_DENY_ALL : {0}", e);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// To disable USB access
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>

        public bool BlockUsbRegEdit(int value,string deviceType,long usbAction)
        {
            lock (gpoEdit)
            {
                bool retValue = false;
                Logger.Event.InfoFormat("Inside BlockUsbRegEdit() to Block USB RegVal : {0}", value);
                // Allow and block both write the given value into the same deny-all value, so that
                // value itself carries the state. USB_BLOCK_DISKDRIVE goes to WMI instead, and any
                // other value returns false with nothing changed.
                if (value.Equals((int)GPOConstants.USB_ALLOW_BLOCK_STATUS.USB_ALLOW) || value.Equals((int)GPOConstants.USB_ALLOW_BLOCK_STATUS.USB_BLOCK))
                {
                    if (IsUSBDeviceUtilPolicy((int)GPOConstants.USBKeyPresentorNot.USB_BLOCK_ALL))
                    {
                        // The key is opened writable (the second argument is true), which SetValue
                        // requires.
                        RegistryKey rkAll = LocalGPO.GetRootRegistryKey(LocalPolicyImpl.GroupPolicySection.Machine).OpenSubKey(GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL, true);

                        try
                        {
                            rkAll.SetValue(GPOConstants.USB_DENY_ALL, value);
                            retValue = true;
                        }
                        catch (Exception e)
                        {
                            Logger.Event.InfoFormat("Error in setting registry values under : " + GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL + " Exception : " + e.Message);
                            retValue = false;
                        }
                        LocalGPO.Save();
                    }
                    else if (LocalPolicyImpl.GroupPolicyObject.IsLocalGpoAccessible) //else section for create editor gpo
                    {
                        // When the key is missing, a fresh policy object creates it, writes the
                        // value and is saved separately from the shared object.
                        LocalPolicyImpl.ComputerGroupPolicyObject LocalGPOa = new LocalPolicyImpl.ComputerGroupPolicyObject();
                        using (RegistryKey rkLocalMachineGP = LocalGPOa.GetRootRegistryKey(LocalPolicyImpl.GroupPolicySection.Machine))
                        {
                            RegistryKey rkAll = null;
                            try
                            {
                                rkAll = rkLocalMachineGP.CreateSubKey(GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL);
                            }
                            catch (Exception e)
                            {
                                Logger.Event.InfoFormat("Error in creating the registry path" + GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL + " Exception : " + e.Message);
                                retValue = false;
                            }
                            try
                            {
                                rkAll.SetValue(GPOConstants.USB_DENY_ALL, value);
                                retValue = true;
                            }
                            catch (Exception e)
                            {
                                Logger.Event.InfoFormat("Error in setting registry values under : " + GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL + " Exception : " + e.Message);
                                retValue = false;
                            }
                        }
                        LocalGPOa.Save();
                    }
                    // This runs after either registry branch, even when the write failed, so the
                    // device manager reflects whatever the policy now holds.
                    WMIQuery.Instance.RefreshDeviceManager();
                }
                else if(value.Equals((int)GPOConstants.USB_ALLOW_BLOCK_STATUS.USB_BLOCK_DISKDRIVE))
                {
                        //if Device Manager is opening in other session then  Device Manager setting wont be applied initially,we are directly querying WMI
                        retValue = WMIQuery.Instance.WMIQueryForDeviceMgr(GPOConstants.DEV_MGR_DISK_DRIVE, deviceType,GPOConstants.USB_IS_BLOCK_RESTRICT_ALL, null);
                }
                return retValue;
            }
        }

        /// <summary>
        /// to check USB is blocked or allowed
        /// </summary>
        /// <returns></returns>
        public bool CheckUSBBlocked()
        {
            lock (gpoEdit)
            {
                bool retValue = false;
                Logger.Event.InfoFormat("Inside CheckUSBBlocked() to Read USB Registry...");

                if (IsUSBDeviceUtilPolicy((int)GPOConstants.USBKeyPresentorNot.USB_BLOCK_ALL)) //If USB Registry is in Policies
                {
                    RegistryKey rkAll = LocalGPO.GetRootRegistryKey(LocalPolicyImpl.GroupPolicySection.Machine).OpenSubKey(GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL, true);
                    try
                    {
                        // GetValue returns a DWORD boxed as an int, so Equals matches only a
                        // stored block status. A missing value makes GetValue return null, the
                        // call then throws, and the catch leaves the result false.
                        if (rkAll.GetValue(GPOConstants.USB_DENY_ALL).Equals((int)GPOConstants.USB_ALLOW_BLOCK_STATUS.USB_BLOCK))
                        {
                            retValue = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Event.InfoFormat("Error in setting registry values under : " + GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL + " Exception : " + e.Message);
                    }
                }
                // False means any of three things: an absent key, a stored value that is not a
                // block, or a read error.
                return retValue;
            }
        }


        public void DeleteAllRegistryPoliciesInit()
        {
            try
            {

                lock (gpoEdit)
                {
                    // Deletion runs only when the deny-all key exists, so a machine without that
                    // key is left untouched.
                    if (IsUSBDeviceUtilPolicy((int)GPOConstants.USBKeyPresentorNot.USB_BLOCK_ALL))
                    {
                        //Deletes the tree structure if exist.
                        RegistryKey rkLocalMachineGroupPolicy = LocalGPO.GetRootRegistryKey(LocalPolicyImpl.GroupPolicySection.Machine);
                        RegistryKey rkGpoSubPoliciesFolderRegKey = rkLocalMachineGroupPolicy.OpenSubKey(GPOConstants.REG_POLICIES, true);
                        // This removes the whole RemovableStorageDevices tree under the policies
                        // key. DeleteSubKeyTree throws if that subkey is missing, and the outer
                        // catch logs it.
                        rkGpoSubPoliciesFolderRegKey.DeleteSubKeyTree("RemovableStorageDevices");
                        LocalGPO.Save();
                        Logger.Common.InfoFormat("Registry entry reverted successfully.");
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception raised inside the lock ends up here; it is logged as an error
                // and not rethrown.
                Logger.Common.ErrorFormat("Exception From DeleteAllRegistryPoliciesInit : {0}", e);
            }
        }
    }
}
