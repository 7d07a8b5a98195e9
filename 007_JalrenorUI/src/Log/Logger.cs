using System.IO;
using log4net;
using log4net.Config;

namespace JalrenorUI.Log
{
    /// <summary>
    /// Holds the single log4net logger for the process.
    /// </summary>
    internal class Logger
    {


        #region -------------- Attributes ---------------
        public static log4net.ILog   JalrenorUI;
        #endregion -------------- Attributes ---------------

        #region -------------- Methods -----------------

        /// <summary>
        /// Static constructor is initialized by .net framework itself 
        /// to make sure that the class is initialized before the first 
        /// variable is accessed.
        /// </summary>
        static Logger()
        {
            // Watches the config file so log settings can change without a restart. The path is
            // relative to the current directory, not the executable.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(@"..\conf\JalrenorUILogger.config"));
            JalrenorUI = log4net.LogManager.GetLogger("JalrenorUI");
        }

        /// <summary>
        /// Forces the static constructor to run so that logging
        /// is configured at a known point during startup.
        /// </summary>
        internal static void Initialize()
        {

        }
        #endregion ------------- Methods ----------------

    }

}
