namespace Utility.LocalPolicy.PolicyConstants
{
    /// <summary>
    /// Storage and peripheral control: the blocked-device table, device-manager descriptions (with
    /// the quotes and wildcards their WQL needs), RootTerminal verbs and the removable-storage
    /// policy keys.
    /// </summary>
    public class SCConstants
    {
        public const string DB_NAME = @"..\Endpoint\StorageControl.db";
        public const string TABLE_NAME = "drive_list";
        public const string DEVICE_ENABLE = GPOConstants.DEVICE_ENABLE;
        public const string DEVICE_DISABLE = GPOConstants.DEVICE_DISABLE;
        public const string DEVICE_RESTART = GPOConstants.DEVICE_RESTART;
        public const string DEV_MGR_DISK_DRIVE = GPOConstants.DEV_MGR_DISK_DRIVE;
        public const string DEV_MGR_BLUETOOTH = "'%Bluetooth%'";
        public const string DEV_MGR_CDROM = "'%CD-ROM%'";
        // Also the name of the wireless network interface.
        public const string DEV_MGR_WIFI = "Wi-Fi";
        public const string ALL_USB_BLOCKED = "All USB storage blocked";
        public const string BLOCKED_CONNECTED_ONLY = "Connected USB storage blocked";
        public const string REG_POLICIES = GPOConstants.REG_POLICIES;
        public const string REG_POLICIES_DENY_ALL = GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL;
        public const string REG_POLICIES_DENY_READ = @"Software\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";
        public const string REG_POLICIES_DENY_WRITE = REG_POLICIES_DENY_READ;
        public const string REG_POLICIES_DENY_EXECUTE = REG_POLICIES_DENY_READ;
        public const string USB_DENY_ALL = GPOConstants.USB_DENY_ALL;
        public const string USB_DENY_READ = "Deny_Read";
        public const string USB_DENY_WRITE = "Deny_Write";
        public const string USB_DENY_EXECUTE = "Deny_Execute";
        public const string REG_DINSTPATH_USB = @"SYSTEM\CurrentControlSet\Enum\USBSTOR";
        public const string REG_DINSTPATH_BTH = @"SYSTEM\CurrentControlSet\Enum\USB";
        public const string REG_DINSTPATH_WIFI = @"SYSTEM\CurrentControlSet\Enum\PCI";
        public const string REG_DINSTPATH_CDROM = @"SYSTEM\CurrentControlSet\Enum\SCSI";
        public const int USB_ENABLED_VALUE = 1;
        public const int USB_DISABLED_VALUE = 0;
        // RootTerminal's answer when the change needs a device restart (0 and 1 are success).
        public const int NEED_RESTART = 3;

        public enum PeripheralDevices
        {
            BTH = 1,
            WIFI = 2,
            CDROM = 3
        }
    }
}
