using System;
using System.Collections.Generic;

using JalrenorMaster.Log;

using Newtonsoft.Json.Linq;

using System.Net;
using Constants;

namespace JalrenorMaster.Communication
{
    /// <summary>
	/// The abstract class for Web Based  Messenger Channel like Http and Https Channels
	/// </summary>
	public abstract class WebMessengerChannel : MessengerChannel
    {
        #region protected Variables
        /// <summary>
        /// Read by the subclasses with the indexer, so a type with no entry throws
        /// KeyNotFoundException when sent.
        /// </summary>
        protected Dictionary<AgentToServerMsgType, string> msgUrlMap;
        

        /// <summary>
        /// Set once, when the channel is constructed. Later changes in JalrenorDataStore only take
        /// effect once a new channel is built.
        /// </summary>
        protected string serverUrl;
        #endregion Protected Variables

        #region Constructor and Private methods
        public WebMessengerChannel()
			: base()
		{
            InitMsgUrlMap();
        }

        protected void UpdateUrl()
        {
            // The cast throws InvalidCastException if the preferred-name entry holds a value that
            // is not a string.
            if (String.IsNullOrEmpty((string)JalrenorDataStore.Get(JalrenorDataStore.preferredName)) == false)
            {
                serverUrl = JalrenorDataStore.Get("Protocol").ToString() + "://" + JalrenorDataStore.Get(JalrenorDataStore.preferredName) + ":" + JalrenorDataStore.Get("Port");
                Logger.JalrenorMaster.InfoFormat("WebMessengerChannel.UpdateUrl :: {0} {1} URL : {2}", JalrenorDataStore.preferredName, JalrenorDataStore.Get("Protocol"), serverUrl);
            }
            else
            {
                // Fallback when the preferred name is null or empty. A missing ServerName or Port
                // becomes an empty string in the concatenation.
                serverUrl = JalrenorDataStore.Get("Protocol").ToString() + "://" + JalrenorDataStore.Get("ServerName") + ":" + JalrenorDataStore.Get("Port");
                Logger.JalrenorMaster.InfoFormat("WebMessengerChannel.UpdateUrl :: {0} Failed. Using ServerName {1} URL : {2}", JalrenorDataStore.preferredName, JalrenorDataStore.Get("Protocol"), serverUrl);
			}
		}

        private void InitMsgUrlMap()
        {
            // Each key is added once; Dictionary.Add would throw ArgumentException on a duplicate
            // key.
            msgUrlMap = new Dictionary<AgentToServerMsgType, string>();

            msgUrlMap.Add(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, "/api/agent/configuration/getAgentServerInfo");
            msgUrlMap.Add(AgentToServerMsgType.UPDATE_REPORT_CONFIG, "/api/agent/configuration/getReportConfigAgent");
            msgUrlMap.Add(AgentToServerMsgType.UPDATE_EXCLUDE_CONFIG, "/api/agent/configuration/getAgentExcludeConfiguration");
            msgUrlMap.Add(AgentToServerMsgType.SEND_AGENTDATA, "/api/agent/tabs/agentData");
            msgUrlMap.Add(AgentToServerMsgType.SEND_HTTPDATA, "/api/agent/tabs/updateHttpCommunication");
            msgUrlMap.Add(AgentToServerMsgType.SEND_USBDATA, "/api/agent/tabs/uSBSessionData");
            msgUrlMap.Add(AgentToServerMsgType.SEND_USERACCDATA, "/api/agent/tabs/userSessionData");
            msgUrlMap.Add(AgentToServerMsgType.SEND_SYSTEMINFODATA, "/api/agent/tabs/systemInformation");
        }

        /// <summary>
        /// UpdateHeader
        /// </summary>
        /// <param name="headers"></param>
		protected bool UpdateHeader(WebHeaderCollection headers)
        {
            // Never set to false, so the method returns true even when an exception stopped
            // headers from being added.
            bool result = true;
            try
            {
                // The six base headers are added in order. If one call throws, the headers after
                // it are skipped, and the request is still sent without them.
                headers.Add("AgentId", (string)JalrenorDataStore.Get("AgentId"));
                headers.Add("AgentName", (string)JalrenorDataStore.Get("AgentName"));
                headers.Add("DomainId", (string)JalrenorDataStore.Get("DomainId"));
                headers.Add("DomainName", (string)JalrenorDataStore.Get("DomainName"));
                headers.Add("FapAgentVer", (string)JalrenorDataStore.Get("FapAgentVer"));
                headers.Add("UID", (string)JalrenorDataStore.Get("UID"));
                // ObjectGuid and IsEptAutoInstall are sent only when they are stored.
                if (JalrenorDataStore.Get("ObjectGuid") != null)
                {
                    Logger.JalrenorMaster.InfoFormat("Inside Guid..");
                    headers.Add("ObjectGuid", (string)JalrenorDataStore.Get("ObjectGuid"));
                }
                if (JalrenorDataStore.Get("IsEptAutoInstall") != null)
                {
                    Logger.JalrenorMaster.InfoFormat("Inside Auto Install..");
                    headers.Add("IsEptAutoInstall", (string)JalrenorDataStore.Get("IsEptAutoInstall"));
                }
            }
            catch (Exception exception)
            {
                // Logged and swallowed so that a header problem does not stop the request.
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: WebMessengerChannel.UpdateHeader :\n{0}", exception);
            }

            return result;
        }

        #endregion
    }
}
