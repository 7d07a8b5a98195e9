/*
 * Implements the RPC channel for outgoing server messages. The constructor reads the server name
 * from JalrenorDataStore. SendMessage never reaches a server: every call logs and throws an
 * exception saying the server cannot be contacted through RPC. For Messenger this channel
 * therefore always counts as a failed send.
 */
using System;

using JalrenorMaster.Log;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Constants;

namespace JalrenorMaster.Communication
{
    /// <summary>
    /// The RPC communication channel 
    /// </summary>
    class RpcMessengerChannel : MessengerChannel
    {
        #region Private Variables
        /// <summary>
        /// Stays null when JalrenorDataStore has no "ServerName" entry.
        /// </summary>
        private string serverName;
        #endregion

        #region Constructor & Private methods
        public RpcMessengerChannel() 
            : base()
		{                                 
            ProtocolName = "rpc";

            UpdateServerInfo();
        }

        #endregion

        #region Private methods

        private void UpdateServerInfo()
        {
            // Reads the entry twice; the cast throws InvalidCastException if the stored value is
            // not a string.
            if (JalrenorDataStore.Get("ServerName") != null)
            {
                serverName = (string)JalrenorDataStore.Get("ServerName");
            }
			Logger.JalrenorMaster.InfoFormat("RpcMessengerChannel.UpdateServerInfo :: SERVER NAME : {0}", serverName);
        }

        /// <summary>
        /// Builds a JSON object with five agent identity fields read from JalrenorDataStore.
        /// </summary>
        private string GetAgentInfo()
        {
            JObject agentInfo = new JObject();
            try
            {
                agentInfo.Add("AgentId", (string)JalrenorDataStore.Get("AgentId"));
                agentInfo.Add("AgentName", (string)JalrenorDataStore.Get("AgentName"));
                agentInfo.Add("DomainId", (string)JalrenorDataStore.Get("DomainId"));
                agentInfo.Add("DomainName", (string)JalrenorDataStore.Get("DomainName"));
                agentInfo.Add("FapAgentVer", (string)JalrenorDataStore.Get("FapAgentVer"));
            }
            catch (Exception exception)
            {
                // A non-string value makes the cast throw, and the fields after it are skipped.
                // The object built so far is still returned.
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: RpcMessengerChannel.UpdateAgentInfo :\n{0}", exception);
            }
            
            return agentInfo.ToString();
        }

        #endregion

        #region Interface Implementation

        /// <summary>
		/// SendMessage
		/// </summary>
		/// <param name="msgType"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		/// <exception cref="System.Exception"></exception>
		public override string SendMessage(AgentToServerMsgType msgType, string message)
		{
            string responseMessage = null;
            try 
            {
                // responseMessage is still null at this point, so this throw happens on every call
                // and the method never returns normally.
                if (responseMessage == null)
                    throw new Exception("Cannot contact the FAP Server thru RPC");
            }
            catch (Exception exception)
            {
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: RpcMessengerChannel.SendMessage :\n{0}", exception);
                // Rethrown after logging, so the caller sees the failure.
                throw exception;
            }

            return responseMessage;
        }

        #endregion
    }
}
