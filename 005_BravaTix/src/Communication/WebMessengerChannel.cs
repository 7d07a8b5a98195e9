/*
 * Base class for the HTTP and HTTPS channels. It keeps a table from each message type to a
 * relative server path, and builds the server base URL and the request headers from values in
 * FapDataStore. The path table is filled by the constructor. UpdateUrl and UpdateHeader are left
 * to subclasses to call, so serverUrl stays null until UpdateUrl runs.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BravaTix.Common;
using BravaTix.Log;

namespace BravaTix.Communication
{
    /// <summary>
    /// WebMessengerChannel, is abstract class (pure HTTP, SSL)
    /// </summary>
    public abstract class WebMessengerChannel : MessengerChannel
    {
        /// <summary>
        /// Twelve message types, each mapped to a path under /api/agent/ that begins with '/'. A
        /// message type that is not listed has no path here.
        /// </summary>
        protected Dictionary<Constants.AgentToServerMsgType, string> msgUrlMap;

        protected string serverUrl;

        public WebMessengerChannel()
        {
            InitMsgUrlMap();
        }
        protected void UpdateUrl()
        {
            string URL = "";
            // FapDataStore.preferredName holds the name of the store key to read. Its value is
            // used as the host when it is non-empty; otherwise the ServerName value is used.
            if (!string.IsNullOrEmpty((string)FapDataStore.Get(FapDataStore.preferredName)))
            {
                URL = (string)FapDataStore.Get(FapDataStore.preferredName);
            }
            else
            {
                URL = (string)FapDataStore.Get("ServerName");
            }
            // The Protocol value must be present, since calling ToString on a null value would
            // throw here.
            this.serverUrl = FapDataStore.Get("Protocol").ToString() + "://" + URL;
            if (FapDataStore.preferredName.Equals("InternetFQDN") == false)
            {
                this.serverUrl += ":" + FapDataStore.Get("Port");
            }
            Logger.Endpoint.InfoFormat("WebMessengerChannel.UpdateUrl :: {0} {1} URL : {2}", FapDataStore.preferredName, FapDataStore.Get("Protocol"), serverUrl);
        }


        private void InitMsgUrlMap()
        {
            this.msgUrlMap = new Dictionary<Constants.AgentToServerMsgType, string>()
            {  
                { Constants.AgentToServerMsgType.AgentServerInfo, "/api/agent/configuration/getAgentServerInfo" },
                { Constants.AgentToServerMsgType.ReportConf, "/api/agent/configuration/getReportConfigAgent" },
                { Constants.AgentToServerMsgType.ExclusionList, "/api/agent/configuration/getAgentExcludeConfiguration" },
                { Constants.AgentToServerMsgType.AgentData, "/api/agent/tabs/agentData" },
                { Constants.AgentToServerMsgType.Communication, "/api/agent/tabs/updateHttpCommunication" },
                { Constants.AgentToServerMsgType.USBSessionData, "/api/agent/tabs/uSBSessionData" },
                { Constants.AgentToServerMsgType.UserSessionData, "/api/agent/tabs/userSessionData" },
                { Constants.AgentToServerMsgType.SysInfo, "/api/agent/tabs/systemInformation" },
                { Constants.AgentToServerMsgType.EndpointData, "/api/agent/tabs/agentData/endpointData" },
                { Constants.AgentToServerMsgType.EndpointConfiguration, "/api/agent/configuration/agentData/endpointConfiguration" },
                { Constants.AgentToServerMsgType.UsbResponseData, "/api/agent/tabs/agentData/endpointUSBResponseData" },
                { Constants.AgentToServerMsgType.UsbBlockStatus, "/api/agent/tabs/agentData/endpointUSBBlockStatus" },
            };
        }
        protected bool UpdateHeader(WebHeaderCollection headers)
        {
            

            var retVal = true;
            try
            {
                // Adds six identity headers. If one of them fails, the exception is logged and
                // swallowed, and the headers added before it stay in the collection.
                headers.Add("AgentId", (string)FapDataStore.Get("AgentId"));
                headers.Add("AgentName", (string)FapDataStore.Get("AgentName"));
                headers.Add("DomainId", (string)FapDataStore.Get("DomainId"));
                headers.Add("DomainName", (string)FapDataStore.Get("DomainName"));
                headers.Add("FapAgentVer", (string)FapDataStore.Get("FapAgentVer"));
                headers.Add("UID", (string)FapDataStore.Get("UID"));
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("EXCEPTION :: WebMessengerChannel.UpdateHeader :\n{0}", e);
            }
            return retVal;
        }
    }
}
