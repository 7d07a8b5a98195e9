/*
 * Sets up the two named log4net loggers used across the agent, configuring them from a watched
 * file the first time the class is touched, and passes the default logger to the shared Utility
 * logger.
 */
using System;
using log4net;
using log4net.Config;
using System.IO;

namespace FileAnalysisAgent.Log
{
    public class Logger
    {
        public static ILog FileAnalysisAgent;
        public static ILog FADefault;

        static Logger()
        {
            // The path is resolved against the working directory, and log4net reloads the file
            // when it changes.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(@"..\conf\FileAnalysisLogger.config"));
            Console.WriteLine("Logger Initializes");
            FileAnalysisAgent = log4net.LogManager.GetLogger("FileAnalysisAgent");
            FADefault = log4net.LogManager.GetLogger("FADefault");
        }

        /// <summary>
        /// explicit request to initialize the logger
        /// </summary>
        internal static void Initialize()
        {
            Utility.Log.Logger.Initialize(Logger.FADefault);
        }
    }
}
