using System;
using System.Collections;
using Agent.Common;
using Agent.Communication;
using Agent.Log;
using Agent.ProcessMonitor;
using Agent.StartUp;
using Utility;

namespace Agent.Reports.ClipboardAuditing
{
    /// <summary>
    /// File copies JalrenorUI reports: each becomes a report of its own, sent as the audit events
    /// are, and dumped with them for a later send while the server cannot be reached.
    /// </summary>
    public static class ClipboardDataProcessor
    {
        public static void ProcessClipboardData(string data)
        {
            try
            {
                Logger.Event.InfoFormat("Clipboard data : {0}", data);
                Hashtable copyEvent = JsonAPI.JsonToHashtable(data);
                copyEvent["CopyTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Hashtable reportData = new Hashtable();
                reportData.Add("ProfileType", "Clipboard");
                reportData.Add("ProfileEvent", new ArrayList { copyEvent });
                Hashtable metaData = new Hashtable();
                metaData.Add("SERVER_ID", FapDataStore.getServerId());
                metaData.Add("isEndpoint", Initializer.isEndpoint);
                string report = JsonAPI.HashtableToJsonString(new Hashtable { { "Report_Data", reportData }, { "Meta_Data", metaData } });

                Messenger.Out.SendMessage(Initializer.isEndpoint ? Constants.AgentToServerMsgType.ENDPOINT_REPORTS : Constants.AgentToServerMsgType.AGENT_REPORTS, report);
                if (!Messenger.Out.IsChannelAlive)
                {
                    Logger.Event.ErrorFormat("Clipboard report can't be sent to FapServer, dumping to file...");
                    EventProcessor.DumpEvent(report);
                }
            }
            catch (Exception ex)
            {
                Logger.Event.ErrorFormat("Exception in ProcessClipboardData : {0}", ex);
            }
        }
    }
}
