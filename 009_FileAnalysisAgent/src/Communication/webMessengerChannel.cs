/*
 * Shared base for the HTTP and HTTPS channels. The constructor fills the table of API paths for
 * each message type. UpdateUrl, which derived constructors call after setting ProtocolName, builds
 * the base server URL from the data store. UpdateHeader adds the agent identity headers to each
 * request. SendMessage in the derived classes joins serverUrl and the mapped path.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Constants;
using FileAnalysisAgent.Log;
using FileAnalysisAgent.Common;

namespace FileAnalysisAgent.Communication
{
    public abstract class WebMessengerChannel : MessengerChannel
    {
        protected Dictionary<AgentToServerMsgType, String> msgUrlMap = null;
        protected String serverUrl = null;
        public WebMessengerChannel()
        {
            InitMsgUrlMap();
        }
        protected void UpdateUrl()
        {
            String serverToPing = "";
            // The host under FapDataStore.preferredName wins when it is non-empty. Otherwise
            // ServerName is used.
            if (!String.IsNullOrEmpty((String)FapDataStore.Get(FapDataStore.preferredName)))
            {
                serverToPing = (String)FapDataStore.Get(FapDataStore.preferredName);
             
            }
            else
            {
                serverToPing = (String)FapDataStore.Get("ServerName");
          
            }

            this.serverUrl = FapDataStore.Get("Protocol").ToString()
                                    + "://"
                                    + serverToPing;
            // The port is left off only when preferredName is "InternetFQDN".
            if (!FapDataStore.preferredName.Equals("InternetFQDN"))
                    this.serverUrl += ":" + FapDataStore.Get("Port");

            Logger.FileAnalysisAgent.InfoFormat("WebMessengerChannel.UpdateUrl :: {0} {1} URL : {2}",FapDataStore.preferredName,FapDataStore.Get("Protocol"), serverUrl);
        }

        private void InitMsgUrlMap()
        {
            // A message type that is not added here has no path, and the derived SendMessage
            // throws KeyNotFoundException for it.
            this.msgUrlMap = new Dictionary<AgentToServerMsgType, String>();
            this.msgUrlMap.Add(AgentToServerMsgType.AGENT_SERVER_INFO, "/api/agent/configuration/getAgentServerInfo");
            this.msgUrlMap.Add(AgentToServerMsgType.AGENT_PRIVILEGED_CONF, "/api/agent/fileanalysis/getFileAnalysisConfigurations");
            
            this.msgUrlMap.Add(AgentToServerMsgType.AGENT_EXCL_CONF, "/api/agent/configuration/getAgentExcludeConfiguration");
            this.msgUrlMap.Add(AgentToServerMsgType.AGENT_DATA, "/api/agent/tabs/agentData");
            this.msgUrlMap.Add(AgentToServerMsgType.AGENT_TEST_COMMUNICATION, "/api/agent/tabs/updateHttpCommunication");
        }

        /// <summary>
        /// Returns true even when adding a header fails, so callers cannot tell. Headers added
        /// before the failure stay on the request.
        /// </summary>
        protected bool UpdateHeader(WebHeaderCollection headers)
        {
            bool ret = true;
            try
            {
                headers.Add("AgentId", (String)FapDataStore.Get("AgentId"));
                headers.Add("AgentName", (String)FapDataStore.Get("AgentName"));
                headers.Add("DomainId", (String)FapDataStore.Get("DomainId"));
                headers.Add("DomainName", (String)FapDataStore.Get("DomainName"));
                headers.Add("FapAgentVer", (String)FapDataStore.Get("FapAgentVer"));
                headers.Add("UID", (String)FapDataStore.Get("UID"));
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: WebMessengerChannel.UpdateHeader :\n{0}", ex);
            }
            return ret;

        }
    }
}
