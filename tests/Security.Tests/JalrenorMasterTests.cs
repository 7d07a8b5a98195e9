using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Constants;
using JalrenorMaster.Communication;
using JalrenorMaster.Schedules;
using log4net.Appender;
using Scheduler;
using Xunit;

namespace Security.Tests
{
    public class JalrenorMasterTests
    {
        private static MemoryAppender CaptureLog()
        {
            MemoryAppender appender = new MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(appender);
            return appender;
        }

        /// <summary>
        /// A receiver in its own process, as the agents are; it prints "notif|sender|text".
        /// </summary>
        private static System.Diagnostics.Process Peer(string name)
        {
            System.Diagnostics.Process peer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "IpcPeer.exe receive " + name)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            Assert.Equal("ready", TestHost.ReadLine(peer));
            return peer;
        }

        [Fact]
        public void MasterFetchesServerInfoAndBroadcastsIt()
        {
            TestHost.UseTempInstall("JalrenorMaster.exe");
            string info = "{\"ServerName\":\"localhost\",\"AGENT_ID\":5,\"IS_ENABLED\":true}";
            System.Diagnostics.Process[] peers = { Peer("FAPAgent"), Peer("FileAnalysisAgent"), Peer("BravaTix") };
            try
            {
                using (TestServer server = new TestServer())
                {
                    server.Register();
                    server.Answers["configuration/getAgentServerInfo"] = info;

                    typeof(JalrenorDataStore).Assembly.GetType("JalrenorMaster.StartUp.MasterMain")
                        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { new[] { ">JalrenorMaster.log" } });

                    Assert.Single(server.RequestsTo("configuration/getAgentServerInfo"));
                    Assert.Equal(ScheduleTaskState.NotCreated, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_AGENT_INFO_QUERY));
                    Assert.Equal("5", JalrenorDataStore.Get(RegText.KEY_FAP_AGENT_ID));
                    // Fields: notification id, sender, text. Programs that earlier tests started in
                    // this process may still send to the same names; their messages are skipped.
                    Func<System.Diagnostics.Process, IpcNotifType, string[]> read = (peer, type) =>
                    {
                        string[] message;
                        do
                        {
                            message = TestHost.ReadLine(peer).Split(new[] { '|' }, 3);
                        }
                        while (message[0] != ((int)type).ToString());
                        return message;
                    };
                    string[] agent = read(peers[0], IpcNotifType.INFO_FROM_JALRENOR_MASTER);
                    string[] analysis = read(peers[1], IpcNotifType.INFO_FROM_JALRENOR_MASTER);
                    string[] endpoint = read(peers[2], IpcNotifType.IpcOpSetProperty);
                    Assert.Equal(new[] { ((int)IpcNotifType.INFO_FROM_JALRENOR_MASTER).ToString(), info }, new[] { agent[0], agent[2] });
                    Assert.Equal(new[] { ((int)IpcNotifType.INFO_FROM_JALRENOR_MASTER).ToString(), info }, new[] { analysis[0], analysis[2] });
                    Assert.Equal(new[] { ((int)IpcNotifType.IpcOpSetProperty).ToString(), info }, new[] { endpoint[0], endpoint[2] });
                }
            }
            finally
            {
                foreach (System.Diagnostics.Process peer in peers)
                {
                    peer.Kill();
                }
                ScheduleManager.Instance.DeleteScheduleTask(SchedulerTaskId.TRUNCATE_OLD_LOG_FILES);
                ScheduleManager.Instance.DeleteScheduleTask(SchedulerTaskId.FAP_DRIVER_HEALTH_COMMAND);
            }
        }

        [Fact]
        public void ChannelFallsBackWhenTheServerIsDownAndRecovers()
        {
            TestHost.UseTempInstall("JalrenorMaster.exe");
            int port = TestServer.FreePort();
            TestHost.SeedRegistry(port);
            JalrenorDataStore.preferredName = "ServerName";
            Assert.True(JalrenorDataStore.Initialize());

            Assert.Null(Messenger.Out.SendMessage(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, null));
            Assert.False(Messenger.Out.IsChannelAlive);
            Assert.Equal(ScheduleTaskState.Enabled, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));

            FsAliveCheckTaskCb aliveCheck = new FsAliveCheckTaskCb();
            aliveCheck.TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
            Assert.Equal("ServerFQDN", JalrenorDataStore.preferredName);
            Assert.False(Messenger.Out.IsChannelAlive);

            using (TestServer server = new TestServer(port))
            {
                aliveCheck.TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1);
                Assert.True(Messenger.Out.IsChannelAlive);
                Assert.Equal(ScheduleTaskState.NotCreated, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));
                Assert.Equal("{}", Messenger.Out.SendMessage(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, null));
            }
        }

        [Fact]
        public void DriverHealthCommandLogsTheDriverState()
        {
            string root = TestHost.UseTempInstall();
            string state = Path.Combine(root, "driver-state");
            File.WriteAllText(state, "running\nC:\\\n");
            Environment.SetEnvironmentVariable("FAPMONITOR_STATE", state);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestHost.RepoRoot, "stubs", "bin") + ":" + path);
            MemoryAppender log = CaptureLog();
            try
            {
                new DriverHealthCommandTask().TaskToExecute(SchedulerTaskId.FAP_DRIVER_HEALTH_COMMAND, "DriverHealthCommandTask", 30);
                string text = string.Join("\n", log.GetEvents().Select(e => e.RenderedMessage));
                Assert.Contains("4  RUNNING", text);
                Assert.Contains("C:\\", text);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("FAPMONITOR_STATE", null);
                log4net.LogManager.ResetConfiguration();
            }
        }

        /// <summary>
        /// Makes the local time now equal the given time of day, through a zone compiled by zic.
        /// </summary>
        private static void SetLocalTime(string root, TimeSpan timeOfDay)
        {
            double minutes = Math.Round((timeOfDay - DateTime.UtcNow.TimeOfDay).TotalMinutes);
            minutes = ((minutes % 1440) + 1440 + 720) % 1440 - 720;
            string offset = (minutes < 0 ? "-" : "") + (int)Math.Abs(minutes) / 60 + ":" + ((int)Math.Abs(minutes) % 60).ToString("00");
            File.WriteAllText(Path.Combine(root, "zone"), "Zone\tTest\t" + offset + "\t-\tTST\n");
            System.Diagnostics.Process.Start("zic", "-d \"" + root + "\" \"" + Path.Combine(root, "zone") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("TZ", Path.Combine(root, "Test"));
            TimeZoneInfo.ClearCachedData();
        }

        [Fact]
        public void OldLogsArePrunedOnlyAfterMidnight()
        {
            string root = TestHost.UseTempInstall();
            string old = Path.Combine(root, "logs", "old.log");
            string recent = Path.Combine(root, "logs", "recent.log");
            File.WriteAllText(old, "x");
            File.WriteAllText(recent, "x");
            File.SetLastAccessTime(old, DateTime.Now.AddDays(-20));
            File.SetLastAccessTime(recent, DateTime.Now.AddDays(-2));
            try
            {
                SetLocalTime(root, new TimeSpan(12, 0, 0));
                new TruncateOldLogFilesTaskCb().TaskToExecute(SchedulerTaskId.TRUNCATE_OLD_LOG_FILES, "TruncateOldLogFilesTask", 30);
                Assert.True(File.Exists(old));

                SetLocalTime(root, new TimeSpan(0, 10, 0));
                Assert.Equal(0, DateTime.Now.Hour);
                new TruncateOldLogFilesTaskCb().TaskToExecute(SchedulerTaskId.TRUNCATE_OLD_LOG_FILES, "TruncateOldLogFilesTask", 30);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
