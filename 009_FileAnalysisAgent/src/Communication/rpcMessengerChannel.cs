/*
 * RPC channel that is used as the fallback when HTTP or HTTPS fails. The constructor records the
 * server name from the data store. Its send method never gets a reply: recvMsg is still null when
 * checked, so every call logs and throws. Messenger's general catch then marks the channel dead
 * without retrying.
 */
using System;

using Constants;
using Newtonsoft.Json.Linq;

using FileAnalysisAgent.Log;
using FileAnalysisAgent.Common;

namespace FileAnalysisAgent.Communication
{
    class RpcMessengerChannel : MessengerChannel
    {
        private String serverName;
        public RpcMessengerChannel()
            : base()
        {
            this.ProtocolName = "rpc";
            UpdateServerInfo();
        }

        private void UpdateServerInfo()
        {
            // When ServerName is absent, serverName stays null and the log line shows it empty.
            if (FapDataStore.Get("ServerName") != null)
                this.serverName = (String)FapDataStore.Get("ServerName");

            Logger.FileAnalysisAgent.InfoFormat("RpcMessengerChannel.UpdateServerInfo :: SERVER NAME : {0}", serverName);
        }

        private String GetAgentInfo()
        {
            JObject agentJson = new JObject();
            try
            {
                // Each value is cast to String. A store entry of another type throws, is logged,
                // and leaves only the fields added before it.
                agentJson.Add("AgentId", (String)FapDataStore.Get("AgentId"));
                agentJson.Add("AgentName", (String)FapDataStore.Get("AgentName"));
                agentJson.Add("DomainId", (String)FapDataStore.Get("DomainId"));
                agentJson.Add("DomainName", (String)FapDataStore.Get("DomainName"));
                agentJson.Add("FapAgentVer", (String)FapDataStore.Get("FapAgentVer"));
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: RpcMessengerChannel.UpdateAgentInfo :\n{0}", ex);
            }
            return agentJson.ToString();
        }

        //for rpc
        public override string SendMessage(global::Constants.AgentToServerMsgType msgType, string message)
        {
            String recvMsg = null;
            try
            {
                
                if (recvMsg == null)
                {
                    throw new Exception("Cannot contact the FAP Server thru RPC");
                }
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: RpcMessengerChannel.SendMessage :\n{0}", ex);
                // Rethrown as is so Messenger's generic catch handles it.
                throw ex;
            }

            return recvMsg;
        }
    }
}
