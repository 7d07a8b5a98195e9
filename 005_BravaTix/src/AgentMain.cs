/*
 * Sets up the agent process and starts its work. The static constructor registers an assembly
 * resolver that looks for missing managed DLLs under a lib folder next to the base directory. Main
 * takes one of two paths. With the single argument "Uninstall" it reverts storage settings and
 * turns off file classification. Otherwise it extends PATH with the OS-specific native library
 * folders, exits if another instance is running, then initializes logging, the data store and the
 * IPC channel, schedules and runs the configuration fetch, and starts file classification.
 * SetEnvironment runs before the components that may need those native libraries.
 */
using BravaTix.Common;
using BravaTix.Communication;
using BravaTix.Log;
using BravaTix.Schedule;
using Scheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Utility;
using Utility.RootTerminal;

namespace BravaTix
{
    /// <summary>
    /// Entry Class 
    /// </summary>
    class AgentMain
    {
        /// <summary>
        /// Development Paths
        /// </summary>
        /// 
        private const String Dir_x86 = "\\x86";
        private const String Dir_x64 = "\\x64";
        /// <summary>
        /// Binary paths
        /// </summary>
        private const String Dir_WXP = "\\..\\lib\\WXP";
        private const String Dir_VISTA = "\\..\\lib\\VISTA";
        private const String Dir_WIN_7 = "\\..\\lib\\WIN7";
        private const String Dir_WIN_8 = "\\..\\lib\\WIN8";
        private const String Dir_WIN_8_1 = "\\..\\lib\\WIN8.1";
        /// <summary>
        /// Each folder is appended to the base directory after its trailing backslash is removed,
        /// so it points to a lib folder one level above the executable's folder.
        /// </summary>
        private const String Dir_WIN_10 = "\\..\\lib\\WIN10";

        /// <summary>
        /// Set by SetEnvironment to the OS-specific library folder. It stays null until then, and
        /// is also null when the OS version matches none of the known cases.
        /// </summary>
        public static String Dir_Driver;

        private const String Env_Path = "Path";

        /// <summary>
        /// Because the handler is added in the static constructor, it is registered before Main
        /// runs anything that could fail to bind an assembly.
        /// </summary>
        static AgentMain()
        {
            // This static handler of type AssemblyResolve must be registered before loading any DLL Is required. 
            // it must be defined inside a type which never loaded. Otherwise this method will not be called. 
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveHandler);
        }

        // This method will be called by the CLR when assembly resolution is needed, 
        private static System.Reflection.Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            // Runtime 4.x or later uses the Net4.0 folder, and anything older uses Net2.0. For
            // example, a 4.0 runtime builds the relative folder \..\lib\Net4.0\.
            int netFrameVer = 2;
            if (Environment.Version.Major >= 4)
            {
                netFrameVer = 4;
            }
            else if (Environment.Version.Major < 4)
            {
                netFrameVer = 2;
            }
            String assemblyName = args.Name.Split(',')[0];
            String netFrameCurVer = @"\..\lib\Net" + netFrameVer + @".0\";
            // These three assemblies are looked up in the lib folder itself and not in a
            // framework-specific subfolder, because the check is a substring match on the simple
            // name.
            if (assemblyName.Contains("Interop.DSOFile") || assemblyName.Contains("DocumentFormat.OpenXml") || assemblyName.Contains("PrinterMonitor"))
            {
                netFrameCurVer = @"\..\lib\";
            }

