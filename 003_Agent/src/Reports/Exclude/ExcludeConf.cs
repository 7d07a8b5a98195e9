using System.Collections.Generic;
using Utility.ProcessMonitor;

namespace Agent.Reports.Exclude
{
    /// <summary>
    /// What the event listener and the pre-processor ask before an event is processed: whether
    /// it lies in a monitored folder, whether it is a paste, and whether an exclusion rule drops
    /// it.
    /// </summary>
    public static class ExcludeConf
    {
        private const long PASTE_ACCESS_TYPE = 0x1000L;

        private static volatile List<ExcludeRule> rules = new List<ExcludeRule>();

        /// <summary>
        /// The monitored folders, as FolderManager built them at the last profile update.
        /// </summary>
        public static Dictionary<long, MonitorObject> FolderMap = new Dictionary<long, MonitorObject>();

        public static void UpdateFolderMap()
        {
            FolderMap = FolderManager.folderMap;
        }

        internal static void UpdateRules(List<ExcludeRule> excludeRules)
        {
            rules = excludeRules;
        }

        /// <summary>
        /// True when the old or new path of the event lies in a monitored folder.
        /// </summary>
        public static bool IsConfiguredFolder(Event evt)
        {
            string oldFileName = evt.eventMap["OldFileName"] as string;
            string newFileName = evt.eventMap["NewFileName"] as string;
            foreach (MonitorObject folder in FolderMap.Values)
            {
                if ((oldFileName != null && folder.isFileBelongsToThisFolder(oldFileName)) || (newFileName != null && folder.isFileBelongsToThisFolder(newFileName)))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsPasteEvent(Event evt)
        {
            return evt.eventMap.ContainsKey("AccessType") && (long)evt.eventMap["AccessType"] == PASTE_ACCESS_TYPE;
        }

        /// <summary>
        /// True when an exclusion rule matches the event, so it is dropped.
        /// </summary>
        public static bool Matches(Event evt)
        {
            foreach (ExcludeRule rule in rules)
            {
                if (!rule.isValidEvent(evt))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
