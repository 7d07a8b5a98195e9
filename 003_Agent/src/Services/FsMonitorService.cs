namespace Agent.Services
{
    /// <summary>
    /// The FAPMonitor driver service. [agent-b] sets it up through the driver's library.
    /// </summary>
    public static class FsMonitorService
    {
        public static bool SetupFsMonitorSevice()
        {
            return false;
        }

        public static void StopService()
        {
        }
    }
}
