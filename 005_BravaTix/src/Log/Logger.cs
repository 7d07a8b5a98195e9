using System;
using System.IO;
using Utility.Helpers;
using BravaTix.Log;

namespace BravaTix.Log
{
    /// <summary>
    /// Logger for the BravaTix
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Config is read from conf beside the parent of the base directory: with base C:\App\bin\
        /// the file is C:\App\conf\JalrenorEndpointLogger.config.
        /// </summary>
        static Logger() {
            string rootBinPath = AppDomain.CurrentDomain.BaseDirectory;
            // Trim a trailing slash first, or LastIndexOf would find it and the parent folder
            // would not be removed.
            if (rootBinPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                rootBinPath = rootBinPath.Substring(0, rootBinPath.Length - 1);
            rootBinPath = rootBinPath.Substring( 0, rootBinPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) );

            // Watched, so edits to the config file take effect without a restart.
            log4net.Config.XmlConfigurator
                .ConfigureAndWatch(new System.IO.FileInfo(rootBinPath + @"\conf\JalrenorEndpointLogger.config"));

            Endpoint = log4net.LogManager.GetLogger("Endpoint");
        }

        internal static void Initialize()
        {
           Utility.Log.Logger.Initialize(Endpoint);
        }

        public static log4net.ILog Endpoint;
    }
}
