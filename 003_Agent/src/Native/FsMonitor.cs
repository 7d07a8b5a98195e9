using System.Collections.Generic;
using Agent.Log;
using Agent.ProcessMonitor;

namespace Agent.Native
{
    /// <summary>
    /// The FAPMonitor driver's user-mode side: the event listener and the attached volumes.
    /// [agent-b] connects it to the driver's library.
    /// </summary>
    public static class FsMonitor
    {
        private static readonly List<string> attachedVolumes = new List<string>();

        public static Dictionary<ulong, EventListener> EventListeners = new Dictionary<ulong, EventListener>();

        public static void StartNativeEventListner()
        {
        }

        public static void ListVolumeInfo()
        {
            lock (attachedVolumes)
            {
                Logger.Driver.InfoFormat("Attached volumes : {0}", string.Join(", ", attachedVolumes));
            }
        }

        public static void attachVolumes(List<string> volumes)
        {
            lock (attachedVolumes)
            {
                foreach (string volume in volumes)
                {
                    if (!attachedVolumes.Contains(volume))
                    {
                        attachedVolumes.Add(volume);
                    }
                }
            }
        }

        public static void detachVolumes(List<string> volumes)
        {
            lock (attachedVolumes)
            {
                attachedVolumes.RemoveAll(volumes.Contains);
            }
        }

        public static bool IsDriverRunning()
        {
            return false;
        }
    }

    /// <summary>
    /// Cluster resource events. [agent-b] subscribes to them.
    /// </summary>
    public static class ClusterEventSubcsribe
    {
        public static void StartClusterEventListener()
        {
        }
    }

    /// <summary>
    /// The sessions of logged-in users. [agent-c] enumerates them.
    /// </summary>
    public static class LoggedInUsers
    {
        public static List<int> EnumerateSessions()
        {
            return new List<int>();
        }
    }

    /// <summary>
    /// Starts a program as the user of a session. [agent-c] fills it.
    /// </summary>
    public static class Impersonation
    {
        public static void ExecuteAppAsUser(string exe, string args, int sessionId)
        {
            Logger.Default.InfoFormat("ExecuteAppAsUser {0} {1} in session {2}", exe, args, sessionId);
        }
    }
}
