/*
 * Provides a lazily created singleton that reads the console on its own thread so the agent can be
 * stopped from there. Listen starts that thread, which reads lines until standard input ends and
 * passes each one to ProcessConsoleMsg. ProcessConsoleMsg acts only on an exact stop command, by
 * stopping the file system monitor service and exiting the process.
 */
using System;
using System.Threading;
using Agent.Communication;
using Agent.Log;
using Utility;
using Constants;
using Agent.Services;

namespace Agent.StartUp
{
    #region FapConsoleListener : Console input for testing
    public sealed class FapConsoleListener
    {
        private static volatile FapConsoleListener inInstance;

        private static object syncRoot = new object();

        private Thread listenerThread;

        private FapConsoleListener()
        {
            listenerThread = new Thread(StartListener);
        }

        public static FapConsoleListener In
        {
            get
            {
                // Double-checked locking: the volatile field lets the unlocked read see a fully
                // built instance, and the second check inside the lock stops two threads that both
                // saw null from each creating one.
                if (inInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (inInstance == null)
                            inInstance = new FapConsoleListener();
                    }
                }

                return inInstance;
            }
        }

        public void Listen()
        {
            if (listenerThread == null)
                listenerThread = new Thread(StartListener);

            // A Thread can be started only once, so calling Listen a second time without Stop in
            // between throws ThreadStateException.
            listenerThread.Start();
        }

        public void Stop()
        {
            if (listenerThread != null)
                listenerThread.Abort();
            // Clearing the field lets a later Listen build a fresh thread.
            listenerThread = null;
        }

        private void StartListener()
        {
            Logger.Default.InfoFormat("FapConsoleListener thread STARTED @ {0}", DateTime.Now.ToString(@"yyyy'-'MM'-'dd HH':'mm':'ss,fff"));

            String msg = null;
            try
            {
                do
                {
                    Logger.Default.InfoFormat("FapConsoleListener thread waiting for console input...");
                    // ReadLine returns null once input is closed; that null is still passed to
                    // ProcessConsoleMsg one time before the loop ends.
                    msg = Console.ReadLine();
                    ProcessConsoleMsg(msg);
                }
                while (msg != null);
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION in FapConsoleListener {0}", e);
            }

            Logger.Default.InfoFormat("FapConsoleListener thread STOPPED @ {0}", DateTime.Now.ToString(@"yyyy'-'MM'-'dd HH':'mm':'ss,fff"));
        }

        private void ProcessConsoleMsg(String msg)
        {
            Logger.Default.InfoFormat("FapConsoleListener PROCESSING msg :: {0}", msg);

            // The comparison is exact and case-sensitive; any other line, null included, is only
            // logged.
            if (msg != null && msg.Equals("FAP::STOP"))
            {
                Logger.Default.InfoFormat("FapConsoleListener PROCESSING agent stop msg");
                FsMonitorService.StopService();

                // Exit passes Environment.ExitCode, which is 0 unless something has set it.
                System.Environment.Exit(System.Environment.ExitCode);
            }
        }
    }
    #endregion //FapConsoleListener : Console input for testing
}
