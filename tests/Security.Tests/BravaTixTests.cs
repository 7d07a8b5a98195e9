using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BravaTix.Common;
using BravaTix.Communication;
using BravaTix.Schedule;
using Constants;
using Microsoft.Win32;
using Scheduler;
using Utility.Ipc;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One BravaTix started by its Main against a test server whose endpoint configuration blocks
    /// all removable storage and one program.
    /// </summary>
    public class BravaTixFixture : IDisposable
    {
        public readonly string Root;
        public readonly TestServer Server = new TestServer();

        public const string Storage = "[{\"profileId\":1,\"IS_ENABLED\":true,\"regPoliciesToBlock\":[4],\"PeripheralDevicesList\":[]}]";

        public static string Configuration(bool enabled, string storageControl, string extra = "")
        {
            return "{\"IsEndpointEnabled\":" + (enabled ? "true" : "false") + extra + ","
                + "\"profileTypeMap\":{\"21\":{\"id\":1,\"name\":\"FileSystem\"},\"22\":{\"id\":3,\"name\":\"Printer\"},\"23\":{\"id\":5,\"name\":\"email\"}},\"incidentTypeMap\":{},"
                + "\"sharesList\":[{\"SHARE_ID\":2,\"LOCATION\":\"D:\\\\Data\",\"LOCAL_PATH\":\"D:\\\\Data\",\"IS_SHARE\":true}],"
                + "\"profiles\":[{\"profileId\":21,\"profileName\":\"files\"},{\"profileId\":23,\"profileName\":\"mails\"},"
                + "{\"profileId\":22,\"profileName\":\"printers\",\"includeRuleSet\":[{\"rule\":{\"RULE_VARIABLE_NAME\":\"PrinterName\"},\"condition\":{\"OBJECT_ID\":3},\"value\":\"HP\"}],"
                + "\"excludeRuleSet\":[{\"rule\":{\"RULE_VARIABLE_NAME\":\"TotalPages\"},\"condition\":{\"OBJECT_ID\":10},\"value\":\"100\"}]}],"
                + "\"incidents\":[],\"fileCopy\":[{\"fileCopyProfile_Id\":7,\"method\":2}],\"storageControl\":" + storageControl + ","
                + "\"blockexecutablerules\":[{\"BLOCK_TYPE\":\"PATH\",\"PATH\":\"C:\\\\Tools\\\\bad.exe\",\"APPLICATION_NAME\":\"bad\"},"
                + "{\"BLOCK_TYPE\":\"HASH\",\"APPLICATION_NAME\":\"evil.exe\",\"MD5_HASH_STRING\":\"1,2,3\",\"SHA_HASH_STRING\":\"4,5\",\"SIZE\":\"10\"}]}";
        }

        public BravaTixFixture()
        {
            Root = TestHost.UseTempInstall("BravaTix.exe", "DataSecurityPlusAgent.exe");
            File.Copy(Path.Combine(TestHost.RepoRoot, "install", "conf", "AddinData.xml"), Path.Combine(Root, "conf", "AddinData.xml"));
            Directory.CreateDirectory(Path.Combine(Root, "wmi"));
            Environment.SetEnvironmentVariable("SECURITY_WMI_PATH", Path.Combine(Root, "wmi"));
            Environment.SetEnvironmentVariable("ROOTTERMINAL_STATE", Path.Combine(Root, "devices.txt"));
            Environment.SetEnvironmentVariable("PRINTER_SPOOL", Path.Combine(Root, "printspool"));
            Server.Register();
            Server.Answers["configuration/agentData/endpointConfiguration"] = Configuration(true, Storage);
            typeof(ConfigurationManager).Assembly.GetType("BravaTix.AgentMain")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }

        public void Dispose()
        {
            Server.Dispose();
            TestHost.ReleaseReceiver(typeof(IpcMessengerChannel));
        }
    }

    public class BravaTixTests : IClassFixture<BravaTixFixture>
    {
        private const string Policies = @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Windows\RemovableStorageDevices";
        private const string PathRules = @"Software\Policies\Microsoft\Windows\Safer\CodeIdentifiers\0\Paths";
        private const string HashRules = @"Software\Policies\Microsoft\Windows\Safer\CodeIdentifiers\0\Hashes";
        private readonly BravaTixFixture endpoint;

        public BravaTixTests(BravaTixFixture endpoint)
        {
            this.endpoint = endpoint;
            Environment.CurrentDirectory = Path.Combine(endpoint.Root, "bin");
        }

        private static void Send(string text, IpcNotifType notif)
        {
            Assert.Equal(IPCDispatchResult.Success, TestHost.Send("BravaTix", text, notif, IpcMessageType.AsyncStringMessage));
        }

        private static string[] RuleValues(string rulesKey, string valueName)
        {
            RegistryKey rules = Registry.LocalMachine.OpenSubKey(rulesKey);
            return rules == null ? new string[0] : rules.GetSubKeyNames().Select(name => Convert.ToString(rules.OpenSubKey(name).GetValue(valueName))).ToArray();
        }

        private string Devices()
        {
            string file = Path.Combine(endpoint.Root, "devices.txt");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Applies a configuration as the server's answer does, pushed over IPC.
        /// </summary>
        private void Apply(string configuration)
        {
            Send(configuration, IpcNotifType.IpcOpPolicyStatus);
        }

        [Fact]
        public void EndpointConfigurationIsFetchedAtStartAndWrittenForTheAgent()
        {
            Assert.Contains(endpoint.Server.RequestsTo("configuration/agentData/endpointConfiguration"), body => body.Contains("\"GET_CONF\""));
            Assert.True(TestHost.WaitFor(() => Equals(1, Registry.GetValue(Policies, "Deny_All", null))));
            Assert.True(File.Exists(Path.Combine(endpoint.Root, "Endpoint", "Conf", "Shares", "ConfiguredShares.txt")));
            Assert.True(File.Exists(Path.Combine(endpoint.Root, "Endpoint", "Conf", "PreventionPolicies", "FileCopy", "FileCopyProfile_7.txt")));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(endpoint.Root, "Endpoint", "Conf", "Profiles", "FileSystemAuditProfiles")));
            Assert.True(ConfigurationManager.profileRuleSetMap.ContainsKey(22));

            System.Diagnostics.Process agent = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "IpcPeer.exe receive FAPAgent")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            try
            {
                Assert.Equal("ready", TestHost.ReadLine(agent));
                Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage));
                Assert.StartsWith((int)IpcNotifType.CLIPBOARD_EP_NOTIFY + "|", TestHost.ReadLine(agent));
            }
            finally
            {
                agent.Kill();
            }
        }

        [Fact]
        public void DisablingTheEndpointRevertsItsPolicies()
        {
            Assert.True(TestHost.WaitFor(() => Equals(1, Registry.GetValue(Policies, "Deny_All", null))));
            Apply(BravaTixFixture.Configuration(false, BravaTixFixture.Storage));
            Assert.True(TestHost.WaitFor(() => Registry.GetValue(Policies, "Deny_All", null) == null && RuleValues(PathRules, "ItemData").Length == 0));
            Assert.Equal("False", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "IsEndpointEnabled", null));

            Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage));
            Assert.True(TestHost.WaitFor(() => Equals(1, Registry.GetValue(Policies, "Deny_All", null))));
        }

        private static BravaTix.EventValidation.Event PrintJob(string printer, long pages)
        {
            return new BravaTix.EventValidation.Event(new Hashtable { { "PrinterName", printer }, { "TotalPages", (int)pages } });
        }

        [Fact]
        public void PrinterRulesIncludeByNameAndExcludeByPageCount()
        {
            Hashtable ruleSet = (Hashtable)ConfigurationManager.profileRuleSetMap[22];
            Assert.True(ConfigurationManager.ValidateRuleSetMap(ruleSet, PrintJob("HP LaserJet", 5), true));
            Assert.False(ConfigurationManager.ValidateRuleSetMap(ruleSet, PrintJob("Canon", 5), true));
            Assert.False(ConfigurationManager.ValidateRuleSetMap(ruleSet, PrintJob("HP LaserJet", 500), true));

            // Within the last 24 hours, against event times in Unix seconds.
            BravaTix.EventValidation.Rule recent = new BravaTix.EventValidation.Rule("{\"rule\":{\"RULE_VARIABLE_NAME\":\"CreationTime\"},\"condition\":{\"OBJECT_ID\":15},\"value\":{\"INPUT\":1,\"PERIOD\":{\"VALUE\":24}}}");
            long now = Utility.Helpers.TimeUtil.CurrentTimeSeconds();
            Assert.True(recent.validateEvent(new BravaTix.EventValidation.Event(new Hashtable { { "CreationTime", now - 60 } })));
            Assert.False(recent.validateEvent(new BravaTix.EventValidation.Event(new Hashtable { { "CreationTime", now - 3 * 86400 } })));
            // Greater and lesser than compare the times as numbers.
            BravaTix.EventValidation.Rule written = new BravaTix.EventValidation.Rule("{\"rule\":{\"RULE_VARIABLE_NAME\":\"LastWriteTime\"},\"condition\":{\"OBJECT_ID\":10},\"value\":{\"INPUT\":1,\"PERIOD\":{\"VALUE\":24}}}");
            Assert.True(written.validateEvent(new BravaTix.EventValidation.Event(new Hashtable { { "LastWriteTime", now - 60 } })));
            BravaTix.EventValidation.Rule read = new BravaTix.EventValidation.Rule("{\"rule\":{\"RULE_VARIABLE_NAME\":\"LastAccessTime\"},\"condition\":{\"OBJECT_ID\":12},\"value\":{\"INPUT\":1,\"PERIOD\":{\"VALUE\":24}}}");
            Assert.True(read.validateEvent(new BravaTix.EventValidation.Event(new Hashtable { { "LastAccessTime", now - 3 * 86400 } })));

            // A removed file has size 0.
            BravaTix.EventValidation.Rule small = new BravaTix.EventValidation.Rule("{\"rule\":{\"RULE_VARIABLE_NAME\":\"FileSize\"},\"condition\":{\"OBJECT_ID\":12},\"value\":5}");
            Assert.True(small.validateEvent(new BravaTix.EventValidation.Event(new Hashtable { { "OldSharePath", Path.Combine(endpoint.Root, "removed.docx") }, { "IsDirectory", false } })));
        }

        private List<string> EndpointReports()
        {
            return endpoint.Server.RequestsTo("tabs/agentData/endpointData");
        }

        /// <summary>
        /// A print job as the spooler stand-in takes it: a file renamed into the spool folder.
        /// </summary>
        private void WritePrintJob(string job)
        {
            string spool = Path.Combine(endpoint.Root, "printspool");
            Directory.CreateDirectory(spool);
            string file = Path.Combine(spool, Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, job + "\nmachine=PC1\nport=USB001\nuser=alice\nnotify=alice\npages=5\nbytes=1000\ntime=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
            File.Move(file, file + ".job");
        }

        [Fact]
        public void PrintJobsOfAMatchingPrinterAreAudited()
        {
            WritePrintJob("printer=HP LaserJet\ndocument=q4-report.pdf");
            WritePrintJob("printer=Canon\ndocument=menu.pdf");
            Assert.True(TestHost.WaitFor(() => EndpointReports().Any(body => body.Contains("\"Printer\"") && body.Contains("q4-report.pdf"))));
            Assert.DoesNotContain(EndpointReports(), body => body.Contains("menu.pdf"));
        }

        [Fact]
        public void PrintJobsAreDumpedWhileTheServerIsDownAndSentWhenItIsBack()
        {
            FapDataStore.Update("{\"Port\":\"" + TestServer.FreePort() + "\"}");
            try
            {
                WritePrintJob("printer=HP LaserJet\ndocument=offline-draft.pdf");
                // The failed post marks the channel down; the job is then only in the dump.
                Assert.True(TestHost.WaitFor(() => !Messenger.Out.IsChannelAlive));
            }
            finally
            {
                FapDataStore.Update("{\"Port\":\"" + endpoint.Server.Port + "\"}");
            }
            new FsAliveCheckTaskCb().TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
            Assert.True(TestHost.WaitFor(() => EndpointReports().Any(body => body.Contains("offline-draft.pdf"))));
        }

        [Fact]
        public void ClassificationEventsArePostedAndOutlookItemsGetAMailId()
        {
            Send("[{\"FileName\":\"C:\\\\Data\\\\plan.docx\",\"ClassificationId\":\"2\"}]", IpcNotifType.IpcOpFileMetaData);
            Send("{\"AppName\":\"Outlook\",\"audit\":[{\"Subject\":\"Quarterly numbers\"}],\"incident\":[]}", IpcNotifType.IpcOpAddingClassification);
            Func<JObject[]> events = () => EndpointReports().Select(JObject.Parse).Where(report => (string)report["Report_Data"]["ProfileType"] == "Classification")
                .SelectMany(report => report["Report_Data"]["ProfileEvent"] ?? new JArray()).Cast<JObject>().ToArray();
            Assert.True(TestHost.WaitFor(() => events().Length == 2));
            Assert.Equal("plan.docx", Path.GetFileName(((string)events().Single(e => e["FileName"] != null)["FileName"]).Replace('\\', '/')));
            JObject mail = events().Single(e => e["Subject"] != null);
            Assert.NotNull((string)mail["MailUniqueId"]);
            Assert.Equal(5, (int)mail["PROFILETYPE_ID"]);
        }

        [Fact]
        public void EmailProfilesReplaceTheOutlookAddInsProfiles()
        {
            string profiles = Constants.FapPath.COMMON_APP_DATA + @"Conf\Profiles\AuditProfiles\";
            Directory.CreateDirectory(profiles);
            File.WriteAllText(profiles + "AuditProfile_9.txt", "{}");
            // The copy reads the Endpoint folder beside the base directory, which in the program is
            // the working directory's parent and here is the tests' folder.
            string link = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Endpoint"));
            new Mono.Unix.UnixSymbolicLinkInfo(link).CreateSymbolicLinkTo(Path.Combine(endpoint.Root, "Endpoint"));
            try
            {
                Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage));
                // The profile is read once its copy is written whole.
                Assert.True(TestHost.WaitFor(() => !File.Exists(profiles + "AuditProfile_9.txt") && TestHost.LogText(profiles + "AuditProfile_23.txt").TrimEnd().EndsWith("}")));
                Assert.Equal("mails", (string)JObject.Parse(TestHost.LogText(profiles + "AuditProfile_23.txt"))["profileName"]);
            }
            finally
            {
                File.Delete(link);
                Directory.Delete(profiles, true);
            }
        }

        [Fact]
        public void StorageControlBlocksAccessBlacklistsDrivesDisablesBluetoothAndRestoresTheDrives()
        {
            // The device inventory: the drive and the radio as the registry lists them.
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USBSTOR\DISK&VEN_X\1");
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0A12&PID_0001\5");
            File.WriteAllText(Path.Combine(endpoint.Root, "wmi", "Win32_PnPEntity.json"), "[{\"DeviceID\":\"USB\\\\VID_0A12&PID_0001\\\\5\",\"Description\":\"Generic Bluetooth Radio\"}]");
            string blocking = "[{\"profileId\":2,\"IS_ENABLED\":true,\"regPoliciesToBlock\":[1,2,5],\"BlockSelectedUSBList\":[\"USBSTOR\\\\DISK&VEN_X\\\\1\"],\"PeripheralDevicesList\":[1]}]";
            try
            {
                Apply(BravaTixFixture.Configuration(true, blocking));
                Assert.True(TestHost.WaitFor(() => Devices().Contains("USBSTOR\\DISK&VEN_X\\1\tdisable") && Devices().Contains("USB\\VID_0A12&PID_0001\\5\tdisable")));
                Assert.Equal(1, Registry.GetValue(Policies + @"\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "Deny_Read", null));
                Assert.Equal(1, Registry.GetValue(Policies + @"\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "Deny_Write", null));

                Apply(BravaTixFixture.Configuration(true, blocking.Replace("\"IS_ENABLED\":true", "\"IS_ENABLED\":false")));
                Assert.True(TestHost.WaitFor(() => Devices().Contains("USBSTOR\\DISK&VEN_X\\1\tenable")));
                Assert.True(TestHost.WaitFor(() => Equals(0, Registry.GetValue(Policies + @"\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "Deny_Read", null))));
            }
            finally
            {
                Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage));
            }
        }

        [Fact]
        public void UsbIncidentFromTheAgentBlocksDrivesPluggedInAfterIt()
        {
            File.WriteAllText(Path.Combine(endpoint.Root, "wmi", "Win32_PnPEntity.json"), "[{\"DeviceID\":\"USBSTOR\\\\DISK&VEN_Y\\\\7\",\"Description\":\"Disk drive\"}]");
            Send("{\"usbBlockRestrict\":true}", IpcNotifType.IpcOpUSBResponse);
            // The drive is plugged in again until the watchers the response starts have seen it.
            Assert.True(TestHost.WaitFor(() =>
            {
                File.WriteAllText(Path.Combine(endpoint.Root, "wmi", Guid.NewGuid().ToString("N") + ".event.json"), "{\"__CLASS\":\"Win32_VolumeChangeEvent\",\"EventType\":2,\"DriveName\":\"F:\",\"SECURITY_DESCRIPTOR\":null}");
                return Devices().Contains("USBSTOR\\DISK&VEN_Y\\7\tdisable");
            }));

            // The server's unblock enables the drive again and lets storage profiles apply.
            Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage, ",\"usbUnBlockStatus\":true,\"usbAction\":1"));
            Assert.True(TestHost.WaitFor(() => Devices().Contains("USBSTOR\\DISK&VEN_Y\\7\tenable")));
        }

        [Fact]
        public void TheServersUnblockOfOneDriveLeavesTheOtherBlocked()
        {
            File.WriteAllText(Path.Combine(endpoint.Root, "wmi", "Win32_PnPEntity.json"), "[{\"DeviceID\":\"USBSTOR\\\\DISK&VEN_A\\\\1\",\"Description\":\"Disk drive\"},{\"DeviceID\":\"USBSTOR\\\\DISK&VEN_B\\\\2\",\"Description\":\"Disk drive\"}]");
            File.AppendAllText(Path.Combine(endpoint.Root, "devices.txt"), "USBSTOR\\DISK&VEN_A\\1\tdisable\nUSBSTOR\\DISK&VEN_B\\2\tdisable\n");
            try
            {
                Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage, ",\"usbUnBlockStatus\":true,\"usbAction\":2,\"DeviceInstance\":\"USBSTOR\\\\DISK&VEN_A\\\\1\""));
                Assert.True(TestHost.WaitFor(() => Devices().Contains("USBSTOR\\DISK&VEN_A\\1\tenable")));
                Assert.True(TestHost.WaitFor(() => endpoint.Server.RequestsTo("tabs/agentData/endpointUSBResponseData").Any(body => body.Contains("UnBlocked"))));
                Assert.Contains("USBSTOR\\DISK&VEN_B\\2\tdisable", Devices());
            }
            finally
            {
                Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage, ",\"usbUnBlockStatus\":true,\"usbAction\":1"));
            }
        }

        [Fact]
        public void ServerUsbRequestsAreAnswered()
        {
            Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage, ",\"usbUnBlockStatus\":true,\"usbAction\":1,\"usbBlockStatus\":true"));
            Assert.True(TestHost.WaitFor(() => endpoint.Server.RequestsTo("tabs/agentData/endpointUSBResponseData").Count == 1 && endpoint.Server.RequestsTo("tabs/agentData/endpointUSBBlockStatus").Count == 1));
            Assert.Contains("UnBlocked", endpoint.Server.RequestsTo("tabs/agentData/endpointUSBResponseData")[0]);
            Assert.Contains(endpoint.Server.RequestsTo("tabs/agentData/endpointUSBBlockStatus")[0], new[] { "true", "false" });
        }

        [Fact]
        public void BlockedApplicationsBecomePathAndHashRules()
        {
            Assert.True(TestHost.WaitFor(() => RuleValues(PathRules, "ItemData").Contains(@"C:\Tools\bad.exe")));
            Assert.Contains("evil.exe", RuleValues(HashRules, "FriendlyName"));
        }

        [Fact]
        public void ServerSettingsFromTheMasterRewriteTheRegistryAndTheChannel()
        {
            using (TestServer moved = new TestServer())
            {
                Send("{\"ServerName\":\"localhost\",\"Port\":\"" + moved.Port + "\"}", IpcNotifType.INFO_FROM_JALRENOR_MASTER_ENC_DATA);
                Assert.True(TestHost.WaitFor(() => moved.Port.ToString().Equals(FapDataStore.Get("Port"))));
                Assert.Equal(moved.Port.ToString(), Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "Port", null));
                ConfigurationManager.GetEndpointConfiguration();
                Assert.Single(moved.RequestsTo("configuration/agentData/endpointConfiguration"));
            }
            Send("{\"Port\":\"" + endpoint.Server.Port + "\"}", IpcNotifType.IpcOpSetProperty);
            Assert.True(TestHost.WaitFor(() => endpoint.Server.Port.ToString().Equals(FapDataStore.Get("Port"))));
        }

        [Fact]
        public void ChannelFallsBackAndTheConfigurationIsFetchedWhenTheServerIsBack()
        {
            int deadPort = TestServer.FreePort();
            FapDataStore.Update("{\"Port\":\"" + deadPort + "\"}");
            FapDataStore.preferredName = "ServerName";
            ConfigurationManager.GetEndpointConfiguration();
            Assert.False(Messenger.Out.IsChannelAlive);
            Assert.Equal(ScheduleTaskState.Enabled, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));
            using (TestServer back = new TestServer(deadPort))
            {
                back.Answers["configuration/agentData/endpointConfiguration"] = endpoint.Server.Answers["configuration/agentData/endpointConfiguration"];
                new FsAliveCheckTaskCb().TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
                Assert.True(Messenger.Out.IsChannelAlive);
                Assert.Equal(ScheduleTaskState.NotCreated, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));
                Assert.Single(back.RequestsTo("configuration/agentData/endpointConfiguration"));
            }
            FapDataStore.Update("{\"Port\":\"" + endpoint.Server.Port + "\"}");
        }

        [Fact]
        public void UninstallRevertsSoftwareRestrictionAndStoragePolicies()
        {
            Assert.True(TestHost.WaitFor(() => Equals(1, Registry.GetValue(Policies, "Deny_All", null)) && RuleValues(PathRules, "ItemData").Length > 0));
            // The classify verb installed at start runs ContextHandler on the file.
            Assert.EndsWith("ContextHandler.exe\" \"%1\"", (string)Registry.ClassesRoot.OpenSubKey(@"*\shell\FileClassification\command").GetValue(""));
            typeof(ConfigurationManager).Assembly.GetType("BravaTix.AgentMain")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "Uninstall" } });
            Assert.True(TestHost.WaitFor(() => Registry.GetValue(Policies, "Deny_All", null) == null && RuleValues(PathRules, "ItemData").Length == 0));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"*\shell\FileClassification"));
            Apply(BravaTixFixture.Configuration(true, BravaTixFixture.Storage));
            Assert.True(TestHost.WaitFor(() => Equals(1, Registry.GetValue(Policies, "Deny_All", null))));
        }
    }

    public class BravaTixUninstallTests
    {
        [Fact]
        public void UninstallInANewProcessEnablesTheDrivesBlockedEarlierAndRemovesThePolicies()
        {
            using (TestServer server = new TestServer())
            {
                server.Answers["configuration/agentData/endpointConfiguration"] = BravaTixFixture.Configuration(true, "[{\"profileId\":2,\"IS_ENABLED\":true,\"regPoliciesToBlock\":[1,5],\"BlockSelectedUSBList\":[\"USBSTOR\\\\DISK&VEN_X\\\\1\"],\"PeripheralDevicesList\":[]}]");
                string root = TestHost.InstallProgram("BravaTix.exe", server.Port, false);
                File.Copy(Path.Combine(TestHost.RepoRoot, "install", "conf", "AddinData.xml"), Path.Combine(root, "conf", "AddinData.xml"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataSecurityPlusAgent.exe"), Path.Combine(root, "bin", "DataSecurityPlusAgent.exe"));
                Directory.CreateDirectory(Path.Combine(root, "wmi"));
                File.WriteAllText(Path.Combine(root, "wmi", "Win32_PnPEntity.json"), "[{\"DeviceID\":\"USBSTOR\\\\DISK&VEN_X\\\\1\",\"Description\":\"Disk drive\"}]");
                Directory.CreateDirectory(Path.Combine(root, "registry", "LocalMachine", "system", "currentcontrolset", "enum", "usbstor", "disk&ven_x", "1"));
                string devices = Path.Combine(root, "devices", "state.txt");
                string policies = Path.Combine(root, "registry", "LocalMachine", "software", "policies", "microsoft", "windows", "removablestoragedevices", "values.xml");
                System.Diagnostics.Process bravaTix = TestHost.Start(root, "BravaTix.exe");
                try
                {
                    Assert.True(TestHost.WaitFor(() => File.Exists(devices) && File.ReadAllText(devices).Contains("\tdisable") && File.Exists(policies) && File.ReadAllText(policies).Contains("Deny_All")));
                }
                finally
                {
                    bravaTix.Kill();
                }
                Assert.True(TestHost.Start(root, "BravaTix.exe", "Uninstall").WaitForExit(20000));
                Assert.Equal("USBSTOR\\DISK&VEN_X\\1\tenable\n", File.ReadAllText(devices));
                Assert.DoesNotContain("Deny_All", File.Exists(policies) ? File.ReadAllText(policies) : "");
            }
        }
    }
}
