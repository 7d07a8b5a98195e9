/*
 * Base for messenger channels that talk HTTP to a server. It builds the base URL from FapDataStore
 * settings, maps each agent-to-server message type to an API path, and adds agent identity headers
 * to a request. The constructor fills msgUrlMap, while serverUrl stays null until UpdateUrl runs.
 * A full request URL is serverUrl followed by a path from msgUrlMap.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Agent.Communication
{
    /// <summary>
    /// MessengerChannel that works using web technologies
    /// Provides methods and fields common to all such messenger channels
    /// </summary>
    public abstract class WebMessengerChannel : MessengerChannel
    {
        /// <summary>
        /// Every path starts with "/", so it can follow serverUrl directly; types not added in
        /// InitMsgUrlMap have no entry.
        /// </summary>
        protected Dictionary<Constants.AgentToServerMsgType, string> msgUrlMap; // contains message specific url to web server for all message types (except info)
		protected string serverUrl; // contains base server url
        /// <summary>
        /// Default constructor that initializes some data members
        /// </summary>
        public WebMessengerChannel()
        {
            InitMsgUrlMap();
        }

		protected void UpdateUrl()
		{
			string serverName = "";
			if (!string.IsNullOrEmpty((string)Common.FapDataStore.Get(Common.FapDataStore.preferredName)))
			{
				serverName = (string)Common.FapDataStore.Get(Common.FapDataStore.preferredName);
			}
			else
			{
				serverName = (string)Common.FapDataStore.Get("ServerName");
			}

			serverUrl = Common.FapDataStore.Get("Protocol").ToString() + "://" + serverName;
			// The port is omitted only when the preferred key is InternetFQDN, leaving the
			// protocol's default port.
			if (!Common.FapDataStore.preferredName.Equals("InternetFQDN"))
			{
				serverUrl += ":" + Common.FapDataStore.Get("Port");
			}
			Agent.Log.Logger.Msgr.InfoFormat("WebMessengerChannel.UpdateUrl :: {0} {1} URL : {2}", Common.FapDataStore.preferredName, Common.FapDataStore.Get("Protocol"), serverUrl);
		}

        /// <summary>
        /// Initializes the Map that holds message specific url to web server.
        /// </summary>
        private void InitMsgUrlMap()
        {
            // Add throws on a duplicate key, so each message type can be listed only once.
            msgUrlMap = new Dictionary<Constants.AgentToServerMsgType, string>();
			msgUrlMap.Add(Constants.AgentToServerMsgType.GET_CONFIGURATION, "/api/agent/configuration/getAgentServerInfo");
            msgUrlMap.Add(Constants.AgentToServerMsgType.GET_POLICY, "/api/agent/configuration/getReportConfigAgent");
			msgUrlMap.Add(Constants.AgentToServerMsgType.EXCLUDE_CONF_DIST, "/api/agent/configuration/getAgentExcludeConfiguration");
            msgUrlMap.Add(Constants.AgentToServerMsgType.AGENT_REPORTS, "/api/agent/tabs/agentData");
			msgUrlMap.Add(Constants.AgentToServerMsgType.AGENT_HTTP_REPORTS, "/api/agent/tabs/updateHttpCommunication");
			msgUrlMap.Add(Constants.AgentToServerMsgType.USB_REPORTS, "/api/agent/tabs/uSBSessionData");
			msgUrlMap.Add(Constants.AgentToServerMsgType.USER_REPORTS, "/api/agent/tabs/userSessionData");
			msgUrlMap.Add(Constants.AgentToServerMsgType.SYSTEM_INFO, "/api/agent/tabs/systemInformation");
            msgUrlMap.Add(Constants.AgentToServerMsgType.ENDPOINT_REPORTS, "/api/agent/tabs/agentData/endpointData");
        }

        /// <summary>
        /// Copies six identity values from FapDataStore into the headers. An exception, such as a
        /// value that is not a string, is logged and skips the remaining headers, while those
        /// already added stay.
        /// </summary>
        protected bool UpdateHeader(WebHeaderCollection headers)
        {
            bool retVal = true;
            try
            {
                headers.Add("AgentId", (string)Agent.Common.FapDataStore.Get("AgentId"));
                headers.Add("AgentName", (string)Agent.Common.FapDataStore.Get("AgentName"));
                headers.Add("DomainId", (string)Agent.Common.FapDataStore.Get("DomainId"));
                headers.Add("DomainName", (string)Agent.Common.FapDataStore.Get("DomainName"));
                headers.Add("FapAgentVer", (string)Agent.Common.FapDataStore.Get("FapAgentVer"));
                headers.Add("UID", (string)Agent.Common.FapDataStore.Get("UID"));
            }
            catch (Exception e)
            {
                Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: WebMessengerChannel.UpdateHeader :\n{0}", e);
            }
            return retVal;
        }
    }
}
