using System.Collections.Generic;
using Microsoft.Win32;
using BravaTix.Common;
using BravaTix.Log;

namespace BravaTix.AddinMonitor
{
    /// <summary>
    /// Installs the Office classification add-ins. Neither the add-ins nor their installers are
    /// part of this repository and nothing here names them, so InstallAddIns and UnInstallAddIns
    /// have nothing to install or remove.
    /// </summary>
    public static class ManageAddIns
    {
        public static void InstallAddIns()
        {
        }

        public static void UnInstallAddIns()
        {
        }

        /// <summary>
        /// Runs an installer or install script and waits for it, only where the file exists.
        /// </summary>
        public static void RunInstallMSI(string file, string arguments)
        {
            if (!System.IO.File.Exists(file))
            {
                Logger.Endpoint.InfoFormat("No installer at {0}", file);
                return;
            }
            try
            {
                using (System.Diagnostics.Process installer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(file) }))
                {
                    installer.WaitForExit();
                    Logger.Endpoint.InfoFormat("{0} ended with {1}", file, installer.ExitCode);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Endpoint.ErrorFormat("Running {0} failed: {1}", file, ex.Message);
            }
        }
    }

    /// <summary>
    /// The Explorer "classify" verb on every file type: it starts ContextHandler from this
    /// folder with the file.
    /// </summary>
    public static class FileClassificationContextEntry
    {
        private const string VerbKey = @"*\shell\FileClassification";

        public static void InstallFileClassificationContext()
        {
            string contextHandler = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ContextHandler.exe");
            using (RegistryKey verb = Registry.ClassesRoot.CreateSubKey(VerbKey))
            {
                verb.SetValue("", "Classify");
            }
            using (RegistryKey command = Registry.ClassesRoot.CreateSubKey(VerbKey + @"\command"))
            {
                command.SetValue("", "\"" + contextHandler + "\" \"%1\"");
            }
            // Beside that labels entry, one entry per classification of AddinData.xml runs
            // ContextHandler in its classify form: the file, the ClassificationId and its name.
            if (UtilFunction.ClassificationMap.Count == 0)
            {
                UtilFunction.GetXMLData();
            }
            foreach (KeyValuePair<int, string> classification in UtilFunction.ClassificationMap)
            {
                using (RegistryKey command = Registry.ClassesRoot.CreateSubKey(VerbKey + @"\shell\" + classification.Value + @"\command"))
                {
                    command.SetValue("", "\"" + contextHandler + "\" \"%1\" " + classification.Key + " \"" + classification.Value + "\"");
                }
            }
            Logger.Endpoint.InfoFormat("File classification context entry installed for {0}", contextHandler);
        }

        public static void UninstallFileClassificationContext()
        {
            Registry.ClassesRoot.DeleteSubKeyTree(VerbKey, false);
            Logger.Endpoint.InfoFormat("File classification context entry removed");
        }
    }
}
