using System.Runtime.InteropServices;
using Agent.Log;

namespace Agent.Services
{
    /// <summary>
    /// The FAPMonitor driver service.
    /// </summary>
    public static class FsMonitorService
    {
        [DllImport("FsMonitor.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FsmStartDriver();

        [DllImport("FsMonitor.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FsmStopDriver();

        /// <summary>
        /// Starts the driver; true when it runs.
        /// </summary>
        public static bool SetupFsMonitorService()
        {
            bool started = FsmStartDriver() == 0;
            Logger.Driver.InfoFormat("FAPMonitor driver started : {0}", started);
            return started;
        }

        public static void StopService()
        {
            Logger.Driver.InfoFormat("FAPMonitor driver stopped : {0}", FsmStopDriver() == 0);
        }
    }
}
