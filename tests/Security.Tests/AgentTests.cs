using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Common;
using Agent.Communication;
using Agent.Reports.Exclude;
using Agent.Schedule;
using Agent.StartUp;
using Constants;
using Scheduler;
using Utility.Ipc;
using Utility.Ipc.Dispatchers;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;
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

        public static string ReportConfig(params string[] auditProfiles)
        {
            return "{\"REPORT_PROFILE_ACTION\":0,\"ALL_CONFIGURED_SHARES\":[{\"SHARE_ID\":1,\"LOCAL_PATH\":\"C:\\\\Shares\\\\Finance\",\"IS_SHARE\":true,\"SHARE_NAME\":\"Finance\",\"LEVEL\":-1}],"
                + "\"ReportInfo\":[],\"serverInfo\":{\"IS_ENABLED\":true},\"auditProfiles\":[" + string.Join(",", auditProfiles) + "],\"alertProfiles\":[],\"incidentProfiles\":[]}";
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
        }
    }

    public class AgentTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture agent;

        public AgentTests(AgentFixture agent)
        {
            this.agent = agent;
            Environment.CurrentDirectory = Path.Combine(agent.Root, "bin");
        }

        private static void Send(string text, IpcNotifType notif)
        {
            using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(new ReceiverGuid("FAPAgent")))
            {
                Assert.Equal(IPCDispatchResult.Success, dispatcher.Dispatch(new AsyncStringMessage(new ReceiverGuid("FAPAgent"), text, notif)));
            }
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
            Send("{\"ClassificationData\":[{\"FileName\":\"" + file + "\",\"ClassificationId\":\"2\",\"ClassificationValue\":\"Internal\"}]}", IpcNotifType.INFO_FROM_JALRENOR_MASTER);
            Assert.True(TestHost.WaitFor(() => "Internal".Equals((string)ClassifierTests.ExecuteOnDll(file, "ReadCustomProps")["ClassificationValue"])));
            Assert.Equal("2", (string)ClassifierTests.ExecuteOnDll(file, "ReadCustomProps")["FromId"]);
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

    public class AgentEndpointTests
    {
        [Fact]
        public void EndpointAgentReloadsTheProfilesBravaTixWrote()
        {
            using (TestServer server = new TestServer())
            {
                string root = TestHost.InstallProgram("DataSecurityPlusAgent.exe", server.Port, true);
                File.Copy(Path.Combine(TestHost.RepoRoot, "install", "conf", "FAPAgentLogger.config"), Path.Combine(root, "conf", "FAPAgentLogger.config"));
                System.Diagnostics.Process process = TestHost.Start(root, "DataSecurityPlusAgent.exe");
                try
                {
                    string log = Path.Combine(root, "logs", "DataSecurityPlusAgent.log");
                    Func<string> logText = () => { try { using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd(); } catch (IOException) { return ""; } };
                    Assert.True(TestHost.WaitFor(() => logText().Contains("PrimaryInitialization Ended")));
                    Assert.Contains("IsDemoEndpoint: True", logText());
                    Assert.Empty(server.RequestsTo("configuration/getReportConfigAgent"));

                    Directory.CreateDirectory(Path.Combine(root, "Endpoint", "Conf", "Shares"));
                    File.WriteAllText(Path.Combine(root, "Endpoint", "Conf", "Shares", "ConfiguredShares.txt"), "[{\"SHARE_ID\":2,\"LOCAL_PATH\":\"D:\\\\Data\",\"IS_SHARE\":false,\"LEVEL\":-1}]");
                    Directory.CreateDirectory(Path.Combine(root, "Endpoint", "Conf", "Profiles", "FileSystemAuditProfiles"));
                    File.WriteAllText(Path.Combine(root, "Endpoint", "Conf", "Profiles", "FileSystemAuditProfiles", "AuditProfile_21.txt"), AgentFixture.Profile(21, "Endpoint audit"));
                    using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(new ReceiverGuid("FAPAgent")))
                    {
                        Assert.Equal(IPCDispatchResult.Success, dispatcher.Dispatch(new CONF(new ReceiverGuid("FAPAgent"), "{}", IpcNotifType.NOTIFY_CONF_CHANGE)));
                    }
                    Assert.True(TestHost.WaitFor(() => logText().Contains("Adding profile for id: 21, name: Endpoint audit")));
                }
                finally
                {
                    process.Kill();
                }
            }
        }
    }
}
