using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Constants;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Communication;
using FileAnalysisAgent.DataCollectors;
using FileAnalysisAgent.DataCollectors.BusinessHours;
using FileAnalysisAgent.DataCollectors.CollectionSchedule;
using FileAnalysisAgent.DataCollectors.Criteria;
using FileAnalysisAgent.DataCollectors.IncidentProfiles;
using FileAnalysisAgent.Schedule;
using Newtonsoft.Json.Linq;
using Scheduler;
using Utility.Ipc;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One FileAnalysisAgent started by its Main against a test server, with a volume C: over a
    /// folder of files, a WMI volume and a sessions data file.
    /// </summary>
    public class FileAnalysisFixture : IDisposable
    {
        public readonly string Root;
        public readonly string Volume;
        public readonly TestServer Server = new TestServer();

        private static string Collector(int id, string className, string extra = "")
        {
            return "\"" + id + "\":{\"COLLECTOR_ID\":" + id + ",\"AGENT_CLASS_NAME\":\"FileAnalysisAgent.DataCollectors." + className + "\",\"IS_ENABLED\":true" + extra + "}";
        }

        private static string Schedule(int id, int collector, bool pause = false)
        {
            return "\"" + id + "\":{\"SCHEDULE_ID\":" + id + ",\"COLLECTOR_ID\":" + collector + ",\"SCHEDULE_NAME\":\"s" + id + "\",\"schedule_frequency\":\"Ondemand\",\"IS_ENABLED\":true,\"PAUSE_DURING_BUSINESS_HOURS\":" + (pause ? "true" : "false") + ",\"INPUT_OBJECT\":{}}";
        }

        public static string Incident(int id, int type, string rule, int condition, string value)
        {
            return "{\"REPORTPROFILE_ID\":" + id + ",\"REPORTPROFILE_NAME\":\"i" + id + "\",\"PROFILE_TYPE\":" + type + ",\"IS_ENABLED\":true,\"excludeRuleList\":[],"
                + "\"includeRuleList\":[{\"rule\":{\"RULE_VARIABLE_NAME\":\"" + rule + "\"},\"condition\":{\"OBJECT_ID\":" + condition + "},\"value\":" + value + "}]}";
        }

        public static string Config(string businessDays)
        {
            const string enumerators = "FileAnalysisAgent.DataCollectors.FileSystemEnumerators.";
            return "{\"ConfiguredDrives\":[{\"Name\":\"C\",\"Local_Path\":\"C:\\\\\"}],\"CollectorsInfo\":{"
                + string.Join(",", Collector(1, "NetSessionsReport"), Collector(2, "OpenFilesReport"), Collector(3, "DiskUsageReport"),
                    Collector(4, "FileMetadataCollector", ",\"FSEnumerator\":\"" + enumerators + "MFTReader\""),
                    Collector(5, "USNJournalCollector", ",\"FSEnumerator\":\"" + enumerators + "USNJournalReader\""),
                    Collector(6, "SecurityDescriptorReport", ",\"FSEnumerator\":\"" + enumerators + "FileSecureReader\",\"PERMISSION_CRITERIA\":\"[{\\\"selectedPermission\\\":{\\\"OBJECT_NAME\\\":\\\"FullControl\\\"},\\\"users\\\":[\\\"S-1-1-0\\\"]},{\\\"selectedPermission\\\":{\\\"OBJECT_NAME\\\":\\\"Write\\\"},\\\"users\\\":[\\\"S-1-1-0\\\"]}]\""),
                    Collector(7, "UpdateSpecificINodeCollector", ",\"FSEnumerator\":\"" + enumerators + "SpecificInodeReader\""))
                + "},\"SchedulesInfo\":{" + string.Join(",", Schedule(13, 3), Schedule(14, 4, true), Schedule(15, 5), Schedule(16, 6)) + "},"
                + "\"BUSINESS_HOURS_SETTINGS\":{\"selected\":true,\"FromTime\":{\"OBJECT_NAME\":\"0\"},\"ToTime\":{\"OBJECT_NAME\":\"24\"},\"Days\":\"" + businessDays + "\"},"
                + "\"IncidentsValue\":{\"incidentProfiles\":[" + Incident(31, 8, "FileTypeExtension", 16, "[\"docx\"]") + "," + Incident(32, 9, "FreeSpacePercent", 12, "30") + "]}}";
        }

        public FileAnalysisFixture()
        {
            Root = TestHost.UseTempInstall("FileAnalysisAgent.exe");
            Volume = Path.Combine(Root, "volumes", "C");
            Directory.CreateDirectory(Path.Combine(Volume, "Finance"));
            Directory.CreateDirectory(Path.Combine(Volume, "Empty"));
            File.WriteAllText(Path.Combine(Volume, "Finance", "plan.docx"), "plan");
            File.WriteAllText(Path.Combine(Volume, "Finance", "notes.txt"), "notes");
            new Mono.Unix.UnixFileInfo(Path.Combine(Volume, "Finance", "notes.txt")).FileAccessPermissions = (Mono.Unix.FileAccessPermissions)Convert.ToInt32("666", 8);
            Directory.CreateDirectory(Path.Combine(Root, "wmi"));
            File.WriteAllText(Path.Combine(Root, "wmi", "Win32_Volume.json"), "[{\"Name\":\"C:\\\\\",\"DriveType\":3,\"FileSystem\":\"NTFS\",\"Label\":\"Data\",\"FreeSpace\":\"250\",\"Capacity\":\"1000\"}]");
            File.WriteAllText(Path.Combine(Root, "netapi.txt"), "session\t10.0.0.7\talice\t2\t120\t5\nfile\t11\t1\t0\tC:\\Finance\\plan.docx\talice\n");
            Environment.SetEnvironmentVariable("SECURITY_VOLUME_C", Volume);
            Environment.SetEnvironmentVariable("SECURITY_WMI_PATH", Path.Combine(Root, "wmi"));
            Environment.SetEnvironmentVariable("NETAPI_DATA", Path.Combine(Root, "netapi.txt"));
            Server.Register();
            // Every day is a business day all day: schedules that pause during business hours pause.
            Server.Answers["fileanalysis/getFileAnalysisConfigurations"] = Config("1,2,3,4,5,6,7");
            typeof(CollectorManager).Assembly.GetType("FileAnalysisAgent.StartUp.AgentMain")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }

        public void Dispose()
        {
            Server.Dispose();
            ScheduleManager.Instance.DeleteScheduleTask(SchedulerTaskId.REPORT_PROFILE_QUERY);
            ScheduleManager.Instance.DeleteScheduleTask(SchedulerTaskId.FAP_SERVER_RUN_REPORTS);
        }
    }

    public class FileAnalysisAgentTests : IClassFixture<FileAnalysisFixture>
    {
        private readonly FileAnalysisFixture agent;

        public FileAnalysisAgentTests(FileAnalysisFixture agent)
        {
            this.agent = agent;
            Environment.CurrentDirectory = Path.Combine(agent.Root, "bin");
        }

        private static void Send(string text)
        {
            Assert.Equal(IPCDispatchResult.Success, TestHost.Send("FileAnalysisAgent", text, IpcNotifType.INFO_FROM_JALRENOR_MASTER, IpcMessageType.AsyncStringMessage));
        }

        /// <summary>
        /// The rows posted to tabs/agentData for one collector, after the given request count.
        /// </summary>
        private List<JObject> Rows(long collectorId, int after = 0)
        {
            List<JObject> rows = new List<JObject>();
            foreach (string body in agent.Server.RequestsTo("tabs/agentData").Skip(after))
            {
                JObject packet = JObject.Parse(body);
                if ((long)packet["Meta_Data"]["CollectorId"] == collectorId)
                {
                    rows.AddRange(((JArray)packet["Report_Data"]).Cast<JObject>());
                }
            }
            return rows;
        }

        /// <summary>
        /// Moves the server to another port, as a changed registry setting does.
        /// </summary>
        private static void SetPort(int port)
        {
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "Port", port.ToString());
            FapDataStore.UpdateFromRegistry();
        }

        private void RunSchedule(long scheduleId)
        {
            CollectionScheduleManager.Instance.CollectionSchedules[scheduleId].RunReport();
        }

        [Fact]
        public void ProfilesAreFetchedAtStartAndWrittenDown()
        {
            Assert.NotEmpty(agent.Server.RequestsTo("fileanalysis/getFileAnalysisConfigurations"));
            Assert.True(File.Exists(Path.Combine(agent.Root, "conf", "file-analysis-configured-drives.conf")));
            Assert.True(File.Exists(Path.Combine(agent.Root, "conf", "file-analysis-business-hours.conf")));
            Assert.True(File.Exists(Path.Combine(agent.Root, "SAProfiles", "Collector_4")));
            Assert.True(File.Exists(Path.Combine(agent.Root, "FileAnalysisProfiles", "IncidentProfile_31.conf")));
            Assert.Equal(7, CollectorManager.Instance.Collectors.Count);
            Assert.Equal(4, CollectionScheduleManager.Instance.CollectionSchedules.Count);
            Assert.Equal(2, IncidentProfileManager.Instance.GetProfiles().Count);
            Assert.Equal("C:\\", CollectorManager.Instance.ConfiguredDrives["C"]);
            Assert.Equal(ScheduleTaskState.Enabled, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.REPORT_PROFILE_QUERY));
        }

        [Fact]
        public void ConfigurationPushedOverIpcUpdatesTheManagers()
        {
            Send("{\"IncidentsValue\":{\"incidentProfiles\":[" + FileAnalysisFixture.Incident(31, 8, "FileTypeExtension", 16, "[\"docx\"]") + ","
                + FileAnalysisFixture.Incident(32, 9, "FreeSpacePercent", 12, "30") + "," + FileAnalysisFixture.Incident(33, 8, "FileTypeExtension", 16, "[\"xlsx\"]") + "]}}");
            Assert.True(TestHost.WaitFor(() => IncidentProfileManager.Instance.GetProfiles().ContainsKey(33)));
            Assert.True(File.Exists(Path.Combine(agent.Root, "FileAnalysisProfiles", "IncidentProfile_33.conf")));
            Assert.True(File.Exists(Path.Combine(agent.Root, "FileAnalysisProfiles", "IncidentProfile_31.conf")));

            // Its channel sends too.
            string peer = "FileAnalysisPeer" + Guid.NewGuid().ToString("N");
            using (TestReceiver receiver = new TestReceiver(peer))
            {
                var channel = (FileAnalysisAgent.Communication.IpcMessengerChannel)typeof(FileAnalysisAgent.Communication.IpcMessengerChannel).GetField("ipcChannel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                Assert.Equal(IPCDispatchResult.Success, channel.SendMessage(peer, "{}", IpcMessageType.ASYNC));
                Assert.True(TestHost.WaitFor(() => receiver.Messages.Count == 1));
            }
        }

        [Fact]
        public void OnDemandSessionAndOpenFileReportsArePosted()
        {
            int before = agent.Server.RequestsTo("tabs/agentData").Count;
            CollectorManager.Instance.GenerateReport(new Hashtable { { "ONDEMAND_REPORT", 1L }, { "COLLECTOR_ID", 1L }, { "COLLECTION_UNIQUE_ID", 601L }, { "REPORT_ID", 7L }, { "REPORT_INPUT", new JObject() } });
            CollectorManager.Instance.GenerateReport(new Hashtable { { "ONDEMAND_REPORT", 1L }, { "COLLECTOR_ID", 2L }, { "COLLECTION_UNIQUE_ID", 602L }, { "REPORT_ID", 8L }, { "REPORT_INPUT", new JObject() } });
            Assert.True(TestHost.WaitFor(() => Rows(1, before).Count == 1 && Rows(2, before).Count == 1));
            Assert.Equal("alice", (string)Rows(1, before)[0]["UserName"]);
            Assert.Equal("10.0.0.7", (string)Rows(1, before)[0]["ClientHostList"]);
            Assert.Equal("C:\\Finance\\plan.docx", (string)Rows(2, before)[0]["FileFolderName"]);

            // A folder report stopped once walks its folders again on its next run.
            DefaultCollector folders = new EmptyFoldersReport(new Hashtable { { "COLLECTOR_ID", 8L }, { "IS_ENABLED", true }, { "FSEnumerator", "FileAnalysisAgent.DataCollectors.FileSystemEnumerators.DirectoryEnumerator" } });
            Hashtable input = new Hashtable { { "COLLECTION_UNIQUE_ID", 605L }, { "REPORT_INPUT", new JObject(new JProperty("FOLDERS", new JArray(Path.Combine(agent.Volume, "Empty")))) } };
            Assert.Equal(FileAnalysisAgent.Constants.SAConstants.ScheduleStatus.SUCCESS, folders.Run(new CollectionParams(input))["cs_status"]);
            folders.Stop();
            Assert.Equal(FileAnalysisAgent.Constants.SAConstants.ScheduleStatus.SUCCESS, folders.Run(new CollectionParams(input))["cs_status"]);
        }

        [Fact]
        public void PacketsAreDumpedWhileTheServerIsDownAndSentWhenItIsBack()
        {
            string bulk = Path.Combine(agent.Volume, "Bulk");
            Directory.CreateDirectory(bulk);
            JArray inodes = new JArray(Enumerable.Range(0, 500).Select(i =>
            {
                File.WriteAllText(Path.Combine(bulk, i + ".txt"), "x");
                return (uint)new Mono.Unix.UnixFileInfo(Path.Combine(bulk, i + ".txt")).Inode;
            }));
            int port = agent.Server.Port;
            try
            {
                SetPort(TestServer.FreePort());
                Messenger.Out.SendMessage(AgentToServerMsgType.REQ_GET_PROFILE, null);
                Assert.False(Messenger.Out.IsChannelAlive);
                // Five packets of rows, which the packetizer hands to the forwarder at once.
                CollectorManager.Instance.GenerateReport(new Hashtable { { "ONDEMAND_REPORT", 1L }, { "COLLECTOR_ID", 7L }, { "COLLECTION_UNIQUE_ID", 603L }, { "REPORT_INPUT", new JObject() }, { "INODE_LIST", inodes }, { "DRIVE_LETTER", "C:\\" } });
                Assert.True(TestHost.WaitFor(() => Directory.Exists(Path.Combine(agent.Root, "ODDump")) && Directory.GetFiles(Path.Combine(agent.Root, "ODDump")).Length >= 4));

                int before = agent.Server.RequestsTo("tabs/agentData").Count;
                SetPort(port);
                new FsAliveCheckTaskCb().TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
                Assert.True(Messenger.Out.IsChannelAlive);
                Assert.True(TestHost.WaitFor(() => Rows(7, before).Count == 500));
                // A file is deleted once the server took it.
                Assert.True(TestHost.WaitFor(() => Directory.GetFiles(Path.Combine(agent.Root, "ODDump")).Length == 0));
            }
            finally
            {
                SetPort(port);
                Directory.Delete(bulk, true);
            }
        }

        [Fact]
        public void ChannelFallsBackToTheNextHostAndRecovers()
        {
            int port = agent.Server.Port;
            SetPort(TestServer.FreePort());
            FapDataStore.preferredName = "ServerName";
            Assert.Null(Messenger.Out.SendMessage(AgentToServerMsgType.REQ_GET_PROFILE, null));
            Assert.Equal(ScheduleTaskState.Enabled, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));
            FsAliveCheckTaskCb aliveCheck = new FsAliveCheckTaskCb();
            aliveCheck.TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
            Assert.Equal("ServerFQDN", FapDataStore.preferredName);

            SetPort(port);
            aliveCheck.TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
            Assert.True(Messenger.Out.IsChannelAlive);
            Assert.Equal(ScheduleTaskState.NotCreated, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));
        }

        [Fact]
        public void IncidentProfilesMarkFilesAndDrives()
        {
            CriteriaManager criteria = new CriteriaManager(new Hashtable(), true);
            FileRecord plan = new FileRecord(new FileInfo(Path.Combine(agent.Volume, "Finance", "plan.docx")));
            FileRecord notes = new FileRecord(new FileInfo(Path.Combine(agent.Volume, "Finance", "notes.txt")));
            Assert.True(criteria.CheckCriteria(plan));
            Assert.True(criteria.CheckCriteria(notes));
            Assert.True(plan.fileRecordStruct.isIncident);
            Assert.Equal(new List<long> { 31 }, plan.fileRecordStruct.incidentResults);
            Assert.False(notes.fileRecordStruct.isIncident);

            DriveInformation drive = AllDrives.GetAllDrives().Single();
            criteria.CheckCriteria(drive);
            Assert.True(drive.IsIncident);
            Assert.Equal(new List<long> { 32 }, drive.IncidentResults);
        }

        [Fact]
        public void BusinessHoursPauseAScanThatMayNotRunThenAndResumeIt()
        {
            BusinessHourSettings allWeek = BusinessHoursManager.Instance.BHS;
            Assert.True(allWeek.isBusinessHour(DateTime.Now));
            Assert.False(new BusinessHourSettings(new Hashtable { { "selected", false } }).isBusinessHour(DateTime.Now));
            BusinessHourSettings weekdays = new BusinessHourSettings(new Hashtable { { "selected", true }, { "FromTime", "{\"OBJECT_NAME\":\"9\"}" }, { "ToTime", "{\"OBJECT_NAME\":\"17\"}" }, { "Days", "2,3,4,5,6" } });
            Assert.True(weekdays.isBusinessHour(new DateTime(2026, 12, 14, 10, 0, 0)));
            Assert.False(weekdays.isBusinessHour(new DateTime(2026, 12, 14, 18, 0, 0)));
            Assert.False(weekdays.isBusinessHour(new DateTime(2026, 12, 13, 10, 0, 0)));

            // The full scan (schedule 14) pauses at once during business hours.
            int before = agent.Server.RequestsTo("tabs/agentData").Count;
            RunSchedule(14);
            string status = File.ReadAllText(Path.Combine(agent.Root, "SAStatus", "ScheduleInterimState", "SCH_14"));
            Assert.Contains("\"cs_status\":4", status);
            Assert.Empty(Rows(4, before));

            // Once its run time has passed, the paused scan waits for the hours to end instead of
            // starting over.
            File.WriteAllText(Path.Combine(agent.Root, "SAStatus", "SCH_14.txt"), "{\"cs_status\":4,\"ReportGenerationID\":1,\"next_run_time\":0}");
            RunSchedule(14);
            Assert.Equal(status, File.ReadAllText(Path.Combine(agent.Root, "SAStatus", "ScheduleInterimState", "SCH_14")));
        }

        [Fact]
        public void DiskUsageIsPostedWithIncidentMarks()
        {
            int before = agent.Server.RequestsTo("tabs/agentData").Count;
            RunSchedule(13);
            Assert.True(TestHost.WaitFor(() => Rows(3, before).Count == 1));
            JObject row = Rows(3, before)[0];
            Assert.Equal("C:\\", (string)row["DriveLetter"]);
            Assert.Equal(250, (long)row["FreeSpace"]);
            Assert.NotNull(row["MediaType"]);
            Assert.Equal(1, (long)JObject.Parse(File.ReadAllText(Path.Combine(agent.Root, "SAStatus", "SCH_13.txt")))["lss_count"]);
        }

        private void UseBusinessHours(bool enabled)
        {
            BusinessHoursManager.Instance.UpdateConf("{\"BUSINESS_HOURS_SETTINGS\":{\"selected\":" + (enabled ? "true" : "false") + ",\"FromTime\":{\"OBJECT_NAME\":\"0\"},\"ToTime\":{\"OBJECT_NAME\":\"24\"},\"Days\":\"1,2,3,4,5,6,7\"}}");
        }

        [Fact]
        public void FullScanPostsEveryNodeResumesFromItsSavedNodeAndThenOnlyChangesArePosted()
        {
            try
            {
                System.IO.Filesystem.Ntfs.NtfsReader reader = new System.IO.Filesystem.Ntfs.NtfsReader("C:\\", System.IO.Filesystem.Ntfs.RetrieveMode.All);
                List<System.IO.Filesystem.Ntfs.NtfsReader.NodeWrapper> nodes = reader.GetNodes(null, 0).ToList();
                Assert.Equal(4, nodes.Count);

                // Generation 2 paused; the agent stopped while it was past the first node.
                Directory.CreateDirectory(Path.Combine(agent.Root, "SAStatus", "ScheduleInterimState"));
                File.WriteAllText(Path.Combine(agent.Root, "SAStatus", "SCH_14.txt"), "{\"cs_status\":4,\"ReportGenerationID\":1,\"next_run_time\":0}");
                Hashtable driveStatus = new Hashtable { { "NodeIndex", nodes[0].NodeIndex }, { "cs_status", 1 }, { "ReportGenerationID", 2L } };
                File.WriteAllText(Path.Combine(agent.Root, "SAStatus", "ScheduleInterimState", "SCH_14"), Utility.JsonAPI.ObjectToJsonString(new Hashtable { { "C:\\", driveStatus } }));
                UseBusinessHours(false);
                int before = agent.Server.RequestsTo("tabs/agentData").Count;
                RunSchedule(14);
                Assert.True(TestHost.WaitFor(() => Rows(4, before).Count == 3));
                Assert.DoesNotContain(Rows(4, before), row => (string)row["LocalPath"] == nodes[0].FullName);
                Assert.Contains(Rows(4, before), row => (string)row["LocalPath"] == "C:\\Finance\\plan.docx" && (bool)row["IsIncident"]);

                // The next run is a full scan again, which also saves the journal state.
                before = agent.Server.RequestsTo("tabs/agentData").Count;
                RunSchedule(14);
                Assert.True(TestHost.WaitFor(() => Rows(4, before).Count == 4));
                Assert.True(File.Exists(Path.Combine(agent.Root, "JournalState", "Journal_C")));

                Thread.Sleep(1100);
                File.AppendAllText(Path.Combine(agent.Volume, "Finance", "notes.txt"), " changed");
                before = agent.Server.RequestsTo("tabs/agentData").Count;
                RunSchedule(15);
                Assert.True(TestHost.WaitFor(() => Rows(5, before).Count == 1));
                Assert.Equal("C:\\Finance\\notes.txt", (string)Rows(5, before)[0]["LocalPath"]);
            }
            finally
            {
                UseBusinessHours(true);
            }
        }

        [Fact]
        public void SecurityDescriptorsArePostedOncePerDescriptorWithExcessiveAccessMarked()
        {
            int before = agent.Server.RequestsTo("tabs/agentData").Count;
            RunSchedule(16);
            Assert.True(TestHost.WaitFor(() => Rows(6, before).Count >= 2));
            List<JObject> rows = Rows(6, before);
            Assert.Equal(rows.Count, rows.Select(row => (string)row["SECURITY_UNIQUE_KEY"]).Distinct().Count());
            Assert.Single(rows, row => (bool)row["IS_EXCESSIVE"]);
            Assert.EndsWith(":666", (string)rows.Single(row => (bool)row["IS_EXCESSIVE"])["SECURITY_UNIQUE_KEY"]);
            Assert.Contains("\"cs_status\":3", File.ReadAllText(Path.Combine(agent.Root, "SAStatus", "SCH_16.txt")));

            // A configured drive that cannot be read fails the run.
            CollectorManager.Instance.ConfiguredDrives["D"] = "D:\\";
            try
            {
                RunSchedule(16);
                Assert.Contains("\"cs_status\":2", File.ReadAllText(Path.Combine(agent.Root, "SAStatus", "SCH_16.txt")));
            }
            finally
            {
                CollectorManager.Instance.ConfiguredDrives.Remove("D");
            }
        }

        [Fact]
        public void GivenInodesAreReadAgainOnDemand()
        {
            System.IO.Filesystem.Ntfs.NtfsReader reader = new System.IO.Filesystem.Ntfs.NtfsReader("C:\\", System.IO.Filesystem.Ntfs.RetrieveMode.All);
            uint plan = reader.GetNodes(null, 0).Single(node => node.Name == "plan.docx").NodeIndex;
            int before = agent.Server.RequestsTo("tabs/agentData").Count;
            CollectorManager.Instance.GenerateReport(new Hashtable { { "ONDEMAND_REPORT", 1L }, { "COLLECTOR_ID", 7L }, { "COLLECTION_UNIQUE_ID", 604L }, { "REPORT_INPUT", new JObject() }, { "INODE_LIST", new JArray(plan) }, { "DRIVE_LETTER", "C:\\" } });
            Assert.True(TestHost.WaitFor(() => Rows(7, before).Count == 1));
            Assert.Equal("C:\\Finance\\plan.docx", (string)Rows(7, before)[0]["LocalPath"]);
        }
    }
}
