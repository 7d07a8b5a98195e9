/*
 * Configures log4net once from a config file under ..\conf, resolved against the working
 * directory, and exposes one named logger per area of the agent as static fields. The config file
 * is watched, so edits take effect without a restart. Initialize hands the Default and Native
 * loggers to the Utility and NativeApi libraries, so their output follows the same configuration.
 */
using log4net;
using log4net.Config;
using System.IO;

namespace Agent.Log
{
    public class Logger
    {
        public static log4net.ILog ReportConfig;
        public static log4net.ILog FolderConfig;
        public static log4net.ILog Scheduler;
        public static log4net.ILog Driver;
        public static log4net.ILog Event;
        public static log4net.ILog Msgr;
        
        public static log4net.ILog Default;
        
        public static log4net.ILog ServerReports;
        
        public static log4net.ILog Cluster;
        
        public static log4net.ILog Native;
        
        /// <summary>
        /// Runs on first access to any member, so every logger field is set before it is used.
        /// </summary>
        static Logger()
        {
            XmlConfigurator.ConfigureAndWatch(new FileInfo("..\\conf\\FAPAgentLogger.config"));
            ReportConfig = LogManager.GetLogger("ReportConf");
            FolderConfig = LogManager.GetLogger("FolderConf");
            Scheduler = LogManager.GetLogger("Scheduler");
            Driver = LogManager.GetLogger("Driver");
            Event = LogManager.GetLogger("Event");
            Msgr = LogManager.GetLogger("Messenger");
            
            Default = LogManager.GetLogger("Default");
            ServerReports = LogManager.GetLogger("ServerReports");
            
            Cluster = LogManager.GetLogger("ClusterConf");

            Native = LogManager.GetLogger("Native");
        }

        internal static void Initialize()
        {
            // Must run after the static constructor, which it does implicitly, because Default and
            // Native are only assigned there.
            Utility.Log.Logger.Initialize(Default);
            NativeApi.Log.Logger.Initialize(Native);
        }
    }
}
