/*
 * Implements the RPC variant of MessengerChannel that Messenger falls back to when HTTP or HTTPS
 * fail. The constructor caches the server name from FapDataStore. SendMessage logs and rethrows
 * its exception, leaving the caller's catch to decide what happens next.
 */
using System;

using System.Net.Sockets;

using Agent.Common;
using Newtonsoft.Json.Linq;

namespace Agent.Communication
{
    class RpcMessengerChannel : MessengerChannel
    {
        public RpcMessengerChannel()
        {
            ProtocolName = "rpc";
            this.UpdateServerInfo();
        }

        private string serverName;

        /// <summary>
        /// Caches ServerName once, at construction; a null store value leaves serverName null.
        /// Before the store is loaded, Get throws KeyNotFoundException out of the constructor.
        /// </summary>
        private void UpdateServerInfo()
        {
            if (FapDataStore.Get("ServerName") != null) { serverName = (string)FapDataStore.Get("ServerName"); }

            Agent.Log.Logger.Msgr.InfoFormat("RpcMessengerChannel.UpdateServerInfo :: SERVER NAME : {0}", serverName);
        }

        private string GetAgentInfo()
        {
            JObject jsonObj = new JObject();
            try
            {
                jsonObj.Add("AgentId", (string)FapDataStore.Get("AgentId"));
                jsonObj.Add("AgentName", (string)FapDataStore.Get("AgentName"));
                jsonObj.Add("DomainId", (string)FapDataStore.Get("DomainId"));
                jsonObj.Add("DomainName", (string)FapDataStore.Get("DomainName"));
                jsonObj.Add("FapAgentVer", (string)FapDataStore.Get("FapAgentVer"));
            }
            catch (Exception e)
            {
                Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: RpcMessengerChannel.UpdateAgentInfo :\n{0}", e);
            }
            return jsonObj.ToString();
        }

        /// <summary>
        /// The exception is logged and rethrown as a plain Exception. Messenger.SendMessage handles
        /// it in its general catch, which marks the channel dead without further fallback or retry.
        /// </summary>
        public override string SendMessage(Constants.AgentToServerMsgType msgType, string message)
        {
            string responseStr = null;

            try
            {
                if (responseStr == null)
                    throw new Exception("Cannot contact the FAP Server thru RPC");
            }
            catch (Exception e)
            {
                Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: RpcMessengerChannel.SendMessage :\n{0}", e);
                throw e;
            }
            return responseStr;

        }//End of Communicator
    }// End Of Class
}//End of namespace
