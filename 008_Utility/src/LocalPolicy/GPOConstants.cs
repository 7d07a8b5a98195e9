namespace Utility.LocalPolicy
{
    /// <summary>
    /// Removable-storage group policy keys and the device-manager verbs of RootTerminal. The verbs
    /// and the disk-drive description equal their twins in PolicyConstants.SCConstants.
    /// </summary>
    public static class GPOConstants
    {
        public const string DEVICE_ENABLE = "enable";
        public const string DEVICE_DISABLE = "disable";
        public const string DEVICE_RESTART = "restart";
        // Placed into WQL as is, so it carries its quotes.
        public const string DEV_MGR_DISK_DRIVE = "'Disk drive'";
        public const string REG_POLICIES = @"Software\Policies\Microsoft\Windows";
        public const string REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL = @"Software\Policies\Microsoft\Windows\RemovableStorageDevices";
        public const string USB_DENY_ALL = "Deny_All";
        public const long USB_IS_BLOCK_RESTRICT_ALL = 1L;
        public const long USB_IS_BLOCK_RESTRICT_CONNECTED = 2L;

        public enum USBKeyPresentorNot
        {
            USB_BLOCK_ALL = 1
        }

        public enum USB_ALLOW_BLOCK_STATUS
        {
            USB_ALLOW = 0,
            USB_BLOCK = 1,
            USB_BLOCK_DISKDRIVE = 2
        }
    }
}
