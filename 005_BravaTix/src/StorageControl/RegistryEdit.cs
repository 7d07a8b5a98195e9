/*
 * Writes USB removable-storage deny policies into the computer section of the local Group Policy
 * object, and reads device instance subkeys from HKEY_LOCAL_MACHINE. A single static
 * ComputerGroupPolicyObject, LocalGPO, is shared by every member, and each instance constructor
 * replaces it. GPOEditObject serialises all policy access. C# Monitor locks are reentrant, so a
 * public setter can hold the lock while calling RegEdit, which takes it again and calls
 * IsUSBRegPolicy, which takes it a third time. RegEdit either opens or creates the policy key,
 * writes the enabled or disabled value, then saves the GPO.
 */
using System;
using Utility.LocalPolicy.LocalPolicyImpl;
using Microsoft.Win32;
using Constants;
using BravaTix.Log;
using Utility.LocalPolicy.PolicyConstants;

namespace BravaTix.StorageControl
{
    class RegistryEdit : ComputerGroupPolicyObject
    {
        /// <summary>
        /// Shared by all instances and static methods; the most recently constructed RegistryEdit
        /// decides which object they use.
        /// </summary>
        static ComputerGroupPolicyObject LocalGPO = null;
        /// <summary>
        /// The lock around every read, write and save of LocalGPO. Nested acquisition by the same
        /// thread is allowed.
        /// </summary>
        private static object GPOEditObject = new object();
        private static object syncInstance = new object();


