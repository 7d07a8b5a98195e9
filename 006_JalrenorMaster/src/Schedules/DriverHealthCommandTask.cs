/*
 * Scheduled task that records the state of the fapmonitor service and its filter instances in the
 * log. On each run it starts cmd with "sc query" and "fltmc instances" in turn, reads the full
 * standard output and writes it to the log.
 */
using Scheduler;
using JalrenorMaster.Log;
using JalrenorMaster.Communication;
using Utility.Ipc;


using Utility;
using System.Diagnostics;

namespace JalrenorMaster.Schedules
{
    public class DriverHealthCommandTask : ScheduleTaskCallback
    {
        /// <summary>
        /// Post-incremented in the log call, so the first run logs 0.
        /// </summary>
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            Logger.JalrenorMaster.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);

            ExecuteCommandAndPrint("sc query fapmonitor");
            ExecuteCommandAndPrint("fltmc instances -f fapmonitor");
        }

        private void ExecuteCommandAndPrint(string command)
        {
            // "/c" makes cmd run the single command and then exit.
            ProcessStartInfo info = new ProcessStartInfo("cmd", "/c " + command);
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.Verb = "runas";
            Process p = new Process { StartInfo = info };
            p.Start();

            // ReadToEnd blocks until the command closes its output, so each command finishes
            // before the next one starts.
            string s = p.StandardOutput.ReadToEnd();
            Logger.JalrenorMaster.InfoFormat(">>>>> EXECUTING command:: " + command);
            Logger.JalrenorMaster.InfoFormat(s);
        }
        
    }
}
