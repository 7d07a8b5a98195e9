using System.Collections.Generic;
using log4net;

namespace NativeApi
{
    /// <summary>
    /// Told the names of the helper programs the agent supervises, after it stopped them.
    /// </summary>
    public static class NativeMain
    {
        public static List<string> ProcessNames = new List<string>();

        public static void Initialize(List<string> processNames)
        {
            ProcessNames = new List<string>(processNames);
            Log.Logger.Native.InfoFormat("Helper processes : {0}", string.Join(", ", ProcessNames));
        }
    }
}

namespace NativeApi.Log
{
    public static class Logger
    {
        public static ILog Native = LogManager.GetLogger("Native");

        public static void Initialize(ILog log)
        {
            Native = log;
        }
    }
}