        /// <summary>
        /// Each construction assigns a new LocalGPO without taking GPOEditObject. If creation
        /// throws, the error is logged and the previous LocalGPO stays in place.
        /// </summary>
        public RegistryEdit() : base(null)
        {
            try
            {
                LocalGPO = new ComputerGroupPolicyObject(null);
            }
            catch (Exception ex)
            {
                Logger.Endpoint.Error("Exception while initializing ComputerGroupPolicyObject" + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Runs once per process, before the first instance is built or any static member is used.
        /// Any exception is logged and not rethrown.
        /// </summary>
        static RegistryEdit()
        {

            lock (GPOEditObject)
            {
                try
                {
                    LocalGPO.GetRootRegistryKey(GroupPolicySection.Computer).CreateSubKey(SCConstants.REG_POLICIES_DENY_ALL);
                    LocalGPO.Save();
                }
                catch (Exception ex)
                {
                    Logger.Endpoint.Error("Exception while initializing ComputerGroupPolicyObject" + " : " + ex.Message);
                }
            }
           
        }

        /**
         * Checks whether GPO path is accessible and check for registry key existance. 
         * Returns true if registry key exists, false if key doesn't exist or
         * when GPOPath(registry changes) are not accessible.
         */
        public static bool IsUSBRegPolicy(string regPolicyType)
        {
            // Returns false in three cases: the local GPO is not accessible, the key is missing,
            // or opening it throws. It returns true only when OpenSubKey returns a key.
            lock (GPOEditObject)
            {
                bool isSuccess = false;
                try
                {
                    if (GroupPolicyObject.IsLocalGpoAccessible)
                    {
                        // Opening with write access means a key that exists but cannot be written
                        // also reports false, through the catch.
                        RegistryKey registryKey = LocalGPO.GetRootRegistryKey(GroupPolicySection.Computer).OpenSubKey(regPolicyType, true);
                        if (registryKey == null)
                        {
                            isSuccess = false;
                        }
                        else
                        {
                            isSuccess = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Endpoint.ErrorFormat("Exception From isUSBRegPolicy() : {0}", ex);
                    isSuccess = false;
                }
                return isSuccess;
            }

        }

        /**
         * SubkeyFromGPO Method to retrieve the Subkeys from the DevInst path
         */
        public string[] SubKeysFromGpo(string name, string[] DevInstSplitListForReg, string registryPath)
        {
            // Uses the second path segment as the model key. For example, {USB, VID_1234&PID_5678,
            // ABC} opens registryPath\VID_1234&PID_5678, and its subkeys are the instance ids. It
            // returns null when the key is missing or opening it fails.
            string[] subKeyNames = null;
            try
            {
                //Using the Registry Key and subkeys
                RegistryKey subInstRegKey = Registry.LocalMachine.OpenSubKey(registryPath + "\\" + DevInstSplitListForReg[1]);
                //Checking to see if the key is null
                if (subInstRegKey != null)
                {
                    subKeyNames = subInstRegKey.GetSubKeyNames();
                    return subKeyNames;
                }
                else
                {
                    Logger.Endpoint.InfoFormat("RegKey is Null");
                }
            }
            catch (Exception 
                ex)
            {
                Logger.Endpoint.InfoFormat("Exception from Gpo in NotifyUsbEvents utility : {0}", ex);
            }
            return subKeyNames;
        }

        /**
         * Below method is used to Edit existing registry key, creating it if it is not existing.
         * 1 -> enable, any other value -> disable.
         * regPolicyType -> denyRead, denyWrite, denyExecute and denyAll,
         * regKey-> DenyRead,DenyWrite, DenyExecute and DenyAll.
         * Paths of local Group Policy changes which we are doing.
         */
        private static bool RegEdit(int value, string regPolicyType, string regKey)
        {
            // Returns true only after SetValue succeeds. The value 1 writes USB_ENABLED_VALUE, and
            // any other number, such as 0 or 2, writes USB_DISABLED_VALUE.
            lock (GPOEditObject)
            {
                bool isSuccess = false;
                // If the key already exists, it is reopened for writing. Otherwise the else branch
                // creates it, but only when the GPO is accessible.
                if (IsUSBRegPolicy(regPolicyType))
                {
                    RegistryKey registryKey = LocalGPO.GetRootRegistryKey(GroupPolicySection.Computer).OpenSubKey(regPolicyType, true);

                    try
                    {

                        if (value == 1)
                        {

                            registryKey.SetValue(regKey, SCConstants.USB_ENABLED_VALUE);
                            isSuccess = true;
                        }
                        else
                        {

                            registryKey.SetValue(regKey, SCConstants.USB_DISABLED_VALUE);
                            isSuccess = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Endpoint.InfoFormat("Error in setting registry values under : {0} Exception : {1}", regPolicyType, ex.Message);
                    }
                }
                else
                {
                    if (GroupPolicyObject.IsLocalGpoAccessible)
                    {
                        // using disposes the root key once the write is done; the GPO is saved
                        // afterwards, outside this block.
                        using (RegistryKey registryKey = LocalGPO.GetRootRegistryKey(GroupPolicySection.Computer))
                        {
                            RegistryKey subKey = null;
                            try
                            {
                                // If CreateSubKey throws, subKey stays null. The SetValue below
                                // then throws, the second catch logs it, and the method returns
                                // false.
                                subKey = registryKey.CreateSubKey(regPolicyType);
                            }
                            catch (Exception ex)
                            {
                                Logger.Endpoint.InfoFormat("Error in creating the registry path : {0} Exception : {1}", regPolicyType, ex.Message);
                            }

                            try
                            {
                                if (value == 1)
                                {
                                    subKey.SetValue(regKey, SCConstants.USB_ENABLED_VALUE);
                                    isSuccess = true;
                                }
                                else
                                {
                                    subKey.SetValue(regKey, SCConstants.USB_DISABLED_VALUE);
                                    isSuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Endpoint.InfoFormat("Error in Else Block while setting registry values under : {0} Exception : {1}", regPolicyType, ex.Message);
                            }
                        }
                    }
                }


                // Save runs on every path, including failed writes and an inaccessible GPO, while
                // the lock is still held.
                LocalGPO.Save();
                return isSuccess;
            }
        }


        /// <summary>
        /// The deny-all key serves as the signal. When it exists, the whole RemovableStorageDevices
        /// subtree under REG_POLICIES is deleted and the GPO saved; otherwise nothing changes.
        /// </summary>
        public void DeleteAllRegistryPoliciesInit()
        {
            try
            {
                lock (GPOEditObject)
                {

                    if (IsUSBRegPolicy(SCConstants.REG_POLICIES_DENY_ALL))
                    {
                        LocalGPO.GetRootRegistryKey(GroupPolicySection.Computer).OpenSubKey(SCConstants.REG_POLICIES, true).DeleteSubKeyTree("RemovableStorageDevices");
                        LocalGPO.Save();
                        Logger.Endpoint.InfoFormat("Registry entry reverted successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.ErrorFormat("Exception From DeleteAllRegistryPoliciesInit : {0}", ex);
            }
        }

        /// <summary>
        /// Each setter pairs a policy key with its value name and returns RegEdit's success flag.
        /// Taking the lock here as well is harmless because the lock is reentrant.
        /// </summary>
        public bool SetUSBDenyReadAccess(int value)
        {
            lock (GPOEditObject)
            {
                return RegEdit(value, SCConstants.REG_POLICIES_DENY_READ, SCConstants.USB_DENY_READ);
            }

        }

        public bool SetUSBDenyWriteAccess(int value)
        {
            lock (GPOEditObject)
            {
                return RegEdit(value, SCConstants.REG_POLICIES_DENY_WRITE, SCConstants.USB_DENY_WRITE);

            }

        }

        public bool SetUSBDenyExecuteAccess(int value)
        {
            lock (GPOEditObject)
            {
                return RegEdit(value, SCConstants.REG_POLICIES_DENY_EXECUTE, SCConstants.USB_DENY_EXECUTE);

            }

        }

        public bool SetUSBDenyAllAccess(int value)
        {
            lock (GPOEditObject)
            {
                return RegEdit(value, SCConstants.REG_POLICIES_DENY_ALL, SCConstants.USB_DENY_ALL);

            }
        }
    }
}
