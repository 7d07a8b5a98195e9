using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.LocalPolicy;
using Utility.LocalPolicy.Policies;
using Utility.LocalPolicy.PolicyConstants;
using Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels;
using Utility.RootTerminal;
using Xunit;

namespace Security.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void USBActionsBlocksAndUnblocksAllRemovableStorage()
        {
            TestHost.UseTempInstall();
            USBActions usbActions = new USBActions();

            Assert.True(usbActions.BlockUsbRegEdit((int)GPOConstants.USB_ALLOW_BLOCK_STATUS.USB_BLOCK, GPOConstants.DEVICE_DISABLE, 1L));
            Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL, GPOConstants.USB_DENY_ALL, null));
            Assert.True(usbActions.CheckUSBBlocked());

            Assert.True(usbActions.BlockUsbRegEdit((int)GPOConstants.USB_ALLOW_BLOCK_STATUS.USB_ALLOW, GPOConstants.DEVICE_ENABLE, 2L));
            Assert.False(usbActions.CheckUSBBlocked());

            usbActions.DeleteAllRegistryPoliciesInit();
            Assert.Null(Registry.LocalMachine.OpenSubKey(GPOConstants.REG_UDUP_REMOV_STRG_POLICIES_DENY_ALL));
        }

        [Fact]
        public void SoftwareRestrictionPolicyAppliesAndDeletesPathAndHashRules()
        {
            SoftwareRestrictionPolicy policy = new SoftwareRestrictionPolicy();
            policy.DeleteSoftwareRestrictionPolicy();
            policy.CreateSoftwareRestrictionPolicy();
            SRPRule pathRule = new SRPRule(SRPRuleType.PATH, SRPRuleToDo.DISALLOWED, SRPSecurityLevel.DISALLOWED, "/opt/tools/blocked.exe");
            SRPRule hashRule = new SRPRule(SRPRuleType.HASH_MD5_SHA1, SRPRuleToDo.DISALLOWED, SRPSecurityLevel.DISALLOWED, "blocked.exe", "1,2,255", "7,8", 42L);
            Assert.True(policy.ApplyRule(pathRule));
            Assert.True(policy.ApplyRule(hashRule));
            policy.UpdateGroupPolicy();

            RegistryKey path = Registry.LocalMachine.OpenSubKey(pathRule.registryPath);
            Assert.StartsWith(@"Software\Policies\Microsoft\Windows\Safer\CodeIdentifiers\0\Paths\{", pathRule.registryPath);
            Assert.Equal("/opt/tools/blocked.exe", path.GetValue(SRPGPOConstants.ITEM_DATA));
            RegistryKey hash = Registry.LocalMachine.OpenSubKey(hashRule.registryPath);
            Assert.Equal(new byte[] { 1, 2, 255 }, hash.GetValue(SRPGPOConstants.ITEM_DATA));
            Assert.Equal(new byte[] { 7, 8 }, hash.OpenSubKey("SHA256").GetValue(SRPGPOConstants.ITEM_DATA));
            Assert.Equal(SRPGPOConstants.MD5HASH_ALG, hash.GetValue("HashAlg"));
            Assert.True(policy.isRulePresent(SRPRuleType.Path));

            policy.DeleteSoftwareRestrictionPolicy();
            Assert.Null(Registry.LocalMachine.OpenSubKey(pathRule.registryPath));
            Assert.Null(Registry.LocalMachine.OpenSubKey(hashRule.registryPath));
        }

        [Fact]
        public void JsonAPIKeepsNumbersLongNestedJsonAndDatesAsText()
        {
            Hashtable table = JsonAPI.JsonToHashtable("{\"n\":7,\"b\":true,\"o\":{\"x\":1},\"a\":[1,2],\"d\":\"2020-01-02T03:04:05\"}");
            Assert.IsType<long>(table["n"]);
            Assert.IsType<bool>(table["b"]);
            Assert.IsType<JObject>(table["o"]);
            Assert.IsType<JArray>(table["a"]);
            Assert.Equal("2020-01-02T03:04:05", table["d"]);
            Assert.IsType<JArray>(JsonAPI.JsonArrayToHashtableList("[{\"rows\":[1]}]")[0]["rows"]);
        }

        [Fact]
        public void FileAPIMutexWaitsForALockHeldByAnotherProcess()
        {
            string root = TestHost.UseTempInstall();
            string name = "Security.Tests.Lock." + Guid.NewGuid().ToString("N");
            Process holder = Process.Start(new ProcessStartInfo("flock", "\"" + Path.Combine(Path.GetTempPath(), name + ".lock") + "\" sleep 2") { UseShellExecute = false });
            System.Threading.Thread.Sleep(500);

            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(FileAPI.CreateOrOverwriteFileMutex(@"..\Endpoint\Conf\Profiles\p.txt", "{}", name));
            watch.Stop();
            holder.WaitForExit();

            Assert.True(watch.ElapsedMilliseconds > 1000, "took " + watch.ElapsedMilliseconds + " ms");
            Assert.Equal("{}", FileAPI.GetFileAsStringMutex(@"..\Endpoint\Conf\Profiles\p.txt", name));
        }

        [Fact]
        public void BlockedUsbDevicesAreKeptInTheSQLiteTable()
        {
            string root = TestHost.UseTempInstall();
            // Earlier tests in this process may have left devices in the static set.
            WMIQuery.Instance.ClearBlockedUSBDevices();
            WMIQuery.Instance.UpdateBlockedDevices(@"USBSTOR\DISK&VEN_X\1", "USBSTOR", 1L);
            WMIQuery.Initialize();
            Assert.Equal(1, WMIQuery.tableCount);
            Assert.True(File.Exists(Path.Combine(root, "Endpoint", "StorageControl.db")));

            string rows = SQLiteClient.SQLiteHelper.GetInstance.ReadData(SCConstants.DB_NAME, "SELECT * FROM " + SCConstants.TABLE_NAME + ";");
            JObject row = (JObject)JArray.Parse(rows)[0];
            Assert.Equal(WMIQuery.DEVICE_TYPE, (string)row["DEVICE_TYPE"]);
            Assert.Equal(@"USBSTOR\DISK&VEN_X\1", (string)row["DEVICE_INSTANCE_PATH"]);

            Assert.Single(WMIQuery.Instance.ClearBlockedUSBDevices());
            Assert.Equal("[]", SQLiteClient.SQLiteHelper.GetInstance.ReadData(SCConstants.DB_NAME, "SELECT * FROM " + SCConstants.TABLE_NAME + ";"));
        }
    }
}
