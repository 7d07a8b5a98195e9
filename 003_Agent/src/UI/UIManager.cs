/*
 * Keeps the helper programs listed in Initializer.ProcessNames running in each interactive user
 * session and sends them the file copy prevention policies. UIAliveCheckTask records the process
 * id of each running helper per session through setSessionIdToProcessIdMap, which pushes policies
 * to that helper. It also launches helpers as the user in sessions that have none.
 * updateNotifyUserConfigurationFromClipboard reads the policy files and sends them over the IPC
 * channel named after a helper's process id, starting one new thread per message.
 * sessionIdToProcessIdMap is shared by these paths and guarded by syncMapObj.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Agent.Common;
using Agent.Communication;
using Agent.DataClassifier;
using Agent.Log;
using Agent.Native;
using Agent.Reports;
using Agent.StartUp;
using NativeApi;
using Scheduler;
using Utility;
using Constants;

namespace Agent.UI
{
    public class UIManager
    {
        private static object syncMapObj = new object();
        private static object syncFileObj = new object();

        /// <summary>
        /// Maps a session id to a helper process id. A later helper in the same session overwrites
        /// the earlier one, and this code only adds or replaces entries.
        /// </summary>
        private static Dictionary<int, int> sessionIdToProcessIdMap = new Dictionary<int, int>();

        public static void UIAliveCheckTask()
        {
            List<int> activeSessionIds = LoggedInUsers.EnumerateSessions();
            foreach (var appName in Initializer.ProcessNames)
            {
                foreach (Process pro in Process.GetProcessesByName(appName))
                {
                    // A session with any running helper is dropped from the launch list. For
                    // example, sessions [0,1,2] with a helper of pid 500 in session 1 record 1→500
                    // and leave [0,2].
                    if (activeSessionIds.Contains(pro.SessionId))
                    {
                        activeSessionIds.Remove(pro.SessionId);
                    }
                    setSessionIdToProcessIdMap(pro.SessionId, pro.Id);
                }
            }
            foreach (var sessionId in activeSessionIds)
            {
                // Session 0 is the non-interactive services session, so nothing is launched there;
                // in the example only session 2 gets helpers.
                if (sessionId == 0)
                    continue;
                // BaseDirectory is the executable's folder, unlike the current directory used
                // elsewhere, and the added backslash gives paths such as "<base>\JalrenorUI.exe".
                var processPath = AppDomain.CurrentDomain.BaseDirectory;

                if (!processPath.EndsWith("\\"))
                {
                    processPath += "\\";
                }
                foreach (var appName in Initializer.ProcessNames)
                {
                    Impersonation.ExecuteAppAsUser(processPath + appName + ".exe", null, sessionId);
                }
            }
        }

        public static void setSessionIdToProcessIdMap(int sessionID, int processID)
        {
            lock (syncMapObj)
            {
                // Indexer assignment adds or replaces, so recording the same session again on each
                // check does not throw.
                sessionIdToProcessIdMap[sessionID] = processID;
            }
            // Policies are pushed on every call, so each alive check resends them to every running
            // helper it finds.
            updateNotifyUserConfigurationFromClipboard(sessionID);
        }

        public static void updateNotifyUserConfigurationFromClipboard(int sessionID)
        {
            try
            {
                // Resolved against the current directory.
                String fileCopypolicyPath = "..\\Endpoint\\Conf\\PreventionPolicies\\FileCopy";
                List<string> fileCopyPolicies = new List<string>();
                // When this flag is off the list stays empty, and an empty JSON array is still
                // sent.
                if (FolderManager.isServerEnabled)
                {
                    if (Directory.Exists(fileCopypolicyPath))
                    {
                        lock (syncFileObj)
                        {
                            foreach (String fileString in Directory.GetFiles(fileCopypolicyPath))
                            {
                                String fileContent = FileAPI.GetFileAsString(fileString);
                                if (fileContent != null)
                                {
                                    fileCopyPolicies.Add(fileContent);
                                }
                                else
                                {
                                    Logger.FolderConfig.InfoFormat("File {0} is empty", fileString);
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.FolderConfig.InfoFormat("Directory {0} is not found", "..\\Endpoint\\Conf\\PreventionPolicies\\FileCopy");
                    }
                }
                lock (syncMapObj)
                {
                    // A value of -1 sends to every mapped helper.
                    if (sessionID == -1)
                    {
                        foreach (KeyValuePair<int, int> entry in sessionIdToProcessIdMap)
                        {
                            // Since C# 5 the foreach variable is fresh on each iteration, so each
                            // thread captures its own entry. The send itself runs on that thread,
                            // outside syncMapObj.
                            Thread uiNotificationConfigThread = new Thread(() =>
                            {
                                // The channel name is "JalrenorUI" followed by the helper's process id,
                                // for example "JalrenorUI4312".
                                IpcMessengerChannel.IpcChannel.SendMessage("JalrenorUI" + entry.Value, JsonAPI.ListToJsonArray(fileCopyPolicies).ToString(), IpcNotifType.FileCopyPolicies, IpcMessageType.REQUEST);
                            });
                            uiNotificationConfigThread.Start();
                        }
                    }
                    else
                    {
                        // A session with no mapped helper throws KeyNotFoundException here; the
                        // outer catch logs it and nothing is sent.
                        long processID = sessionIdToProcessIdMap[sessionID];
                        Thread uiNotificationConfigThread = new Thread(() =>
                        {
                            IpcMessengerChannel.IpcChannel.SendMessage("JalrenorUI" + processID, JsonAPI.ListToJsonArray(fileCopyPolicies).ToString(), IpcNotifType.FileCopyPolicies, IpcMessageType.REQUEST);
                        });
                        uiNotificationConfigThread.Start();
                    }
                }
            } catch (Exception ex)
            {
                Logger.FolderConfig.InfoFormat("Exception in updateNotifyUserConfigurationFroClipboard: {0}", ex);
            }
        }

    }
}
