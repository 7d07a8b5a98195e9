using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Constants;
using JalrenorUI;
using Newtonsoft.Json.Linq;
using Utility.Ipc;
using Utility.Ipc.Messages;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// JalrenorUI in its own process on its own Xvfb display, with the test standing in for the
    /// Agent as "FAPAgent".
    /// </summary>
    public class JalrenorUIFixture : IDisposable
    {
        public readonly TestReceiver Agent = new TestReceiver("FAPAgent");
        public readonly Process UI;
        private readonly Process xvfb;

        public JalrenorUIFixture()
        {
            xvfb = TestHost.StartXvfb();
            string root = TestHost.InstallProgram("JalrenorUI.exe", 1, false);
            UI = TestHost.Start(root, "JalrenorUI.exe");
        }

        public static void Run(string program, string args, string input)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardInput = input != null }))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                process.WaitForExit(10000);
            }
        }

        public void Dispose()
        {
            UI.Kill();
            TestHost.StopXvfb(xvfb);
            Agent.Dispose();
        }
    }

    public class JalrenorUITests : IClassFixture<JalrenorUIFixture>
    {
        private readonly JalrenorUIFixture ui;

        public JalrenorUITests(JalrenorUIFixture ui)
        {
            this.ui = ui;
        }

        private AsyncStringMessage Next(IpcNotifType type, int seen)
        {
            Func<AsyncStringMessage[]> of = () => { lock (ui.Agent.Messages) return ui.Agent.Messages.Where(m => m.NotificationID == type).ToArray(); };
            Assert.True(TestHost.WaitFor(() => of().Length > seen));
            return of()[seen];
        }

        [Fact]
        public void UiAnnouncesItsSessionAndProcessToTheAgent()
        {
            JObject announce = JObject.Parse(Next(IpcNotifType.NEW_UI_PROCESS, 0).StrData);
            Assert.Equal(ui.UI.Id, (int)announce["ProcessID"]);
        }

        /// <summary>
        /// Copies the path and answers the dialog it raises with the key, if any; returns the
        /// audit the UI sends.
        /// </summary>
        private JObject Copy(string path, string dialog, string key, int seen)
        {
            JalrenorUIFixture.Run("xclip", "-selection clipboard", path);
            if (dialog != null)
            {
                string window = "";
                Assert.True(TestHost.WaitFor(() => (window = Search(dialog)).Length > 0));
                JalrenorUIFixture.Run("xdotool", "key --window " + window + " " + key, null);
            }
            return JObject.Parse(Next(IpcNotifType.DB_ACTION, seen).StrData);
        }

        public static string Search(string title)
        {
            using (Process search = Process.Start(new ProcessStartInfo("xdotool", "search --name \"" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                return search.StandardOutput.ReadLine() ?? "";
            }
        }

        [Fact]
        public void CopiesFollowThePolicyAndAreAudited()
        {
            int process = (int)JObject.Parse(Next(IpcNotifType.NEW_UI_PROCESS, 0).StrData)["ProcessID"];
            string policy = new JArray("{\"localCopy\":{\"method\":2,\"message\":\"Local copies are blocked\"},\"networkCopy\":{\"method\":3,\"message\":\"Copy from the share?\"},\"isAuditingEnabled\":true}").ToString();
            Assert.Equal(IPCDispatchResult.Success, TestHost.Send("JalrenorUI" + process, policy, IpcNotifType.SET_NOTIFY_USER_CONFIGURATION_FOR_CLIPBOARD, IpcMessageType.AsyncStringMessage));
            Thread.Sleep(500);

            JObject allowed = Copy(@"\\fileserver\Finance\plan.docx", "Copy from the share?", "Return", 0);
            Assert.False((bool)allowed["IsBlocked"]);
            Assert.True((bool)allowed["IsNetworkCopy"]);
            Assert.Equal(@"\\fileserver\Finance\plan.docx", (string)JArray.Parse((string)allowed["CopyContent"])[0]);

            Assert.True((bool)Copy(@"\\fileserver\Finance\budget.xlsx", "Copy from the share?", "Escape", 1)["IsBlocked"]);
            Assert.True((bool)Copy(@"C:\Data\notes.txt", "Copy blocked", "Return", 2)["IsBlocked"]);
        }

        [Fact]
        public void RemovedVolumesLeaveTheDriveTypeCache()
        {
            string wmi = Path.Combine(Path.GetTempPath(), "security-wmi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(wmi);
            Environment.SetEnvironmentVariable("SECURITY_WMI_PATH", wmi);
            DriveUtil.driveTypeMap["Z"] = DriveType.Network;
            DriveUtil.NotifyPluginPlugOut();
            File.WriteAllText(Path.Combine(wmi, "z-out.event.json"), "{\"__CLASS\":\"Win32_VolumeChangeEvent\",\"EventType\":3,\"DriveName\":\"Z:\"}");
            Assert.True(TestHost.WaitFor(() => !DriveUtil.driveTypeMap.ContainsKey("Z")));
        }
    }
}
