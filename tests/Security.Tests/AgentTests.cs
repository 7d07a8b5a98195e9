using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Common;
using Agent.Communication;
using Agent.Native;
using Agent.Reports;
using Agent.Reports.Exclude;
using Agent.Reports.Incident;
using Agent.Schedule;
using Agent.StartUp;
using Agent.UI;
using Constants;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Scheduler;
using Utility.Ipc;
using Utility.ProcessMonitor;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One Agent started in server mode, as its Main starts it, against a test server.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        public readonly string Root;
        public readonly TestServer Server = new TestServer();

        public static string Profile(long id, string name)
        {
            return "{\"REPORTPROFILE_ID\":" + id + ",\"REPORTPROFILE_NAME\":\"" + name + "\",\"PROFILE_TYPE\":0,\"SERVER_ID\":1,\"IS_ENABLED\":true,\"ALL_SHARES\":true,\"includeRuleList\":[],\"excludeRuleList\":[]}";
        }

        internal static string ExtensionRule(string extension)
        {
            return "[{\"rule\":{\"RULE_VARIABLE_NAME\":\"FileTypeExtension\"},\"condition\":{\"OBJECT_ID\":1},\"value\":\"" + extension + "\"}]";
        }

        // Three xlsx changes by one user within a minute alert; two pptx changes from any source
        // within a minute are an incident that blocks USB storage.
        internal static readonly string AlertProfile = "{\"REPORTPROFILE_ID\":31,\"REPORTPROFILE_NAME\":\"Spreadsheet burst\",\"PROFILE_TYPE\":1,\"SERVER_ID\":1,\"IS_ENABLED\":true,\"ALL_SHARES\":true,\"includeRuleList\":" + ExtensionRule("xlsx") + ",\"excludeRuleList\":[],"
            + "\"AlertConfigurations\":{\"SEVERITY\":2,\"THRESHOLD\":{\"IS_THRESHOLD_ENABLED\":true,\"SOURCE_TYPE\":0,\"THRESH_COUNT\":3,\"TIME_INTERVAL\":1}}}";
        private static readonly string IncidentProfile = "{\"REPORTPROFILE_ID\":41,\"REPORTPROFILE_NAME\":\"Slides leak\",\"PROFILE_TYPE\":2,\"SERVER_ID\":1,\"IS_ENABLED\":true,\"ALL_SHARES\":true,\"includeRuleList\":" + ExtensionRule("pptx") + ",\"excludeRuleList\":[],"
            + "\"incidentName\":\"Slides leak\",\"hasThreshold\":true,\"threshold\":{\"source\":{\"OBJECT_ID\":2},\"noOfEvents\":2,\"minutes\":1},\"response\":{\"isBlockRestrictAll\":true,\"isBlockRestrictConnected\":false}}";

        public static string ReportConfig(params string[] auditProfiles)
        {
            return "{\"REPORT_PROFILE_ACTION\":0,\"ALL_CONFIGURED_SHARES\":[{\"SHARE_ID\":1,\"LOCAL_PATH\":\"C:\\\\Shares\\\\Finance\",\"IS_SHARE\":true,\"SHARE_NAME\":\"Finance\",\"LEVEL\":-1}],"
                + "\"ReportInfo\":[],\"serverInfo\":{\"IS_ENABLED\":true},\"auditProfiles\":[" + string.Join(",", auditProfiles) + "],\"alertProfiles\":[" + AlertProfile + "],\"incidentProfiles\":[" + IncidentProfile + "]}";
        }

        public AgentFixture()
        {
            Root = TestHost.UseTempInstall("DataSecurityPlusAgent.exe");
            Server.Register();
            Server.Answers["configuration/getReportConfigAgent"] = ReportConfig(Profile(11, "Finance changes"), Profile(12, "Old profile"));
            Server.Answers["configuration/getAgentExcludeConfiguration"] = "{\"excludeRules\":[{\"RULE\":\"FileTypeExtension\",\"CONDITION\":1,\"VALUE\":\"tmp\"}]}";
            Initializer.IsWindowsServer();
            Initializer.PrimaryInitialization();
        }

        public void Dispose()
        {
            Server.Dispose();
            TestHost.ReleaseReceiver(typeof(IpcMessengerChannel));
        }
    }

    public partial class AgentTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture agent;

        public AgentTests(AgentFixture agent)
        {
            this.agent = agent;
            Environment.CurrentDirectory = Path.Combine(agent.Root, "bin");
        }

        private static void Send(string text, IpcNotifType notif)
        {
            Assert.Equal(IPCDispatchResult.Success, TestHost.Send("FAPAgent", text, notif, IpcMessageType.AsyncStringMessage));
        }

        [Fact]
        public void ProfilesAreSyncedAndSystemInformationPostedAtStart()
        {
            Assert.False(Initializer.isEndpoint);
            Assert.NotEmpty(agent.Server.RequestsTo("tabs/systemInformation"));
            Assert.True(File.Exists(Path.Combine(agent.Root, "AuditProfiles", "AuditProfile_11.conf")));
            Assert.True(File.Exists(Path.Combine(agent.Root, "conf", "all_configured_shares.conf")));

            agent.Server.Answers["configuration/getReportConfigAgent"] = AgentFixture.ReportConfig(AgentFixture.Profile(11, "Finance changes"));
            new ReportProfileFetchTaskCb().TaskToExecute((int)ScheduleTaskId.ReportProfileFetch, "ReportProfileFetchTask", 15);

            Assert.True(File.Exists(Path.Combine(agent.Root, "AuditProfiles", "AuditProfile_11.conf")));
            Assert.False(File.Exists(Path.Combine(agent.Root, "AuditProfiles", "AuditProfile_12.conf")));
            Assert.Equal(ScheduleTaskState.Enabled, ScheduleManager.Instance.GetScheduleTaskState((int)ScheduleTaskId.ReportProfileFetch));
        }

        [Fact]
        public void ServerInfoFromTheMasterMovesTheChannel()
        {
            using (TestServer moved = new TestServer())
            {
                Send("{\"ServerName\":\"localhost\",\"Port\":\"" + moved.Port + "\",\"Protocol\":\"http\"}", IpcNotifType.INFO_FROM_JALRENOR_MASTER);
                Assert.True(TestHost.WaitFor(() => moved.Port.ToString().Equals(FapDataStore.Get("Port"))));
                Messenger.Out.SendMessage(AgentToServerMsgType.GET_POLICY, null);
                Assert.Single(moved.RequestsTo("configuration/getReportConfigAgent"));
            }
            Send("{\"Port\":\"" + agent.Server.Port + "\"}", IpcNotifType.INFO_FROM_JALRENOR_MASTER);
            Assert.True(TestHost.WaitFor(() => agent.Server.Port.ToString().Equals(FapDataStore.Get("Port"))));
        }

        [Fact]
        public void ChannelRecoversThroughTheAliveCheck()
        {
            int deadPort = TestServer.FreePort();
            FapDataStore.Update("{\"Port\":\"" + deadPort + "\"}");
            FapDataStore.preferredName = "ServerName";
            Assert.Null(Messenger.Out.SendMessage(AgentToServerMsgType.GET_POLICY, null));
            Assert.False(Messenger.Out.IsChannelAlive);
            Assert.Equal(ScheduleTaskState.Enabled, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));

            FsAliveCheckTaskCb aliveCheck = new FsAliveCheckTaskCb();
            aliveCheck.TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
            Assert.Equal("ServerFQDN", FapDataStore.preferredName);
            using (TestServer back = new TestServer(deadPort))
            {
                back.Answers["configuration/getReportConfigAgent"] = agent.Server.Answers["configuration/getReportConfigAgent"];
                aliveCheck.TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
                Assert.True(Messenger.Out.IsChannelAlive);
                Assert.Equal(ScheduleTaskState.NotCreated, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));
                Assert.Single(back.RequestsTo("configuration/getReportConfigAgent"));
            }
            FapDataStore.Update("{\"Port\":\"" + agent.Server.Port + "\"}");
        }

        [Fact]
        public void ClassificationRequestsStampTheirFiles()
        {
            string file = ClassifierTests.NewDocx(agent.Root);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
            DateTime made = File.GetLastWriteTimeUtc(file);
            Send("{\"ClassificationData\":[{\"FileName\":\"" + file + "\",\"ClassificationId\":\"2\",\"ClassificationValue\":\"Internal\"}]}", IpcNotifType.INFO_FROM_JALRENOR_MASTER);
            // The file is read only once the Agent writes it: a reader's open would make its open fail.
            Assert.True(TestHost.WaitFor(() => File.GetLastWriteTimeUtc(file) != made));
            Assert.True(TestHost.WaitFor(() => "Internal".Equals((string)ClassifierTests.ExecuteOnDll(file, "ReadCustomProps")["ClassificationValue"])));
            Assert.Equal("2", (string)ClassifierTests.ExecuteOnDll(file, "ReadCustomProps")["FromId"]);
        }

        [Fact]
        public void ClipboardCopiesReachTheServer()
        {
            Send(new JObject { { "CopyContent", new JArray(@"\\fileserver\Finance\plan.docx").ToString() }, { "IsNetworkCopy", true }, { "IsBlocked", true } }.ToString(), IpcNotifType.DB_ACTION);
            Func<JObject> report = () => agent.Server.RequestsTo("tabs/agentData").Select(body => JObject.Parse(body)["Report_Data"] as JObject).FirstOrDefault(data => data != null && (string)data["ProfileType"] == "Clipboard");
            Assert.True(TestHost.WaitFor(() => report() != null));
            JObject copy = (JObject)report()["ProfileEvent"][0];
            Assert.True((bool)copy["IsBlocked"]);
            Assert.Contains("plan.docx", (string)copy["CopyContent"]);
        }

        [Fact]
        public void UiSupervisionStartsJalrenorUIWithTheFileCopyPolicies()
        {
            string policies = Path.Combine(agent.Root, "Endpoint", "Conf", "PreventionPolicies", "FileCopy");
            Directory.CreateDirectory(policies);
            File.WriteAllText(Path.Combine(policies, "FileCopyProfile_7.txt"), "{\"localCopy\":{\"method\":1},\"networkCopy\":{\"method\":2,\"message\":\"Share copies are blocked\"},\"isAuditingEnabled\":true}");
            // The UI is started through its launcher, which the build makes in install/bin.
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalrenorUI");
            File.Copy(Path.Combine(TestHost.RepoRoot, "install", "bin", "JalrenorUI"), launcher, true);
            System.Diagnostics.Process xvfb = TestHost.StartXvfb();
            try
            {
                UIManager.UIAliveCheckTask();
                // Copies made before the UI is up, or before its policy came, are not blocked.
                string box = "";
                for (int copy = 0; copy < 30 && box.Length == 0; copy++)
                {
                    JalrenorUIFixture.Run("xclip", "-selection clipboard", @"\\fileserver\Finance\plan" + copy + ".pptx");
                    Thread.Sleep(700);
                    box = JalrenorUITests.Search("Copy blocked");
                }
                Assert.NotEmpty(box);
                JalrenorUIFixture.Run("xdotool", "key --window " + box + " Return", null);
                Assert.True(TestHost.WaitFor(() => agent.Server.RequestsTo("tabs/agentData").Any(body => body.Contains(".pptx") && body.Contains("\"IsBlocked\":true"))));

                // The next check finds the UI in the session: one UI keeps running.
                UIManager.UIAliveCheckTask();
                Thread.Sleep(5000);
                Assert.Single(System.Diagnostics.Process.GetProcessesByName("JalrenorUI"));
            }
            finally
            {
                JalrenorUIFixture.Run("pkill", "-x JalrenorUI", null);
                File.Delete(launcher);
                TestHost.StopXvfb(xvfb);
            }
        }

        private static Event FileEvent(string path)
        {
            Hashtable map = new Hashtable();
            map["OldFileName"] = path;
            map["NewFileName"] = null;
            map["AccessType"] = 2L;
            return new Event(map);
        }

        [Fact]
        public void EventsOutsideSharesOrMatchingAnExcludeRuleAreDropped()
        {
            Assert.Single(agent.Server.RequestsTo("configuration/getAgentExcludeConfiguration"));
            Assert.True(ExcludeConf.IsConfiguredFolder(FileEvent(@"C:\Shares\Finance\plan.docx")));
            Assert.True(ExcludeConf.IsConfiguredFolder(FileEvent(@"\Device\HarddiskVolume3\Shares\Finance\plan.docx")));
            Assert.False(ExcludeConf.IsConfiguredFolder(FileEvent(@"C:\Shares\FinanceOld\plan.docx")));
            Assert.True(ExcludeConf.Matches(FileEvent(@"C:\Shares\Finance\~plan.tmp")));
            Assert.False(ExcludeConf.Matches(FileEvent(@"C:\Shares\Finance\plan.docx")));
        }
    }

    /// <summary>
    /// File events as the driver stand-in hands them to the Agent: JSON lines in its spool folder.
    /// </summary>
    public partial class AgentTests
    {
        private const string Policies = @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Windows\RemovableStorageDevices";

        internal static string Change(string path, string user, string image)
        {
            string now = DateTime.Now.ToFileTime().ToString();
            return "{\"OldFileName\":\"" + path + "\",\"NewFileName\":\"\",\"AccessType\":2,\"AccessMask\":2,\"UserSID\":\"" + user + "\",\"ImageFileName\":\"" + image + "\",\"IsClusterEvent\":false,"
                + "\"OriginatingTime\":" + now + ",\"CompletionTime\":" + now + ",\"CreationTime\":" + now + ",\"LastAccessTime\":" + now + ",\"LastWriteTime\":" + now + ",\"TokenSource\":\"User32 \"}";
        }

        private void Spool(params string[] events)
        {
            string spool = Path.Combine(agent.Root, "driver", "spool");
            Directory.CreateDirectory(spool);
            string file = Path.Combine(spool, Guid.NewGuid().ToString("N"));
            File.WriteAllLines(file, events);
            File.Move(file, file + ".events");
        }

        private List<JObject> Posted(Func<JObject, bool> which)
        {
            return agent.Server.RequestsTo("tabs/agentData").SelectMany(body => (JObject.Parse(body)["Report_Data"] as JArray ?? new JArray()).Cast<JObject>()).Where(which).ToList();
        }

        [Fact]
        public void FileAudit()
        {
            Spool(Change(@"\Device\HarddiskVolume3\Shares\Finance\plan.docx", "S-1-5-21-1-1001", @"C:\Windows\explorer.exe"),
                Change(@"\Device\HarddiskVolume3\Private\diary.docx", "S-1-5-21-1-1001", @"C:\Windows\explorer.exe"));
            Assert.True(TestHost.WaitFor(() => Posted(e => (string)e["OldFileName"] == @"C:\Shares\Finance\plan.docx").Count == 1));
            Assert.Equal(11L, (long)Posted(e => (string)e["OldFileName"] == @"C:\Shares\Finance\plan.docx")[0]["ProfileID"]);
            Assert.Contains("\"Meta_Data\":{\"SERVER_ID\":1,\"isEndpoint\":false}", string.Join("", agent.Server.RequestsTo("tabs/agentData")));
            Assert.Empty(Posted(e => ((string)e["OldFileName"]).Contains("diary")));
        }

        [Fact]
        public void AlertThresholds()
        {
            Spool(Change(@"\Device\HarddiskVolume3\Shares\Finance\a.xlsx", "S-1-5-21-1-2001", "C:\\x.exe"),
                Change(@"\Device\HarddiskVolume3\Shares\Finance\b.xlsx", "S-1-5-21-1-2002", "C:\\x.exe"),
                Change(@"\Device\HarddiskVolume3\Shares\Finance\c.xlsx", "S-1-5-21-1-2001", "C:\\x.exe"));
            Assert.True(TestHost.WaitFor(() => Posted(e => (string)e["OldFileName"] == @"C:\Shares\Finance\c.xlsx").Count > 0));
            Assert.Empty(Posted(e => (long)e["ProfileID"] == 31));

            Spool(Change(@"\Device\HarddiskVolume3\Shares\Finance\d.xlsx", "S-1-5-21-1-2001", "C:\\x.exe"));
            Assert.True(TestHost.WaitFor(() => Posted(e => (long)e["ProfileID"] == 31 && (bool)e["AlertDisplay"]).Count == 1));
            Assert.Equal(@"C:\Shares\Finance\d.xlsx", (string)Posted(e => (long)e["ProfileID"] == 31 && (bool)e["AlertDisplay"])[0]["OldFileName"]);
        }

        [Fact]
        public void IncidentBlocksUsbStorageAndTellsTheEndpointAgent()
        {
            using (TestReceiver endpoint = new TestReceiver("BravaTix"))
            {
                Spool(Change(@"\Device\HarddiskVolume3\Shares\Finance\a.pptx", "S-1-5-21-1-3001", "C:\\x.exe"),
                    Change(@"\Device\HarddiskVolume3\Shares\Finance\b.pptx", "S-1-5-21-1-3002", "C:\\y.exe"));
                Assert.True(TestHost.WaitFor(() => Posted(e => (long)e["ProfileID"] == 41 && (bool)e["AlertDisplay"]).Count == 1));
                JObject incident = Posted(e => (long)e["ProfileID"] == 41 && (bool)e["AlertDisplay"])[0];
                Assert.Equal("Slides leak", (string)incident["IncidentName"]);
                Assert.Equal(1, Registry.GetValue(Policies, "Deny_All", null));
                Assert.True(TestHost.WaitFor(() => endpoint.Messages.Count == 1));
                Assert.True((bool)JObject.Parse(endpoint.Messages[0].StrData)["usbBlockRestrict"]);
            }
            Registry.LocalMachine.OpenSubKey(@"Software\Policies\Microsoft\Windows\RemovableStorageDevices", true).DeleteValue("Deny_All");
        }

        [Fact]
        public void ClusterEventsAreMatchedWithTheProfilesOfTheirServer()
        {
            string original = agent.Server.Answers["configuration/getReportConfigAgent"];
            string profile = AgentFixture.Profile(51, "Cluster sheets").Replace("\"SERVER_ID\":1", "\"SERVER_ID\":7").Replace("\"includeRuleList\":[]", "\"includeRuleList\":" + AgentFixture.ExtensionRule("csv"));
            agent.Server.Answers["configuration/getReportConfigAgent"] = original.Substring(0, original.Length - 1) + ",\"clusterConf\":[{\"capServerID\":7,\"ALL_CONFIGURED_SHARES\":"
                + "[{\"SHARE_ID\":5,\"LOCAL_PATH\":\"C:\\\\Shares\\\\Cluster\",\"IS_SHARE\":true,\"SHARE_NAME\":\"Cluster\",\"LEVEL\":-1}],\"auditProfiles\":[" + profile + "]}]}";
            try
            {
                new ReportProfileFetchTaskCb().TaskToExecute((int)ScheduleTaskId.ReportProfileFetch, "ReportProfileFetchTask", 15);
                Spool(Change(@"\Device\HarddiskVolume3\Shares\Cluster\q.csv", "S-1-5-21-1-1001", "C:\\x.exe").Replace("\"IsClusterEvent\":false", "\"IsClusterEvent\":true"));
                Assert.True(TestHost.WaitFor(() => Posted(e => (string)e["OldFileName"] == @"C:\Shares\Cluster\q.csv").Count == 1));
                Assert.Equal(51L, (long)Posted(e => (string)e["OldFileName"] == @"C:\Shares\Cluster\q.csv")[0]["ProfileID"]);
            }
            finally
            {
                agent.Server.Answers["configuration/getReportConfigAgent"] = original;
                new ReportProfileFetchTaskCb().TaskToExecute((int)ScheduleTaskId.ReportProfileFetch, "ReportProfileFetchTask", 15);
            }
        }

        [Fact]
        public void ClusterConfigurationUpdatesReplaceTheClusterSharesAndProfiles()
        {
            string original = agent.Server.Answers["configuration/getReportConfigAgent"];
            string config = AgentFixture.ReportConfig(AgentFixture.Profile(11, "Finance changes"), AgentFixture.Profile(13, "New profile"));
            string cap7 = "{\"capServerID\":7,\"ALL_CONFIGURED_SHARES\":[{\"SHARE_ID\":5,\"LOCAL_PATH\":\"C:\\\\Shares\\\\Cluster\",\"IS_SHARE\":true,\"LEVEL\":-1}],\"auditProfiles\":[" + AgentFixture.Profile(51, "Cluster changes") + "]}";
            string cap8 = "{\"capServerID\":8,\"ALL_CONFIGURED_SHARES\":[{\"SHARE_ID\":6,\"LOCAL_PATH\":\"C:\\\\Shares\\\\Cluster8\",\"IS_SHARE\":true,\"LEVEL\":-1}],\"alertProfiles\":[" + AgentFixture.AlertProfile.Replace("\"REPORTPROFILE_ID\":31", "\"REPORTPROFILE_ID\":61") + "]}";
            Action<string> fetch = clusters =>
            {
                agent.Server.Answers["configuration/getReportConfigAgent"] = clusters == null ? original : config.Substring(0, config.Length - 1) + ",\"clusterConf\":[" + clusters + "]}";
                new ReportProfileFetchTaskCb().TaskToExecute((int)ScheduleTaskId.ReportProfileFetch, "ReportProfileFetchTask", 15);
            };
            try
            {
                // A server without audit profiles after one with them leaves the server's own update in place.
                fetch(cap7 + "," + cap8);
                Assert.True(File.Exists(Path.Combine(agent.Root, "AuditProfiles", "AuditProfile_13.conf")));
                Assert.True(ReportProfileManager.Audit.GetProfiles().ContainsKey(51));
                Assert.True(ReportProfileManager.Alert.GetProfiles().ContainsKey(61));

                // A server the cluster no longer sends loses its shares and profiles.
                fetch(cap8);
                Assert.False(ReportProfileManager.ClusterCAPSharesList.ContainsKey(7));
                Assert.False(ReportProfileManager.Audit.GetProfiles().ContainsKey(51));
                Assert.True(ReportProfileManager.Alert.GetProfiles().ContainsKey(61));
            }
            finally
            {
                fetch(null);
            }
            Assert.Empty(ReportProfileManager.ClusterCAPSharesList);
            Assert.False(ReportProfileManager.Alert.GetProfiles().ContainsKey(61));
            Assert.True(ReportProfileManager.Alert.GetProfiles().ContainsKey(31));
        }

        [Fact]
        public void IncidentRestrictingConnectedDevicesDisablesOnlyTheStickItsFilesAreOn()
        {
            string wmi = Path.Combine(agent.Root, "wmi");
            Directory.CreateDirectory(wmi);
            string sandisk = @"USBSTOR\DISK&VEN_SANDISK&PROD_CRUZER\4C530001", kingston = @"USBSTOR\DISK&VEN_KINGSTON&PROD_DT\0011";
            string sandiskJson = sandisk.Replace(@"\", @"\\"), kingstonJson = kingston.Replace(@"\", @"\\");
            File.WriteAllText(Path.Combine(wmi, "Win32_LogicalDisk.json"), "[{\"DeviceID\":\"E:\",\"VolumeName\":\"CRUZER\",\"DriveType\":2,\"PNPDeviceID\":\"" + sandiskJson + "\"},"
                + "{\"DeviceID\":\"G:\",\"VolumeName\":\"DT\",\"DriveType\":2,\"PNPDeviceID\":\"" + kingstonJson + "\"}]");
            File.WriteAllText(Path.Combine(wmi, "Win32_PnPEntity.json"), "[{\"DeviceID\":\"" + sandiskJson + "\",\"Description\":\"Disk drive\"},{\"DeviceID\":\"" + kingstonJson + "\",\"Description\":\"Disk drive\"}]");
            string state = Path.Combine(agent.Root, "devices.txt");
            string[] settings = { "SECURITY_WMI_PATH", "ROOTTERMINAL_STATE" };
            string[] before = settings.Select(Environment.GetEnvironmentVariable).ToArray();
            Environment.SetEnvironmentVariable(settings[0], wmi);
            Environment.SetEnvironmentVariable(settings[1], state);
            string original = agent.Server.Answers["configuration/getReportConfigAgent"];
            agent.Server.Answers["configuration/getReportConfigAgent"] = original.Replace("}],\"ReportInfo\"", "},{\"SHARE_ID\":2,\"LOCAL_PATH\":\"E:\\\\Export\",\"IS_SHARE\":true,\"SHARE_NAME\":\"Export\",\"LEVEL\":-1}],\"ReportInfo\"")
                .Replace("\"isBlockRestrictAll\":true,\"isBlockRestrictConnected\":false", "\"isBlockRestrictAll\":false,\"isBlockRestrictConnected\":true");
            try
            {
                new ReportProfileFetchTaskCb().TaskToExecute((int)ScheduleTaskId.ReportProfileFetch, "ReportProfileFetchTask", 15);
                using (TestReceiver endpoint = new TestReceiver("BravaTix"))
                {
                    Spool(Change(@"\Device\HarddiskVolume5\Export\board-deck.pptx", "S-1-5-21-1-3001", "C:\\x.exe"),
                        Change(@"\Device\HarddiskVolume5\Export\strategy.pptx", "S-1-5-21-1-3002", "C:\\y.exe"));
                    Func<JObject, bool> exported = e => (long)e["ProfileID"] == 41 && (bool)e["AlertDisplay"] && ((string)e["OldFileName"]).StartsWith(@"E:\Export\");
                    Assert.True(TestHost.WaitFor(() => Posted(exported).Count == 1));
                    JObject incident = Posted(exported)[0];
                    Assert.Equal("Connected USB storage blocked", (string)incident["USBBlockStatus"]);
                    Assert.Contains(sandisk + "\tdisable", File.ReadAllText(state));
                    Assert.DoesNotContain(kingston + "\tdisable", File.ReadAllText(state));
                    Assert.Null(Registry.GetValue(Policies, "Deny_All", null));
                    Assert.True(TestHost.WaitFor(() => endpoint.Messages.Count == 1));
                    Assert.False((bool)JObject.Parse(endpoint.Messages[0].StrData)["usbBlockRestrict"]);
                }
            }
            finally
            {
                agent.Server.Answers["configuration/getReportConfigAgent"] = original;
                new ReportProfileFetchTaskCb().TaskToExecute((int)ScheduleTaskId.ReportProfileFetch, "ReportProfileFetchTask", 15);
                Environment.SetEnvironmentVariable(settings[0], before[0]);
                Environment.SetEnvironmentVariable(settings[1], before[1]);
            }
        }

        [Fact]
        public void AnEventUnderNestedSharesTakesTheClusterMarkOfTheShareItIsFiledUnder()
        {
            Hashtable cluster = Share(@"C:\Data\");
            cluster["SHARE_ID"] = 5L;
            cluster["capServerID"] = 7L;
            Hashtable local = Share(@"C:\Data\Local\");
            local["SHARE_ID"] = 6L;
            try
            {
                MonitorObject.UpdateFolderMap(new List<Hashtable> { cluster, local });
                ExcludeConf.UpdateFolderMap();
                Assert.Contains(6L, FolderManager.folderMap[5].subShares);
                Event change = new Event(Utility.JsonAPI.JsonToHashtable(Change(@"\Device\HarddiskVolume3\Data\Local\x.docx", "S-1-5-21-1-1001", "C:\\x.exe").Replace("\\", "\\\\")));
                Agent.ProcessMonitor.PreProcessor.PreProcessEvent(change);
                Assert.Equal(6L, (long)change.eventMap["FolderID"]);
                Assert.False((bool)change.eventMap["IsClusterEvent"]);
            }
            finally
            {
                new ReportProfileFetchTaskCb().TaskToExecute((int)ScheduleTaskId.ReportProfileFetch, "ReportProfileFetchTask", 15);
            }
        }

        [Fact]
        public void AShareEventTakesTheClientOfTheSessionThatStartedAtItsLogon()
        {
            // Bob's network logon 100 s ago; an older session of his is idle for less time.
            string data = Path.Combine(agent.Root, "sessions.txt");
            File.WriteAllText(data, "logon\t4242\tbob\t3\t100\nsession\t10.0.0.9\tbob\t1\t5000\t0\nsession\t10.0.0.8\tbob\t1\t100\t50\n");
            string before = Environment.GetEnvironmentVariable("NETAPI_DATA");
            Environment.SetEnvironmentVariable("NETAPI_DATA", data);
            try
            {
                Event change = FileEvent(@"C:\Shares\Finance\plan.docx");
                change.eventMap["LuidHighPart"] = 0;
                change.eventMap["LuidLowPart"] = 4242;
                Agent.Reports.AuditReport.EventSourceResolver.Instance.GetSourceIP(change);
                Assert.Equal("10.0.0.8", change.eventMap["ClientIpList"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("NETAPI_DATA", before);
            }
        }

        [Fact]
        public void DriverHealthCheckRestartsTheStoppedDriver()
        {
            string state = Path.Combine(agent.Root, "driver", "state");
            File.WriteAllText(state, File.ReadAllText(state).Replace("running", "stopped"));
            new DriverHealthCheckQueryTask().TaskToExecute((int)ScheduleTaskId.DriverHealthCheck, "DriverHealthCheckQueryTask", 30);
            Assert.StartsWith("running", File.ReadAllText(state));
            Assert.True(Initializer.DriverStatus);
        }

        private static Hashtable Share(string path)
        {
            return new Hashtable { { "SHARE_ID", 1L }, { "LOCAL_PATH", path }, { "IS_SHARE", true }, { "SHARE_NAME", "Finance" }, { "LEVEL", -1L } };
        }

        private string ClusterEvent(string share, string volume)
        {
            MonitorObject.UpdateFolderMap(new List<Hashtable> { Share(share) });
            File.WriteAllText(Path.Combine(agent.Root, "cluster", "spool", Guid.NewGuid().ToString("N") + ".event"), "FileServerGroup");
            string state = Path.Combine(agent.Root, "driver", "state");
            TestHost.WaitFor(() => File.ReadAllText(state).Equals("running\n" + volume + "\n"));
            return File.ReadAllText(state);
        }

        [Fact]
        public void ClusterEventsMoveTheDriverWithTheClusterShares()
        {
            Directory.CreateDirectory(Path.Combine(agent.Root, "cluster", "spool"));
            ClusterEventSubscribe.StartClusterEventListener();
            Assert.Equal("running\n\\Device\\HarddiskVolume5\n", ClusterEvent(@"E:\Shares\Finance", @"\Device\HarddiskVolume5"));
            Assert.Equal("running\n\\Device\\HarddiskVolume3\n", ClusterEvent(@"C:\Shares\Finance", @"\Device\HarddiskVolume3"));
        }
    }

    /// <summary>
    /// A server-mode Agent in its own process, as the watchdog service finds it.
    /// </summary>
    public class AgentServiceTests
    {
        internal static System.Diagnostics.Process StartAgent(TestServer server, string wmi, bool console, string root = null)
        {
            root = root ?? TestHost.InstallProgram("DataSecurityPlusAgent.exe", server.Port, false);
            File.Copy(Path.Combine(TestHost.RepoRoot, "install", "conf", "FAPAgentLogger.config"), Path.Combine(root, "conf", "FAPAgentLogger.config"), true);
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("mono", "DataSecurityPlusAgent.exe") { UseShellExecute = false, WorkingDirectory = Path.Combine(root, "bin"), RedirectStandardOutput = true, RedirectStandardInput = console };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            info.EnvironmentVariables["SECURITY_WMI_PATH"] = wmi;
            System.Diagnostics.Process agent = System.Diagnostics.Process.Start(info);
            agent.OutputDataReceived += (sender, e) => { };
            agent.BeginOutputReadLine();
            string log = Path.Combine(root, "logs", "DataSecurityPlusAgent.log");
            Assert.True(TestHost.WaitFor(() => TestHost.LogText(log).Contains("PrimaryInitialization Ended")));
            return agent;
        }

        private static readonly object clientChannel = RegisterClientChannel();

        private static object RegisterClientChannel()
        {
            System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Ipc.IpcClientChannel(new Hashtable { { "name", "session test client" } }, new System.Runtime.Remoting.Channels.BinaryClientFormatterSinkProvider()), false);
            return new object();
        }

        [Fact]
        public void SessionChangesAndUsbVolumesArePostedAndDumpedWhileTheServerIsDown()
        {
            string wmi = Path.Combine(Path.GetTempPath(), "security-wmi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(wmi);
            TestServer server = new TestServer();
            System.Diagnostics.Process agent = StartAgent(server, wmi, false);
            try
            {
                Type remoteMethods = typeof(RemoteClient).Assembly.GetType("Agent.Communication.RemoteMethods");
                Assert.NotNull(clientChannel);
                object proxy = Activator.GetObject(remoteMethods, "ipc://FapAgentServiceChannel/RemoteMethods");
                Assert.True((bool)remoteMethods.GetMethod("SendUserSessionInfo").Invoke(proxy, new object[] { System.ServiceProcess.SessionChangeReason.SessionLogon }));
                Assert.True(TestHost.WaitFor(() => server.RequestsTo("tabs/userSessionData").Count == 1));
                Assert.Equal("SessionLogon", (string)JArray.Parse(server.RequestsTo("tabs/userSessionData")[0])[0]["Reason"]);

                File.WriteAllText(Path.Combine(wmi, "e-in.event.json"), "{\"__CLASS\":\"Win32_VolumeChangeEvent\",\"EventType\":2,\"DriveName\":\"E:\"}");
                Assert.True(TestHost.WaitFor(() => server.RequestsTo("tabs/uSBSessionData").Count == 1));
                Assert.Equal("E:", (string)JArray.Parse(server.RequestsTo("tabs/uSBSessionData")[0])[0]["DriveName"]);

                server.Dispose();
                // Two reports in the same second each keep their own file.
                File.WriteAllText(Path.Combine(wmi, "e-out.event.json"), "{\"__CLASS\":\"Win32_VolumeChangeEvent\",\"EventType\":3,\"DriveName\":\"E:\"}");
                File.WriteAllText(Path.Combine(wmi, "f-in.event.json"), "{\"__CLASS\":\"Win32_VolumeChangeEvent\",\"EventType\":2,\"DriveName\":\"F:\"}");
                string root = Path.GetDirectoryName(agent.StartInfo.WorkingDirectory);
                string dump = Path.Combine(root, "SessionReportDump");
                Assert.True(TestHost.WaitFor(() => Directory.Exists(dump) && Directory.GetFiles(dump, "USB_SESSION*").Length == 2));
                Assert.Contains("\"EventType\":3", string.Join("", Directory.GetFiles(dump, "USB_SESSION*").Select(File.ReadAllText)));

                // The next run sends what this one stored with its first report.
                agent.Kill();
                agent.WaitForExit();
                File.Delete(Path.Combine(root, "logs", "DataSecurityPlusAgent.log"));
                server = new TestServer(server.Port);
                agent = StartAgent(server, wmi, false, root);
                File.WriteAllText(Path.Combine(wmi, "f-out.event.json"), "{\"__CLASS\":\"Win32_VolumeChangeEvent\",\"EventType\":3,\"DriveName\":\"F:\"}");
                Assert.True(TestHost.WaitFor(() => server.RequestsTo("tabs/uSBSessionData").Count == 3));
                Assert.Empty(Directory.GetFiles(dump, "USB_SESSION*"));
            }
            finally
            {
                agent.Kill();
                server.Dispose();
            }
        }

        [Fact]
        public void EventsOnTheSharesOfAnEarlierRunAreMatchedWhileTheServerIsDown()
        {
            // What an earlier run left: its share, its audit profile and the driver's volume.
            string root = TestHost.InstallProgram("DataSecurityPlusAgent.exe", TestServer.FreePort(), false);
            Directory.CreateDirectory(Path.Combine(root, "AuditProfiles"));
            File.WriteAllText(Path.Combine(root, "AuditProfiles", "AuditProfile_11.conf"), AgentFixture.Profile(11, "Projects changes"));
            File.WriteAllText(Path.Combine(root, "conf", "all_configured_shares.conf"), "[{\"SHARE_ID\":1,\"LOCAL_PATH\":\"C:\\\\Shares\\\\Projects\",\"IS_SHARE\":true,\"LEVEL\":-1,\"SERVER_ID\":1}]");
            Directory.CreateDirectory(Path.Combine(root, "driver", "spool"));
            File.WriteAllText(Path.Combine(root, "driver", "state"), "stopped\n\\Device\\HarddiskVolume3\n");
            System.Diagnostics.Process agent = StartAgent(null, Path.GetTempPath(), false, root);
            try
            {
                string events = Path.Combine(root, "driver", "spool", "trial");
                File.WriteAllText(events, AgentTests.Change(@"\Device\HarddiskVolume3\Shares\Projects\trial-2.csv", "S-1-5-21-1-1001", @"\Device\HarddiskVolume3\Windows\explorer.exe"));
                File.Move(events, events + ".events");
                string log = Path.Combine(root, "logs", "DataSecurityPlusAgent.log");
                Assert.True(TestHost.WaitFor(() => TestHost.LogText(log).Contains("Event MATCHED with Audit ID : 11")));
            }
            finally
            {
                agent.Kill();
            }
        }

        [Fact]
        public void TheServiceAndTheConsoleStopTheAgent()
        {
            using (TestServer server = new TestServer())
            {
                System.Diagnostics.Process agent = StartAgent(server, Path.GetTempPath(), false);
                try
                {
                    RemoteClient.ShutdownFapAgent();
                    Assert.True(agent.WaitForExit(10000));

                    agent = StartAgent(server, Path.GetTempPath(), true);
                    agent.StandardInput.WriteLine("FAP::STOP");
                    Assert.True(agent.WaitForExit(10000));
                }
                finally
                {
                    if (!agent.HasExited)
                    {
                        agent.Kill();
                    }
                }
            }
        }
    }

    public class AgentEndpointTests
    {
        [Fact]
        public void EndpointAgentReloadsTheProfilesBravaTixWrote()
        {
            using (TestServer server = new TestServer())
            {
                string root = TestHost.InstallProgram("DataSecurityPlusAgent.exe", server.Port, true);
                File.Copy(Path.Combine(TestHost.RepoRoot, "install", "conf", "FAPAgentLogger.config"), Path.Combine(root, "conf", "FAPAgentLogger.config"), true);
                System.Diagnostics.Process process = TestHost.Start(root, "DataSecurityPlusAgent.exe");
                try
                {
                    string log = Path.Combine(root, "logs", "DataSecurityPlusAgent.log");
                    Assert.True(TestHost.WaitFor(() => TestHost.LogText(log).Contains("PrimaryInitialization Ended")));
                    Assert.Contains("IsDemoEndpoint: True", TestHost.LogText(log));
                    Assert.Empty(server.RequestsTo("configuration/getReportConfigAgent"));

                    Directory.CreateDirectory(Path.Combine(root, "Endpoint", "Conf", "Shares"));
                    File.WriteAllText(Path.Combine(root, "Endpoint", "Conf", "Shares", "ConfiguredShares.txt"), "[{\"SHARE_ID\":2,\"LOCAL_PATH\":\"D:\\\\Data\",\"IS_SHARE\":false,\"LEVEL\":-1}]");
                    Directory.CreateDirectory(Path.Combine(root, "Endpoint", "Conf", "Profiles", "FileSystemAuditProfiles"));
                    File.WriteAllText(Path.Combine(root, "Endpoint", "Conf", "Profiles", "FileSystemAuditProfiles", "AuditProfile_21.txt"), AgentFixture.Profile(21, "Endpoint audit"));
                    Assert.Equal(IPCDispatchResult.Success, TestHost.Send("FAPAgent", "{}", IpcNotifType.NOTIFY_CONF_CHANGE, IpcMessageType.CONF));
                    Assert.True(TestHost.WaitFor(() => TestHost.LogText(log).Contains("Adding profile for id: 21, name: Endpoint audit")));
                }
                finally
                {
                    process.Kill();
                }
            }
        }
    }
}
