/*
 * Boots the agent process. A static constructor hooks assembly resolution and load logging, and
 * AssemblyResolveHandler then supplies libraries from ..\lib folders chosen by CLR version. Main
 * sets up logging, quits if another copy is already running, prepares PATH and the endpoint flag
 * through Initializer, and on servers starts cluster event listening. It then starts the console
 * listener thread and remote hosting, and finally runs Initializer.PrimaryInitialization on the
 * main thread. The two stages sit in separate try blocks, so an exception in the first is logged
 * and the second still runs.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using Agent.DataClassifier;
using Agent.Common;
using Agent.Communication;
using Agent.Log;
using Agent.Reports;
using Agent.Reports.Exclude;
using Agent.Schedule;
using Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Scheduler;
using System.IO;
using Agent.Services;
using Agent.Native;


namespace Agent.StartUp
{
    class AgentMain
    {
        /// <summary>
        /// An explicit static constructor runs before Main is entered, which puts both handlers in
        /// place ahead of anything Main loads.
        /// </summary>
        static AgentMain()
        {
            // AppDomain.AssemblyResolve must be hooked before loading other assemblies
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;
            // Every later assembly load is echoed to the console, including the ones served by
            // AssemblyResolveHandler.
            AppDomain.CurrentDomain.AssemblyLoad += MyAssemblyLoadEventHandler;
        }

        /// <summary>
        /// Loads assemblies the runtime could not find from ..\lib\Net4.0\, or ..\lib\Net2.0\ on
        /// CLR 2, relative to the current directory. Interop.DSOFile, DocumentFormat.OpenXml and
        /// FileClassifier come from ..\lib\ directly. For example, "Foo, Version=..." becomes
        /// "..\lib\Net4.0\Foo.dll", and a name without a comma is taken whole. A missing file
        /// returns null, so the load fails normally.
        /// </summary>
        static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            int netVersionCode = 2;
            if (Environment.Version.Major >= 4)
                netVersionCode = 4;
            else if (Environment.Version.Major < 4)
                netVersionCode = 2;

            String assemblyName = args.Name.Split(',')[0];
            String dllSubDir = "..\\lib\\Net" + netVersionCode + ".0\\";
            if (assemblyName.Contains("Interop.DSOFile") || assemblyName.Contains("DocumentFormat.OpenXml") || assemblyName.Contains("FileClassifier"))
            {
                dllSubDir = "..\\lib\\";
            }
            String dllPath = dllSubDir + assemblyName + ".dll";

            Assembly result = null;

            // File.Exists and LoadFrom both resolve the relative path against the current
            // directory at the moment of the request, so changing the working directory changes
            // where libraries are looked for.
            if (File.Exists(dllPath))
            {
                Console.WriteLine("\nLoading {0} DLL", args.Name);

                result = Assembly.LoadFrom(dllPath);

                Console.WriteLine("\nLoaded {0} DLL successfully!\n", args.Name);
            }
            else
            {
                Console.WriteLine("\nFile {0} not found\n", args.Name);
            }


                return result;
        }

        public static void Main(string[] args)
        {
            try
            {
                Logger.Initialize();

                // A count above one is taken to mean a copy besides this one, and Exit(0) ends the
                // process before any environment or driver setup.
                int otherInstancesCount = FileAPI.Instances("DataSecurityPlusAgent").Length;
                if (otherInstancesCount > 1)
                {
                    Console.WriteLine("There is already another instance of the application running");
                    Environment.Exit(0);
                }
                Initializer.SetEnvironment();

                // This must run before the check below, because it is what sets
                // Initializer.isEndpoint; until then the flag holds its default of false.
                Initializer.IsWindowsServer();

                if (!Initializer.isEndpoint)
                {
                    Logger.Cluster.Info("Starting cluster subscribe");
                    try
                    {
                        // Runs only on servers, and a failure is caught here on its own so the
                        // rest of the first stage still runs.
                        Native.ClusterEventSubscribe.StartClusterEventListener();
                    }
                    catch (Exception e)
                    {
                        Logger.Default.ErrorFormat("EXCEPTION in Agent Main cluster event listener {0}", e);
                    }
                    Logger.Cluster.Info("Starting cluster subscribe ended");
                }

                Common.DeviceDriverUtil.InitializeDeviceInfo();

                /**************************************************
                 * 
                 * Capture Ctrl+C pressed SIGN
                 * 
                 * **************************************************/
                Console.CancelKeyPress += new ConsoleCancelEventHandler(myHandler);
                // Listen starts a foreground thread that blocks on Console.ReadLine, so Main
                // carries on at once and the process stays alive after Main returns, until that
                // thread ends or Environment.Exit is called.
                FapConsoleListener.In.Listen();
                Communication.RemoteMethods.Host();
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION in Agent Main {0}", e);
            }

            try
            {
                Logger.Default.InfoFormat("Starting Agent in {0}, Domain : {1}", Environment.MachineName, Environment.UserDomainName);

                // The returned bool is not used; it is true in every case.
                Initializer.PrimaryInitialization();

                Logger.Default.Info("Initializer thread ends");
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION in Agent Main {0}", e);
            }
        }

        /// <summary>
        /// ConsoleCancelEventArgs.Cancel is left false, so after these two lines the runtime goes
        /// on to end the process; no service is stopped here.
        /// </summary>
        protected static void myHandler(object sender, ConsoleCancelEventArgs args)
        {
            Console.WriteLine("\nInterrupt Occurred. Terminating Process.");

            Console.WriteLine("\nProcess Terminated...");
        }

        static void PrintLoadedAssemblies(AppDomain domain)
        {
            Console.WriteLine("LOADED ASSEMBLIES:");
            foreach (Assembly assem in domain.GetAssemblies())
            {
                Console.WriteLine(assem.FullName);
            }
            Console.WriteLine();
        }

        static void MyAssemblyLoadEventHandler(object sender, AssemblyLoadEventArgs args)
        {
            // Location is an empty string for assemblies loaded from a byte array, so such loads
            // print only the full name.
            Console.WriteLine("ASSEMBLY LOADED: {0}, {1}", args.LoadedAssembly.FullName, args.LoadedAssembly.Location);
        }
    }
}
