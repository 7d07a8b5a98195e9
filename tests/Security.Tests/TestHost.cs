using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Constants;
using Microsoft.Win32;
using Utility.Ipc;
using Utility.Ipc.Dispatchers;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;
using Xunit;

// The programs share the process's working directory and registry, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// A temporary install folder; the working directory is its bin, as for the programs.
    /// </summary>
    public static class TestHost
    {
        public static string UseTempInstall(params string[] programs)
        {
            string root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            Directory.CreateDirectory(Path.Combine(root, "conf"));
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            foreach (string program in programs)
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), Path.Combine(root, "bin", program));
            }
            Environment.CurrentDirectory = Path.Combine(root, "bin");
            return root;
        }

        /// <summary>
        /// A temporary install with a program and every assembly beside the tests, for running the
        /// program in its own process; its registry is the folder the returned root holds.
        /// </summary>
        public static string InstallProgram(string program, int port, bool endpoint)
        {
            string root = Path.Combine(Path.GetTempPath(), "security-run-" + Guid.NewGuid().ToString("N"));
            foreach (string dir in new[] { "bin", "conf", "logs" })
            {
                Directory.CreateDirectory(Path.Combine(root, dir));
            }
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (file.EndsWith(".dll") || file.EndsWith(".so") || file.EndsWith(program) || file.EndsWith(program + ".config"))
                {
                    File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
                }
            }
            string seed = File.ReadAllText(Path.Combine(RepoRoot, "install", "conf", "registry", "LocalMachine", "software", "welrerel", "fap", "values.xml"));
            seed = seed.Replace(">8800<", ">" + port + "<").Replace(">False<", endpoint ? ">True<" : ">False<");
            string registry = Path.Combine(root, "registry", "LocalMachine", "software", "welrerel", "fap");
            Directory.CreateDirectory(registry);
            File.WriteAllText(Path.Combine(registry, "values.xml"), seed);
            return root;
        }

        public static System.Diagnostics.Process Start(string root, string program, string arguments = "")
        {
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("mono", (program + " " + arguments).Trim()) { UseShellExecute = false, WorkingDirectory = Path.Combine(root, "bin"), RedirectStandardOutput = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            // The program uses its own install's stand-in folders, not those a fixture set here.
            foreach (string setting in new[] { "SECURITY_WMI_PATH", "ROOTTERMINAL_STATE", "PRINTER_SPOOL" })
            {
                info.EnvironmentVariables.Remove(setting);
            }
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(info);
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

        public static string RepoRoot
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..")); }
        }

        /// <summary>
        /// The registry seed of install/conf/registry, with the server on this port.
        /// </summary>
        public static void SeedRegistry(int port)
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP";
            Registry.SetValue(key, "ServerName", "localhost");
            Registry.SetValue(key, "Protocol", "http");
            Registry.SetValue(key, "Port", port.ToString());
            Registry.SetValue(key, "AgentId", "1");
            Registry.SetValue(key, "DomainId", "1");
            Registry.SetValue(key, "UID", "1");
            Registry.SetValue(key, "IsEnabled", "true");
            Registry.SetValue(key, "IsEndpointEnabled", "true");
            Registry.SetValue(key, "IsFAnEnabled", "true");
            Registry.SetValue(key, "IsDemoEndpoint", "False");
        }

        /// <summary>
        /// The next line a child process writes, or null after ten seconds.
        /// </summary>
        public static string ReadLine(System.Diagnostics.Process process)
        {
            System.Threading.Tasks.Task<string> line = process.StandardOutput.ReadLineAsync();
            return line.Wait(10000) ? line.Result : null;
        }

        /// <summary>
        /// A new Xvfb display, which DISPLAY then names for this process and its children. It does
        /// not reset when its last client leaves: Mono's WinForms opens the display twice, and a
        /// reset between the two makes the second open fail.
        /// </summary>
        public static System.Diagnostics.Process StartXvfb()
        {
            System.Diagnostics.Process xvfb = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Xvfb", "-displayfd 1 -noreset -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            return xvfb;
        }

        public static void StopXvfb(System.Diagnostics.Process xvfb)
        {
            xvfb.Kill();
            Environment.SetEnvironmentVariable("DISPLAY", null);
        }

        /// <summary>
        /// Frees the IPC name a program's channel took in this process, so later tests can stand
        /// in for that program.
        /// </summary>
        public static void ReleaseReceiver(Type channel)
        {
            ((IDisposable)channel.GetField("recipient", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Dispose();
        }

        // Sends as the modules' IpcMessengerChannel classes do: the message class picked by name.
        public static IPCDispatchResult Send(string receiver, string text, IpcNotifType notif, IpcMessageType messageType)
        {
            Type type = Assembly.GetAssembly(typeof(IMessage)).GetType("Utility.Ipc.Messages." + messageType);
            using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(new ReceiverGuid(receiver)))
            {
                return dispatcher.Dispatch((IMessage)Activator.CreateInstance(type, new ReceiverGuid(receiver), text, notif));
            }
        }

        /// <summary>
        /// A file a program writes (its log), as it stands; empty while it is missing or held.
        /// </summary>
        public static string LogText(string log)
        {
            try
            {
                using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                return "";
            }
        }

        /// <summary>
        /// Waits up to ten seconds for the condition.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
