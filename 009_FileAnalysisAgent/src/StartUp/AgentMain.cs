using System;
using System.Reflection;
using System.Diagnostics;
using Scheduler;
using System.IO;
using Utility;
using FileAnalysisAgent.Communication;
using Constants;

namespace FileAnalysisAgent.StartUp
{
    using FileAnalysisAgent.Log;
    using FileAnalysisAgent.DataCollectors.CollectionSchedule;
    using FileAnalysisAgent.Schedule;
    using FileAnalysisAgent.DataCollectors;
    using FileAnalysisAgent.Common;

    class AgentMain
    {
        private const String Env_Path = "Path";

        /// <summary>
        /// The handler is attached in the static constructor so it is in place before Main touches
        /// any type from an outside assembly.
        /// </summary>
        static AgentMain()
        {
            //attach handler
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveHandler);
        }

        /// <summary>
        /// Event handler to callback when an assembly fails to resolve by itself
        /// and explicit DLL loads are required to import the assembly
        /// Always return the net version here
        /// </summary>
        private static Assembly AssemblyResolveHandler(Object sender, ResolveEventArgs args)
        {
            // Dependent DLLs are loaded from lib\Net4.0 on runtime 4 or later and from lib\Net2.0
            // otherwise.
            int NetVersion = 2;
            if (Environment.Version.Major >= 4)
            {
                NetVersion = 4;
            }
            else if (Environment.Version.Major < 4)
            {
                NetVersion = 2;
            }

            //load explicitly the assembly dll based on version
            string exeLoc = @"..\lib\Net" + NetVersion + ".0\\" + args.Name.Split(',')[0] + ".dll";

            Console.WriteLine("\nLoading {0} DLL", args.Name);
            Assembly assembly = Assembly.LoadFrom(exeLoc);

            Console.WriteLine("\nLoaded {0} DLL successfully!\n", args.Name);
            return assembly;
        }

        /// <summary>
        /// Main driver program for the agent
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Logger.Initialize();
                Logger.FileAnalysisAgent.InfoFormat("Starting Agent in {0}, Domain : {1}", Environment.MachineName, Environment.UserDomainName);

                // The current process counts too, so more than one means another copy is running.
                if (FileAPI.Instances("FileAnalysisAgent").Length > 1)
                {
                    Console.WriteLine("There is already another instance of the application running");
                    Environment.Exit(0);
                }

                //register ctrl+c handler
                Console.CancelKeyPress += new ConsoleCancelEventHandler(myHandler);
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION in Agent Main {0}", e);
            }

            try
            {
                //ALTER PATH
                string rootPath = Directory.GetCurrentDirectory();
                //Lib Path
                String libPath = rootPath + @"\..\lib";
                //New value for PATH
                String newPath = Environment.GetEnvironmentVariable(Env_Path) + ";" + libPath + ";";
                //set new path
                Environment.SetEnvironmentVariable(Env_Path, newPath);
                Logger.FileAnalysisAgent.Info("Current System PATH :: " + Environment.GetEnvironmentVariable(Env_Path));

                //start Data Store
                FapDataStore.Initialize();

                //Initialize Ipc Channel at StartUp
                IpcMessengerChannel.Initialize();

                //Initialize Collector Manager
                if (!CollectorManager.Instance.Initialize())
                {
                    Logger.FileAnalysisAgent.InfoFormat("CollectorManager Not Initialized");
                }

                //Initialize Collection Schedule Manager
                if (!CollectionScheduleManager.Instance.Initialize())
                {
                    Logger.FileAnalysisAgent.InfoFormat("CollectionScheduleManager Not Initialized");
                }


                //Start All Schedules
                StartInitialScheduleTasks();

                //All initializatin work is done and exit main thread
                Logger.FileAnalysisAgent.Info("Initializer thread ends");
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION in Agent Main {0}", e);
            }
        }

        /// <summary>
        /// This function overrides the control C interrupt 
        /// </summary>        
        protected static void myHandler(Object sender, ConsoleCancelEventArgs args) {
            Console.WriteLine("\nInterrupt Occurred. Terminating Process.");
            Console.WriteLine("\nProcess Terminated...");
        }

        /// <summary>
        /// Function that should be used for asynchronous initializations
        /// </summary>
        public static void StartInitialScheduleTasks()
        {
            Logger.FileAnalysisAgent.Info("Starting All Schedules to communicate with FAP Server");

            //DO A ONE TIME PROFILE FETCH DURING AGENT STARTUP
            ReportProfileFetchTaskCb profileFetchCbInstance = new ReportProfileFetchTaskCb();

            // Synchronous fetch so profiles are loaded before the recurring tasks start; 10001 is
            // only a log label here.
            profileFetchCbInstance.TaskToExecute(10001, "Get Report Profile On StartUP", 0);


            //SCHEDULE RECURRING PROFILE FETCH FOR EVERY 15 MINUTES
            ScheduleManager.Instance.CreateAndEnableScheduleTask(global::Constants.SchedulerTaskId.REPORT_PROFILE_QUERY, "ReportProfileFetchTask", 15, 
                new ReportProfileFetchTaskCb());

            ScheduleManager.Instance.CreateAndEnableScheduleTask(global::Constants.SchedulerTaskId.FAP_SERVER_RUN_REPORTS, "RunScheduledReportsTask", 1, new RunScheduledReportsCb());
            
        }


    }
}
