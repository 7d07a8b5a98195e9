/*
 * Prepares the agent's process environment and starts its subsystems. SetEnvironment picks a
 * driver folder from the Windows version, stores it in Dir_Driver and appends it and ..\lib to
 * this process's PATH. IsWindowsServer sets isEndpoint, which later steps read to skip server-only
 * work. PrimaryInitialization brings up the data store, IPC, profile and exclude rules, periodic
 * schedules, the classification listener and native helpers in that order, and it logs failures
 * instead of throwing them. ProcessNames is shared with UIManager, which relaunches the named
 * helpers in user sessions, and InitializeDriver sets up the monitor service under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;
using Agent.Common;
using Agent.Communication;
using Agent.DataClassifier;
using Agent.Log;
using Agent.Native;
using Agent.Reports;
using Agent.Reports.Exclude;
using Agent.Schedule;
using Agent.Services;
using Newtonsoft.Json.Linq;
using Scheduler;
using Utility;
using Constants;
using Agent.UI;

namespace Agent.StartUp
{
    public static class Initializer
    {
        #region Driver Directories

        // Directories and General Artifacts

        private const string Dir_x86 = @"\x86";

        private const string Dir_x64 = @"\x64";

        private const string Dir_WXP = @"\..\lib\WXP";

        private const string Dir_VISTA = @"\..\lib\VISTA";

        private const string Dir_WIN_7 = @"\..\lib\WIN7";

        private const string Dir_WIN_8 = @"\..\lib\WIN8";

        private const string Dir_WIN_8_1 = @"\..\lib\WIN8.1";

        private const string Dir_WIN_10 = @"\..\lib\WIN10";

        /// <summary>
        /// Null until SetEnvironment runs, and it stays null there when the OS version matches none
        /// of the branches.
        /// </summary>
        public static string Dir_Driver = null;

        private const string Env_Path = @"Path";

        /// <summary>
        /// Written only inside InitializeDriver under driverInitializeLock; it becomes true once
        /// monitor service setup has succeeded.
        /// </summary>
        public static Boolean DriverStatus = false;

        /// <summary>
        /// Defaults to false, so code that reads it before IsWindowsServer runs treats the machine
        /// as a server.
        /// </summary>
        public static bool isEndpoint = false;

        /// <summary>
        /// Helper executable names without ".exe". PrimaryInitialization adds "JalrenorUI".
        /// </summary>
        public static List<String> ProcessNames = new List<string>();

        #endregion

        #region Windows API

        const int OS_ANYSERVER = 29;

        /// <summary>
        /// IsOS is exported from shlwapi.dll by ordinal, hence the "#437" entry point; it is passed
        /// OS_ANYSERVER and returns true on server editions.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        extern static bool IsOS(int os);
        #endregion

        public static void IsWindowsServer()
        {
            // A registry value, when present, overrides the OS check. Convert.ToBoolean maps a
            // nonzero number to true and a "True" or "False" string to its value, so a value of 1
            // makes even a server run as an endpoint.
            object demoValue = Utility.RegistryAPI.Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP", "IsDemoEndpoint");
            try
            {
                if (demoValue != null)
                {
                    isEndpoint = Convert.ToBoolean(demoValue);
                    Logger.Default.InfoFormat("IsDemoEndpoint: {0}", demoValue);
                }
                else {
                    isEndpoint = !IsOS(OS_ANYSERVER);
                }
            }
            catch (Exception ex)
            {
                Logger.Default.ErrorFormat("Exception in IsWindowsServer: {0}", ex);
                // With no override, or when the value cannot be converted (a string such as "yes"
                // throws FormatException), the result falls back to the OS edition: isEndpoint is
                // true only when IsOS reports a non-server.
                isEndpoint = !IsOS(OS_ANYSERVER);
            }
        }

        public static void SetEnvironment()
        {
            // binDir is the current directory and not the executable's folder, so every path built
            // below depends on the working directory the process was started in.
            String binDir = Directory.GetCurrentDirectory();

            String envPath = null, libDir = null, driverDir = null;

            Logger.Default.Info("Setting Environment...");

            // Identify Operating System
            if (IntPtr.Size == 4)
            {
                Logger.Default.Info("Processor Type :: 32 Bit");
            }
            else if (IntPtr.Size == 8)
            {
                Logger.Default.Info("Processor Type :: 64 Bit");
            }
            else
            {
                Logger.Default.Error("ERROR :: Processor Architecture Unknown");
            }

            int major = Environment.OSVersion.Version.Major;
            int minor = Environment.OSVersion.Version.Minor;

            Logger.Default.Info("OS VerSion :: " + Environment.OSVersion.Version.Major
                                + "." + Environment.OSVersion.Version.MajorRevision
                                + "." + Environment.OSVersion.Version.Minor
                                + "." + Environment.OSVersion.Version.MinorRevision
                                + ", " + Environment.OSVersion.Version.Build
                                + ", " + Environment.OSVersion.Version.Revision);

            // Only the major and minor version pick the folder; for example, 6.1 gives binDir +
            // "\..\lib\WIN7". Major 5 and 6.1 also set the recycle bin folder name used by audit
            // actions, and the other versions do not call setRecycleBinFolderName.
            if (major == 5)
            {
                Logger.Default.Info("Identified OS :: WXP");

                driverDir = binDir + Dir_WXP;
                Reports.AuditReport.AuditAction.setRecycleBinFolderName(RecycleBin.FolderName2003);
            }

            else if (major == 6 && minor == 0)
            {
                Logger.Default.Info("Identified OS :: VISTA");

                driverDir = binDir + Dir_VISTA;
            }
            else if (major == 6 && minor == 1)
            {
                Logger.Default.Info("Identified OS :: WIN 7");

                driverDir = binDir + Dir_WIN_7;
                Reports.AuditReport.AuditAction.setRecycleBinFolderName(RecycleBin.FolderName2008R2);
            }
            else if (major == 6 && minor == 2)
            {
                Logger.Default.Info("Identified OS :: WIN 8");

                driverDir = binDir + Dir_WIN_8;
            }
            else if (major == 6 && minor == 3)
            {
                Logger.Default.Info("Identified OS :: WIN 8.1");
                driverDir = binDir + Dir_WIN_8_1;
            }
            else if (major == 10)
            {
                Logger.Default.Info("Identified OS :: WIN 10");
                driverDir = binDir + Dir_WIN_10;
            }

            Logger.Default.InfoFormat(".Net Version : {0}",
                Environment.Version.ToString());

            //plugin unplug event service
            try
            {
                // Wrapped on its own so a failure in USB notification setup is logged and does not
                // stop the PATH update below.
                NotifyUSBEvents.NotifyPluginPlugOut();
            }
            catch (Exception ex)
            {
                Logger.Default.ErrorFormat("Error in notify pluginplugout " + ex.Message);
            }

            Dir_Driver = driverDir;

            libDir = binDir + @"\..\lib";

            // For example, with binDir C:\A\bin on 6.1, PATH gains
            // ";C:\A\bin\..\lib;C:\A\bin\..\lib\WIN7". A null driverDir is joined as an empty
            // string, which leaves an empty last entry.
            envPath = Environment.GetEnvironmentVariable(Env_Path) + ";" + libDir + ";" + driverDir;
            // This changes only this process's environment block, so native library loads and
            // child processes started later see it, while the system-wide PATH stays unchanged.
            Environment.SetEnvironmentVariable(Env_Path, envPath);

            Logger.Default.Info("Current System PATH :: " + Environment.GetEnvironmentVariable(Env_Path));
        }

        /// <summary>
        /// Runs each startup step in turn inside one try block, so an exception skips every step
        /// after it. The method returns true whatever failed.
        /// </summary>
        public static bool PrimaryInitialization()
        {
            // Load Data Store
            Logger.Default.InfoFormat("-------------------------------------------------- * PrimaryInitialization Started * ---");
            try
            {
                //Start TimeSchedule and Start Service
                if (!isEndpoint) {
                    // Only servers start the scheduler here, but StartInitialScheduleTasks still
                    // creates the periodic tasks on endpoints.
                    ScheduleManager.Instance.Start();
                }

                #region abstract one
                Common.FapDataStore.Initialize();

                Common.FapDataStore.CreateCrashDumpRegistries();


                #region Starting the FAP Agent Communications
                IpcMessengerChannel.Initialize();
                // This check and the profile checks below only log, and startup goes on with
                // whatever part was not initialized.
                if (!Common.FapDataStore.IsServerInfoInitialized())
                {
                    Logger.Default.Error("EXCEPTION :: FapServer Name/Protocol/Port not initialized!!");
                }

                Logger.ServerReports.ErrorFormat("isEndpoint: " + isEndpoint.ToString());

                if (!isEndpoint)
                {
                    if (!ReportProfileManager.Audit.IsInitialized)
                    {
                        Logger.Default.ErrorFormat("EXCEPTION :: AuditProfileManager not initialized!!");
                    }

                    if (!ReportProfileManager.Alert.IsInitialized)
                    {
                        Logger.Default.ErrorFormat("EXCEPTION :: AlertProfileManager not initialized!!");
                    }

                    if (!ReportProfileManager.FileAuditIncident.IsInitialized)
                    {
                        Logger.Default.ErrorFormat("EXCEPTION :: IncidentProfileManager not initialized!!");
                    }

                    // Initialize Exclude Rules
                    if (!ExcludeConfManager.Instance.Initialize())
                    {
                        Logger.Default.ErrorFormat("EXCEPTION :: Exclude configurations not initialized!!");
                    }


                    ReportProfileFetchTaskCb taskHandlerReportProfileDownload = new ReportProfileFetchTaskCb();
                    // Calls the handler directly once at startup, separately from the periodic
                    // ReportProfileFetch schedule created in StartInitialScheduleTasks.
                    taskHandlerReportProfileDownload.TaskToExecute(10001, "Get Report Profile On StartUP", 0);
                }

                //Schedule the poll to see if UI is alive or not
                UIAliveCheckTask taskHandlerUIAliveCheck = new UIAliveCheckTask();
                // The same direct call is made for the UI check, so it runs once before its
                // periodic schedule exists.
                taskHandlerUIAliveCheck.TaskToExecute(10003, "Periodically check if UIProcess is running", 0);

                #endregion

                StartInitialScheduleTasks();

                #endregion

                //Start consumer for just in time data classification
                if (!ClassifyEventListener.Instance.Initialize())
                {
                    Logger.Default.ErrorFormat("EXCEPTION :: ClassifyEventListener not initialized!!");
                }

                try
                {
                    // "JalrenorUI" is added before CheckAndStopRunningApps, so helpers left from a
                    // previous run are killed before NativeMain starts.
                    ProcessNames.Add("JalrenorUI");
                    CheckAndStopRunningApps();
                    NativeApi.NativeMain.Initialize(ProcessNames);
                }
                catch (Exception e)
                {
                    Logger.FolderConfig.ErrorFormat("NativeApi initialization failed: {0}", e);
                }

                // Sent last, after IPC and native setup, and skipped entirely if any earlier step
                // threw.
                SendSystemInformation();//Collect system configurations
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION :: Primary Initilization :: {0}", e);
            }
            Logger.Default.InfoFormat("------------------------ * PrimaryInitialization Ended * ------------------------");
            return true;
        }
        /// <summary>
        /// Kills every running process whose name is in ProcessNames, plus ClipboardMonitor. Each
        /// Kill has its own catch, so a process that has already exited or refuses access does not
        /// stop the rest.
        /// </summary>
        internal static void CheckAndStopRunningApps()
        {
            //stop ClipboardMonitor from getting invoked when agent restarts
            ProcessNames.Add("ClipboardMonitor");
            try
            {
                foreach (string appName in ProcessNames)
                {
                    foreach (Process pro in Process.GetProcessesByName(appName))
                    {
                        try
                        {
                            pro.Kill();
                        }
                        catch (Exception e)
                        {
                            Logger.Default.ErrorFormat("Exception in CheckAndStopRunningApps for processName: {0} is {1}", appName, e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("Exception in CheckAndStopRunningApps: {0}", e);
            }
            // This runs after the catch, so ClipboardMonitor is removed again even when
            // enumeration failed, which keeps it out of the list UIManager uses to relaunch
            // helpers. Remove drops one occurrence, matching the single Add above.
            ProcessNames.Remove("ClipboardMonitor");
        }
        /**
        * Desc: Sends the system drive information to the FAPServer.
        * 
        * @param none.
        * -
        * @return none.
        * 
        */
        private static void SendSystemInformation()
        {
            // %SystemDrive% expands to something like "C:", giving the message {"System
            // Drive":"C:"}.
            String driveName = System.Environment.ExpandEnvironmentVariables("%SystemDrive%");
            JObject jsystemDrive = new JObject();
            jsystemDrive.Add("System Drive", driveName);
            if (jsystemDrive != null
                && Messenger.Out.IsChannelAlive)
            {
                // A null reply from SendMessage is treated as a failed send; it is logged and
                // nothing is retried.
                if (Messenger.Out.SendMessage(
                            AgentToServerMsgType.SystemInfo,
                            JsonAPI.ObjectToJsonString(jsystemDrive)) == null)
                {
                    Logger.Event.InfoFormat("SendSystemInformation : EXCEPTION :: Information can't be sent to FapServer, dumping to file...");
                }
            }
            else if (!Messenger.Out.IsChannelAlive)
            {
                Logger.Event.InfoFormat("SendSystemInformation : EXCEPTION :: Information can't be sent to FapServer, dumping to file...");
            }
        }

        private static Object driverInitializeLock = new Object();
        public static void InitializeDriver()
        {
            // The lock and the DriverStatus check let setup succeed at most once. After a failed
            // setup DriverStatus stays false, so the next call tries again.
            lock (driverInitializeLock)
            {
                if (!DriverStatus)
                {
                    DriverStatus = FsMonitorService.SetupFsMonitorService();
                    if (!DriverStatus)
                    {
                        Logger.Default.ErrorFormat("SetupFsMonitorService Failed.");
                        return;
                    }
                    // The native event listener and volume listing run only after service setup
                    // has succeeded.
                    FsMonitor.StartNativeEventListener();
                    FsMonitor.ListVolumeInfo();
                }
            }
        }

        /// <summary>
        /// Report profile fetching is scheduled only on servers, while the UI alive check and the
        /// driver health check are scheduled on every machine. The values 15, 5 and 30 are passed
        /// to CreateAndEnableScheduleTask for the three tasks.
        /// </summary>
        public static void StartInitialScheduleTasks()
        {
            //Schule the tasks to np post only if the agent is not running as a endpoint
            if (!isEndpoint)
            {
                Logger.Default.Info("Starting All Schedules to communicate with FAP Server");
                //Start Report Fetch Task
                ScheduleManager.Instance.CreateAndEnableScheduleTask(
                    (int)ScheduleTaskId.ReportProfileFetch,
                    "ReportProfileFetchTask",
                    15,
                    new ReportProfileFetchTaskCb());
            }

            Logger.Default.Info("Starting schedule to check for UI alive");
            ScheduleManager.Instance.CreateAndEnableScheduleTask(
                (int)ScheduleTaskId.UIAliveCheck,
                "UIAliveCheckTask",
                5,
                new UIAliveCheckTask());

            //Start Driver Health Check Task
            ScheduleManager.Instance.CreateAndEnableScheduleTask(
                (int)ScheduleTaskId.DriverHealthCheck,
                "DriverHealthCheckQueryTask",
                30,
                new DriverHealthCheckQueryTask());
        }
    }
}
