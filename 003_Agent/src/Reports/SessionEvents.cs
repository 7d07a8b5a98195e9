namespace Agent.Reports
{
    /// <summary>
    /// USB plug-in and plug-out reports. [agent-c] starts the volume watchers.
    /// </summary>
    public class NotifyUSBEvents
    {
        public static void NotifyPluginPlugOut()
        {
        }
    }

    /// <summary>
    /// User logon and logoff reports. [agent-c] fills it.
    /// </summary>
    public class NotifyUserSessionEvents
    {
    }
}
