using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    public class ServiceMonitorTests
    {
        private static readonly string[] Programs = { "JalrenorMaster", "DataSecurityPlusAgent", "FileAnalysisAgent", "BravaTix" };

        private static int Running(string name)
        {
            return Process.GetProcessesByName(name).Length;
        }

        /// <summary>
        /// The program's launcher from the build, copied into the install's bin.
        /// </summary>
        private static void CopyLauncher(string bin, string program)
        {
            File.Copy(Path.Combine(TestHost.RepoRoot, "install", "bin", program), Path.Combine(bin, program));
            Mono.Unix.Native.Syscall.chmod(Path.Combine(bin, program), Mono.Unix.Native.FilePermissions.ACCESSPERMS);
        }

        /// <summary>
        /// Runs file in the install's bin with its registry, as ./start does.
        /// </summary>
        private static ProcessStartInfo StartInfo(string root, string file, string arguments = "")
        {
            string bin = Path.Combine(root, "bin");
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = bin, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = bin;
            return start;
        }

        [Fact]
        public void ServiceStartsWhatIsNotRunningAndStopsEverything()
        {
            using (TestServer server = new TestServer())
            {
                string root = TestHost.InstallProgram("ServiceMonitor.exe", server.Port, false);
                string bin = Path.Combine(root, "bin");
                foreach (string program in Programs)
                {
                    CopyLauncher(bin, program);
                }
                File.Copy(Path.Combine(TestHost.RepoRoot, "install", "conf", "FAPAgentLogger.config"), Path.Combine(root, "conf", "FAPAgentLogger.config"));
                Process master = Process.Start(StartInfo(root, Path.Combine(bin, "JalrenorMaster"), "-"));
                Process service = Process.Start(StartInfo(root, "mono-service", "--no-daemon -l:" + Path.Combine(root, "service.lock") + " ServiceMonitor.exe"));
                try
                {
                    Assert.True(TestHost.WaitFor(() => Programs.All(program => Running(program) == 1)));
                    Assert.False(master.HasExited);
                    string log = Path.Combine(root, "logs", "DataSecurityPlusAgent.log");
                    Assert.True(TestHost.WaitFor(() => TestHost.LogText(log).Contains("PrimaryInitialization Ended")));

                    Mono.Unix.Native.Syscall.kill(service.Id, Mono.Unix.Native.Signum.SIGTERM);
                    Assert.True(TestHost.WaitFor(() => Programs.All(program => Running(program) == 0)));
                    Assert.Contains("Shutdown requested by the service", File.ReadAllText(Path.Combine(root, "logs", "DataSecurityPlusAgent.log")));
                }
                finally
                {
                    foreach (string program in Programs)
                    {
                        foreach (Process process in Process.GetProcessesByName(program))
                        {
                            process.Kill();
                        }
                    }
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                }
            }
        }

        [Fact]
        public void SessionChangesReachTheAgentAsUserSessionReports()
        {
            using (TestServer server = new TestServer())
            {
                Process agent = AgentServiceTests.StartAgent(server, Path.GetTempPath(), false);
                try
                {
                    object change = Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SessionChangeReason.SessionLock, 1 }, null);
                    typeof(Service_Monitor.ServiceMonitor).GetMethod("OnSessionChange", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service_Monitor.ServiceMonitor(), new[] { change });
                    Assert.True(TestHost.WaitFor(() => server.RequestsTo("tabs/userSessionData").Count == 1));
                    Assert.Equal("SessionLock", (string)JArray.Parse(server.RequestsTo("tabs/userSessionData")[0])[0]["Reason"]);
                }
                finally
                {
                    agent.Kill();
                }
            }
        }

        [Fact]
        public void ASecondCopyStartedThroughItsLauncherWhileOneRunsEndsItself()
        {
            using (TestServer server = new TestServer())
            {
                string root = TestHost.InstallProgram("FileAnalysisAgent.exe", server.Port, false);
                CopyLauncher(Path.Combine(root, "bin"), "FileAnalysisAgent");
                ProcessStartInfo info = StartInfo(root, Path.Combine(root, "bin", "FileAnalysisAgent"));
                Process first = Process.Start(info);
                Process second = null;
                try
                {
                    // The configuration is fetched after the instance check.
                    Assert.True(TestHost.WaitFor(() => server.RequestsTo("fileanalysis/getFileAnalysisConfigurations").Count > 0));
                    second = Process.Start(info);
                    Assert.True(second.WaitForExit(10000));
                    Assert.False(first.HasExited);
                }
                finally
                {
                    foreach (Process process in new[] { first, second })
                    {
                        if (process != null && !process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                }
            }
        }
    }
}
