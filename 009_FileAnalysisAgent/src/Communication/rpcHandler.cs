/*
 * Handles a notification pushed to the agent as an integer id plus a JSON string. It acts only
 * when the JSON carries an AGENT_UID equal to the UID in FapDataStore. A configuration change
 * refreshes the store from the registry and updates the collectors. A report request starts an
 * on-demand report. The result is 0 on success or when nothing was done, and 1 when an exception
 * was caught.
 */
using System;
using System.Collections;

using Constants;
using Utility;
using FileAnalysisAgent.Log;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.DataCollectors;
using FileAnalysisAgent.DataCollectors.BusinessHours;
using FileAnalysisAgent.DataCollectors.IncidentProfiles;
using FileAnalysisAgent.DataCollectors.CollectionSchedule;

namespace FileAnalysisAgent.Communication
{
    class RpcHandler
    {
        static int NotifyAgentStr(int notifyId, String msgStr)
        {
            int ret = 0;

            try
            {
                Hashtable ht = JsonAPI.JsonToHashtable(msgStr);

                // A payload without AGENT_UID is ignored silently and still returns 0.
                if (ht.ContainsKey("AGENT_UID"))
                {
                    // If either UID value is null, ToString throws and the method returns 1.
                    if (FapDataStore.Get("UID").ToString().Equals(ht["AGENT_UID"].ToString()))
                    {
                        switch ((IpcNotifType)notifyId)
                        {
                            case IpcNotifType.CONF_CHANGED:
                                {
                                    Logger.FileAnalysisAgent.Info("updated profile recvd rpc");
                                    //update agent version if any
                                    FapDataStore.UpdateFromRegistry();
                                    // Unlike the IPC receive path, only the collector manager is
                                    // updated here.
                                    CollectorManager.Instance.UpdateConf(msgStr);
                                    break;
                                }
                            case IpcNotifType.FS_GENERATE_ONDEMAND_REPORT:
                                {
                                    CollectorManager.Instance.GenerateReport(ht);
                                    Logger.FileAnalysisAgent.InfoFormat("running on demand report");
                                    break;
                                }
                            default:
                                {
                                    Logger.FileAnalysisAgent.ErrorFormat("NotifyAgentStr :: Invalid notification Id : {0}", notifyId);
                                    break;
                                }
                        }
                    }
                    else
                    {
                        Logger.FileAnalysisAgent.ErrorFormat("synced from unknown server");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: FapAgentRpcHandler.NotifyAgentStr : {0}", ex);
                // Any parsing or handler failure ends up here, so 1 means an exception, not a
                // rejected UID.
                ret = 1;
            }

            return ret;
        }
    }
}