            String baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Removes the trailing backslash so the relative folder, which starts with a
            // backslash, joins without a doubled separator.
            if (baseDir.EndsWith(@"\"))
            {
                baseDir = baseDir.Substring(0, baseDir.Length - 1);
            }

            // This handler is called only when the common language runtime tries to bind to the assembly and fails.
            String assemblyPath = baseDir + netFrameCurVer + assemblyName + ".dll";

            // Now, we take decision how to relove this assemblt. 
            System.Reflection.Assembly MyAssembly = null;
            // If the file is missing, the handler returns null, and the runtime then reports its
            // usual assembly load failure to the code that asked for the assembly.
            if (File.Exists(assemblyPath) == true)
            {
                Console.WriteLine("\nLoading {0} DLL", args.Name);
                MyAssembly = System.Reflection.Assembly.LoadFrom(assemblyPath);
                Console.WriteLine("\nLoaded {0} DLL successfully!\n", args.Name);
            }
            else
            {
                Console.WriteLine("\nFile {0} not found\n", args.Name);
            }

            return MyAssembly;  // Return the loaded assembly. 
        }

        /// <summary>
        /// Application Path Configurations and Setting the Environment Path
        /// </summary>
        public static void SetEnvironment()
        {
            // Trimmed the same way as in the resolver, so basePath and devPath join cleanly with
            // the folder constants.
            String baseDirExtended = AppDomain.CurrentDomain.BaseDirectory;
            if (baseDirExtended.EndsWith(@"\"))
            {
                baseDirExtended = baseDirExtended.Substring(0, baseDirExtended.Length - 1);
            }
            String basePath = null;
            String devPath = null;
            Logger.Endpoint.InfoFormat("Setting Environment...");

            // IntPtr.Size gives the bitness of this process, 4 bytes for 32-bit and 8 bytes for
            // 64-bit, not of the machine.
            if (IntPtr.Size == 4)
            {
                Logger.Endpoint.InfoFormat("Processor Type :: 32 Bit");
            }
            else if (IntPtr.Size == 8)
            {
                Logger.Endpoint.InfoFormat("Processor Type :: 64 Bit");
            }
            else
            {
                Logger.Endpoint.Error("ERROR :: Processor Architecture Unknown");
            }

            int _osMajor = Environment.OSVersion.Version.Major;
            int _osMinor = Environment.OSVersion.Version.Minor;
            Logger.Endpoint.InfoFormat("OS VerSion :: " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.MajorRevision + "." + Environment.OSVersion.Version.Minor + "." + Environment.OSVersion.Version.MinorRevision + ", " + Environment.OSVersion.Version.Build + ", " + Environment.OSVersion.Version.Revision);
            // Matches on major and minor version. For example, 6.1 selects WIN7 and 10.x selects
            // WIN10. Any other version leaves basePath null.
            if (_osMajor == 5)
            {
                Logger.Endpoint.InfoFormat("Identified OS :: WXP");
                basePath = baseDirExtended + AgentMain.Dir_WXP;
            }
            else if (_osMajor == 6 && _osMinor == 0)
            {
                Logger.Endpoint.InfoFormat("Identified OS :: VISTA");
                basePath = baseDirExtended + AgentMain.Dir_VISTA;
            }
            else if (_osMajor == 6 && _osMinor == 1)
            {
                Logger.Endpoint.InfoFormat("Identified OS :: WIN 7");
                basePath = baseDirExtended + AgentMain.Dir_WIN_7;
            }
            else if (_osMajor == 6 && _osMinor == 2)
            {
                Logger.Endpoint.InfoFormat("Identified OS :: WIN 8");
                basePath = baseDirExtended + AgentMain.Dir_WIN_8;
            }
            else if (_osMajor == 6 && _osMinor == 3)
            {
                Logger.Endpoint.InfoFormat("Identified OS :: WIN 8.1");
                basePath = baseDirExtended + AgentMain.Dir_WIN_8_1;
            }
            else if (_osMajor == 10)
            {
                Logger.Endpoint.InfoFormat("Identified OS :: WIN 10");
                basePath = baseDirExtended + AgentMain.Dir_WIN_10;
            }
            Logger.Endpoint.InfoFormat(".Net Version : {0}", Environment.Version.ToString());

            AgentMain.Dir_Driver = basePath;

            devPath = baseDirExtended + @"\..\lib";

            // Appends the folders to this process's PATH only. If basePath is null, the string
            // ends in an empty entry. Native DLLs loaded later by name can then be found in lib
            // and in the OS-specific folder.
            String path = Environment.GetEnvironmentVariable(AgentMain.Env_Path) + ";" + devPath + ";" + basePath;
            Environment.SetEnvironmentVariable(AgentMain.Env_Path, path);
            Logger.Endpoint.InfoFormat("Current System PATH :: " + Environment.GetEnvironmentVariable(AgentMain.Env_Path));
        }

        static void Main(string[] args)
        {
            // Only an exact single argument "Uninstall" selects the revert path. Any other
            // arguments start the agent normally.
            bool IsUninstallProc = false;
            if (args.Length == 1 && args[0].Equals("Uninstall"))
            {
                IsUninstallProc = true;
            }

            if (IsUninstallProc)
            {
                // Each revert runs on its own STA thread. The threads are not joined, so Main
                // continues to DisableFileClassification while they run.
                Thread revertSrpThread = new Thread(() =>
                {
                    FeatureManager.RevertSRP();
                });
                revertSrpThread.SetApartmentState(ApartmentState.STA);
                revertSrpThread.Start();

                Thread revertStorageThread = new Thread(() =>
                {
                    FeatureManager.RevertRemovableStorageConfigurations();
                });
                revertStorageThread.SetApartmentState(ApartmentState.STA);
                revertStorageThread.Start();

                AddinMonitor.FileClassification.Instance.DisableFileClassification();
            }
            else
            {
                // Runs before the single-instance check, so PATH is extended and logged even when
                // this process exits right after.
                SetEnvironment();

                // A count above one means this process and at least one other are both running, so
                // this one exits with code 0.
                if (FileAPI.Instances("BravaTix").Length > 1)
                {
                    Logger.Endpoint.InfoFormat("There is already another instance of the application running");
                    Environment.Exit(0);
                }

                Logger.Initialize(); /* Loading Log4Net here, as it is used from Common Methods */
                FapDataStore.Initialize();
                IpcMessengerChannel.Initialize();

                // The configuration is fetched again every 180 minutes.
                ScheduleManager.Instance.CreateAndEnableScheduleTask(global::Constants.SchedulerTaskId.ENDPOINT_GET_CONFIG, "GetConfigurationSchedule", 180, new GetConfigurationSchedule());
                // The configuration is fetched once right away, as the other agents do at start.
                new GetConfigurationSchedule().TaskToExecute(global::Constants.SchedulerTaskId.ENDPOINT_GET_CONFIG, "Get configuration on start up", 0);

                // isStarted records whether Initialize succeeded. Classification is enabled only
                // when Initialize returns true.
                if (AddinMonitor.FileClassification.isStarted == false)
                {
                    AddinMonitor.FileClassification.isStarted = AddinMonitor.FileClassification.Instance.Initialize();
                    if (AddinMonitor.FileClassification.isStarted)
                    {
                        AddinMonitor.FileClassification.Instance.EnableFileClassification();
                    }
                }
            }
        }
    }
}
