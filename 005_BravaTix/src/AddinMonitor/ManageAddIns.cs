namespace BravaTix.AddinMonitor
{
    /// <summary>
    /// Installs the Office classification add-ins. [bravatix-b] fills it.
    /// </summary>
    public static class ManageAddIns
    {
        public static void InstallAddIns()
        {
        }

        public static void UnInstallAddIns()
        {
        }

        public static void RunInstallMSI(string file, string arguments)
        {
        }
    }

    /// <summary>
    /// The Explorer "classify" verb that starts ContextHandler. [bravatix-b] fills it.
    /// </summary>
    public static class FileClassificationContextEntry
    {
        public static void InstallFileClassificationContext()
        {
        }

        public static void UninstallFileClassificationContext()
        {
        }
    }
}
