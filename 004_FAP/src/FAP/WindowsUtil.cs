/*
 * Provides Windows helpers for the service monitor: a server-edition check through shlwapi's IsOS
 * export, starting a program from a directory, and killing every process with a given name.
 * ExecuteBatch and StopProcess catch their exceptions and log them through Logger.Me.Error instead
 * of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FAP
{
    class WindowsUtil
    {
        /// <summary>
        /// IsOS is imported by ordinal #437, not by name, and returns true when the running Windows
        /// matches the value passed in.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "#437", SetLastError = true)]
        static extern bool IsOS(int os);

        const int OS_ANYSERVER = 29;

        public static bool IsWindowsServer()
        {
            return IsOS(OS_ANYSERVER);
        }
        const string FAP_SERVER_RPC_DLL = "FapServerRpc.dll";
        /// <summary>
        /// This field is overwritten on each ExecuteBatch call, so it holds only the most recently
        /// started process.
        /// </summary>
        private static volatile Process proc;

        public static void ExecuteBatch(string workingDirectory,string fileName, System.Collections.Generic.List<string> arguments , bool isBatch)
        {
            try
            {
                General.Logging.Logger.Me.Info("Executing the batch file '" + workingDirectory + fileName + "'");
                string argumentText = "";
                proc = new Process();
                proc.StartInfo.WorkingDirectory = workingDirectory;
                // The path is plain concatenation, so workingDirectory must end with a path
                // separator, as ServiceMonitor's installationDirectory does.
                proc.StartInfo.FileName = workingDirectory + fileName;
                proc.StartInfo.UseShellExecute = false;
                if (arguments != null)
                {
                    foreach (string arg in arguments)
                    {
                        // Each argument is wrapped in quotes and followed by a space, so the list
                        // [a, b] gives "a" "b" with a trailing space.
                        argumentText = argumentText + "\"" + arg + "\" ";
                    }
                }
                // The text " >name.log" is appended to the argument string; for [a, b] and the
                // file name M this yields "a" "b"  >M.log, with two spaces before the >.
                proc.StartInfo.Arguments = argumentText + " >" + fileName + ".log";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;

                proc.Start();
                // The call waits for the process to exit only when isBatch is true; the monitor
                // passes false so its polling loop is not held up.
                if (isBatch) {                    
                    proc.WaitForExit();
                }
            }
            catch (Exception ex) { General.Logging.Logger.Me.Error("Exception in Execute :" + fileName + ex.Message + "\n" +ex.InnerException); }
        }

        public static bool StopProcess(string name)
        {
            try
            {
                General.Logging.Logger.Me.Info(" CHecking for the Process  "+name);
                // The name is matched without the .exe extension, and the method still returns
                // true when no process matches.
                Process[] processList = Process.GetProcessesByName(name);
                foreach (Process process in processList)
                {
                        General.Logging.Logger.Me.Info(name+ " Process Stopped");
                        // If Kill throws, the loop ends, any later matches are left running, and
                        // the method returns false.
                        process.Kill();
                }
                return true;
            }
            catch (Exception ex)
            {
                General.Logging.Logger.Me.Error("StopProcess:" + ex);
                return false;
            }
        }

    }
}
