/*
 * Exposes a .NET Remoting IPC endpoint named FapAgentServiceChannel so another local process can
 * call RemoteMethods.Shutdown. StartRemoteServer registers the channel and a singleton service.
 * StopRemoteServer unregisters it and stops listening. Shutdown uses the stop path and then ends
 * the process.
 */
using System;
using System.Net.Sockets;

using Constants;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using FileAnalysisAgent.Log;

namespace FileAnalysisAgent.Communication
{
    class RemoteServer
    {
        private static IpcServerChannel IpcChannel = new IpcServerChannel("FapAgentServiceChannel");

        public static void StartRemoteServer()
        {
            try
            {
                Logger.FileAnalysisAgent.InfoFormat("StartRemoteServer()");
                // Passing true asks remoting to secure the channel. Start failures are only
                // logged.
                ChannelServices.RegisterChannel(IpcChannel, true);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof (RemoteMethods),
                                                                    "RemoteMethods",
                                                                    WellKnownObjectMode.Singleton);
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION in StartRemoteServer {0}", e);
            }
        }

        public static void StopRemoteServer()
        {
            ChannelServices.UnregisterChannel(IpcChannel);
            IpcChannel.StopListening(null);
            Logger.FileAnalysisAgent.InfoFormat("StopRemoteServer() Completed...");
        }
    }

    public class RemoteMethods:MarshalByRefObject
    {
        public Boolean Shutdown()
        {
            Logger.FileAnalysisAgent.InfoFormat("Shutdown() invoked");
            RemoteServer.StopRemoteServer();
            // Environment.Exit ends the process, so the return statement below it does not run.
            Environment.Exit(Environment.ExitCode);
            return true;
        }
    }
}
