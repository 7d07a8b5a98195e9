/*
 * Defines the channel contract that Messenger sends through, which is a protocol name plus one
 * SendMessage method, and an RPC implementation of it. The RPC channel reads the server name from
 * FapDataStore once, when it is constructed. Its SendMessage raises an exception when it has no
 * reply, and Messenger treats that exception as a failed send.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BravaTix.Common;

using BravaTix.Log;

namespace BravaTix.Communication
{
    /*
     * MessengerChannel - base class
    */
    public abstract class MessengerChannel
    {
        /// <summary>
        /// Set by each concrete channel's constructor. Messenger logs it whenever a channel is
        /// installed.
        /// </summary>
        public string ProtocolName { get; set; }

        protected MessengerChannel()
        {
        }

        /// <summary>
        /// Messenger treats a WebException or SocketException thrown from here as a network failure
        /// that triggers fallback and one more attempt. Any other exception ends the send.
        /// </summary>
        public abstract string SendMessage(Constants.AgentToServerMsgType msgType, string message);
    }

    /*
     * MessengerChannel - class RPC
    */
    class RpcMessengerChannel : MessengerChannel
    {
        /// <summary>
        /// Stays null when FapDataStore has no ServerName.
        /// </summary>
        private String serverName;

        public RpcMessengerChannel()
        {
            ProtocolName = "rpc";
            UpdateServerInfo();
        }

        private void UpdateServerInfo()
        {
            // The stored name is only replaced when the key is present. The resulting value is
            // logged either way.
            if (FapDataStore.Get("ServerName") != null)
            {
                this.serverName = (string)FapDataStore.Get("ServerName");
            }
            Logger.Endpoint.InfoFormat("RpcMessengerChannel.UpdateServerInfo :: SERVER NAME : {0}", serverName);
        }

        private string GetAgentInfo()
        {
            // Packs five identity values into a JSON object. If a value fails the string cast, the
            // error is logged and the object is returned with only the fields added before the
            // failure.
            JObject packet = new JObject();

            try
            {
                packet.Add("AgentId", (string)FapDataStore.Get("AgentId"));
                packet.Add("AgentName", (string)FapDataStore.Get("AgentName"));
                packet.Add("DomainId", (string)FapDataStore.Get("DomainId"));
                packet.Add("DomainName", (string)FapDataStore.Get("DomainName"));
                packet.Add("FapAgentVer", (string)FapDataStore.Get("FapAgentVer"));
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("EXCEPTION :: RpcMessengerChannel.UpdateAgentInfo :\n{0}", e);
            }
            return packet.ToString();
        }

        public override string SendMessage(Constants.AgentToServerMsgType msgType, string message)
        {
            string sendMessage = null;
            try
            {
                // A null reply is turned into an exception so that the caller sees a failure
                // instead of a null result.
                if (sendMessage == null)
                {
                    throw new Exception("Cannot contact the FAP Server thru RPC");
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("EXCEPTION :: RpcMessengerChannel.SendMessage :\n{0}", e);
                // Rethrown as a plain Exception. Messenger therefore logs it and marks the channel
                // dead, but neither falls back nor tries again.
                throw e;
            }
            return sendMessage;
        }
    }
}
