using System;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;

using FAP;
using Service_Monitor;
using System.ServiceProcess;

namespace Agent.Communication
{
    class RemoteClient
    {
        // Client to talk with the FapAgent.
        static IpcClientChannel channel = new IpcClientChannel();

        public static void ShutdownFapAgent()
        {
            try
            {


                ChannelServices.RegisterChannel(channel, false);

                RemotingConfiguration.RegisterWellKnownClientType(
                    typeof(RemoteMethods),
                    "ipc://FapAgentServiceChannel/RemoteMethods");
                // GetObject only builds a proxy without contacting the server, so a missing server
                // first shows up as an exception at the Shutdown call, which the catch below logs.
                RemoteMethods serverMethodsProxy =
                     (RemoteMethods)Activator.GetObject(typeof(RemoteMethods),
                        "ipc://FapAgentServiceChannel/RemoteMethods");
                // The returned status is not checked; success is logged as soon as the call
                // returns.
                bool status = serverMethodsProxy.Shutdown();
                General.Logging.Logger.Me.Info("RemoteClient.ShutdownFapAgent() Success");
            }
            catch (Exception ex)
            {
                General.Logging.Logger.Me.Info("EXCEPTION in ShutdownFapAgent :" + ex.Message + "\n" + ex.InnerException + "\n" + ex.StackTrace);
            }
            // This is a separate try block so that processes are still stopped when the remoting
            // call above failed.
            try
            {
                //Stopping the Appool process
                if (Environment.Version.Major >= 4)
                {
                    // The name is chosen by the runtime's major version: 4 or later stops
                    // appPoolNameJalrenor, and anything earlier stops appPoolNameJalrenor2.
                    WindowsUtil.StopProcess(ServiceMonitor.appPoolNameJalrenor);
                }
                else if (Environment.Version.Major < 4)
                {
                    WindowsUtil.StopProcess(ServiceMonitor.appPoolNameJalrenor2);
                }
                // The FA process is stopped only on server editions of Windows, which matches the
                // server check in ServiceMonitor.CheckStatus.
                if (WindowsUtil.IsWindowsServer())
                {
                    WindowsUtil.StopProcess(ServiceMonitor.appPoolNameFA);
                }
                WindowsUtil.StopProcess(ServiceMonitor.appPoolNameDEP);
                WindowsUtil.StopProcess(ServiceMonitor.appPoolNameMaster);
                WindowsUtil.StopProcess(ServiceMonitor.appPoolNameUI);

            }
            catch (Exception ex)
            {
                General.Logging.Logger.Me.Info("EXCEPTION in ShutdownFapAgent stop process:" + ex.Message + "\n" + ex.InnerException + "\n" + ex.StackTrace);
            }
        }
        public static void sendUserSessionInformation(SessionChangeDescription changeDescription)
        {
            try
            {
                RemoteMethods serverMethodsProxy =
                         (RemoteMethods)Activator.GetObject(typeof(RemoteMethods),
                            "ipc://FapAgentServiceChannel/RemoteMethods");
                // Only the Reason of the session change, such as SessionLogon, is sent; the
                // session id is not.
                bool status = serverMethodsProxy.SendUserSessionInfo(changeDescription.Reason);
                General.Logging.Logger.Me.Info("RemoteClient.SendUserSessionInfo() Success");
            }
            catch (Exception ex)
            {
                General.Logging.Logger.Me.Info("EXCEPTION in Sending User Session Info :" + ex.Message + "\n" + ex.InnerException + "\n" + ex.StackTrace);
            }
        }

    }
}
