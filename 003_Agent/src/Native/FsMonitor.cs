using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Agent.Log;
using Agent.ProcessMonitor;

namespace Agent.Native
{
    /// <summary>
    /// The FAPMonitor driver's user-mode library: it attaches the driver to volumes and hands
    /// each file-system event, a JSON string, to the event listener on the driver's thread.
    /// </summary>
    public static class FsMonitor
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EventCallback(string eventJson);

        private const string DriverLibrary = "FsMonitor.dll";

        [DllImport(DriverLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FsmStartListener(EventCallback callback);

        [DllImport(DriverLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FsmAttachVolume(string volume);

        [DllImport(DriverLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FsmDetachVolume(string volume);

        [DllImport(DriverLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FsmListVolumes(StringBuilder buffer, int length);

        [DllImport(DriverLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FsmIsDriverRunning();

        // Kept referenced while the driver may call it.
        private static EventCallback callback;

        public static Dictionary<ulong, EventListener> EventListeners = new Dictionary<ulong, EventListener>();

        /// <summary>
        /// The listener starts the event processor, which reads the profile managers, and the
        /// driver can be started from inside the Audit manager's constructor; so the listener is
        /// made on the driver's own thread, which waits for that manager instead of making another.
        /// </summary>
        public static void StartNativeEventListener()
        {
            new System.Threading.Thread(() =>
            {
                EventListener listener = new EventListener(1);
                EventListeners[1] = listener;
                callback = listener.EventCallbackFromNative;
                FsmStartListener(callback);
                Logger.Driver.Info("Native event listener started");
            }).Start();
        }

        public static void ListVolumeInfo()
        {
            StringBuilder volumes = new StringBuilder(8192);
            int count = FsmListVolumes(volumes, volumes.Capacity);
            Logger.Driver.InfoFormat("{0} attached volumes : {1}", count, volumes.ToString().Trim().Replace("\n", ", "));
        }

        public static void attachVolumes(List<string> volumes)
        {
            foreach (string volume in volumes)
            {
                Logger.Driver.InfoFormat("Attaching volume {0} : {1}", volume, FsmAttachVolume(volume));
            }
        }

        public static void detachVolumes(List<string> volumes)
        {
            foreach (string volume in volumes)
            {
                Logger.Driver.InfoFormat("Detaching volume {0} : {1}", volume, FsmDetachVolume(volume));
            }
        }

        public static bool IsDriverRunning()
        {
            return FsmIsDriverRunning() == 1;
        }
    }

    /// <summary>
    /// The sessions of logged-in users. On this host a user is logged in when a display is open
    /// (DISPLAY set): that is the console session 1 (Windows keeps session 0 for services; a
    /// Unix session id is 0 under a container's init, so it is not used). Without one there is none.
    /// </summary>
    public static class LoggedInUsers
    {
        public static List<int> EnumerateSessions()
        {
            return string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("DISPLAY")) ? new List<int>() : new List<int> { 1 };
        }
    }

    /// <summary>
    /// Starts a program in a user's session. Here the agent runs as the session's user, so the
    /// program is started from its own folder through the native launcher named after it
    /// (launchers/), which is the name the UI check and the program's own single-instance check
    /// look for.
    /// </summary>
    public static class Impersonation
    {
        public static void ExecuteAppAsUser(string exe, string args, int sessionId)
        {
            exe = exe.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            Logger.Default.InfoFormat("ExecuteAppAsUser {0} {1} in session {2}", exe, args, sessionId);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.ChangeExtension(exe, null), args)
            {
                UseShellExecute = false,
                WorkingDirectory = System.IO.Path.GetDirectoryName(exe)
            });
        }
    }
}
