using log4net;

namespace Utility.Log
{
    /// <summary>
    /// The shared library's loggers; each program hands its own logger to Initialize.
    /// </summary>
    public static class Logger
    {
        public static ILog Common = LogManager.GetLogger("Utility");
        public static ILog Event = Common;

        public static void Initialize(ILog log)
        {
            Common = log;
            Event = log;
        }
    }
}
