using System;
using Constants;
using System.Collections;
using System.Linq;
using BravaTix.Log;

namespace BravaTix.Common
{
    class FeatureManager
    {
        private static Hashtable featureStatusMap = new Hashtable();

        /// <summary>
        /// Re-enables every device the two Clear calls report as blocked, then removes the registry
        /// policies. Any exception stops the remaining steps and is logged only at Info level.
        /// </summary>
        public static void RevertRemovableStorageConfigurations()
        {
            Logger.Endpoint.InfoFormat("Inside revertAllConfigurationsInEndpoint");

            try
            {
                // A new process has not read the blocked devices from the database yet; reading
                // them first makes the Clear calls below hand back every device blocked earlier.
                StorageControl.PeripheralDevice.Instance.GetPeripheralDevices();
                StorageControl.BlockUSB.Instance.GetBlackListedDevices();

                //Get all the blocked Peripheral devices
                ArrayList blockedPeripheralDevicesList = new ArrayList(StorageControl.PeripheralDevice.Instance.ClearBlockedPeripheralDevices("All", null).ToArray());
                foreach (string key in blockedPeripheralDevicesList)
                {
                    StorageControl.RemovableStorageProfile.CallRootTerminal(key, Utility.LocalPolicy.PolicyConstants.SCConstants.DEVICE_ENABLE, "All");
                }

                // Get all the blocked USB devices
                ArrayList blockedUsbDevicesList = new ArrayList(StorageControl.BlockUSB.Instance.ClearBlockedUSBDevices("All", null).ToArray());
                foreach (string key in blockedUsbDevicesList)
                {
                    StorageControl.RemovableStorageProfile.CallRootTerminal(key, Utility.LocalPolicy.PolicyConstants.SCConstants.DEVICE_ENABLE, "All");
                }


                // RevertAll the configurations in registry.
                StorageControl.RegistryEdit reg = new StorageControl.RegistryEdit();
                reg.DeleteAllRegistryPoliciesInit();
            }
            catch (Exception ex)
            {
                Logger.Endpoint.InfoFormat("Exception from revertAllConf : {0}", ex);
            }

        }

        /// <summary>
        /// The group policy refresh follows the delete so the removal takes effect. Exceptions go
        /// to the caller.
        /// </summary>
        public static void RevertSRP()
        {
            Utility.LocalPolicy.Policies.SoftwareRestrictionPolicy SWR = new Utility.LocalPolicy.Policies.SoftwareRestrictionPolicy();
            SWR.DeleteSoftwareRestrictionPolicy();
            SWR.UpdateGroupPolicy();
        }
    }
}
