using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.ServiceProcess;
using System.Threading;
using Agent.Log;
using Agent.Reports;
using Agent.Services;

namespace Agent.Communication
{
    /// <summary>
    /// What the watchdog service calls on the agent over IPC remoting, at
    /// ipc://FapAgentServiceChannel/RemoteMethods.
    /// </summary>
    public class RemoteMethods : MarshalByRefObject
    {
        public static void Host()
        {
            ChannelServices.RegisterChannel(new IpcServerChannel("FapAgentServiceChannel"), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteMethods), "RemoteMethods", WellKnownObjectMode.Singleton);
            Logger.Default.Info("Remote methods hosted on FapAgentServiceChannel");
        }

        /// <summary>
        /// Stops the driver and ends the agent, as FAP::STOP does; only the exit waits until the
        /// answer has gone, since the service ends the process right after it.
        /// </summary>
        public bool Shutdown()
        {
            Logger.Default.Info("Shutdown requested by the service");
            FsMonitorService.StopService();
            new Thread(() =>
            {
                Thread.Sleep(500);
                Environment.Exit(Environment.ExitCode);
            }).Start();
            return true;
        }

        public bool SendUserSessionInfo(SessionChangeReason reason)
        {
            NotifyUserSessionEvents.Notify(reason.ToString());
            return true;
        }
    }
}
