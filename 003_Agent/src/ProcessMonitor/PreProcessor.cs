/*
 * Normalizes a raw file event and decides whether it goes on to profile matching. PreProcessEvent
 * first marks the event as a file or directory, strips stream suffixes from its file names and
 * maps it to a configured monitored folder. It then rejects system, classification and
 * action-invalid events. Surviving events get a resolved image path and a client address, are
 * checked against the exclusion configuration, and have TokenSource trimmed. Only a true result
 * lets EventProcessor correlate and match the event.
 */
namespace Agent.ProcessMonitor
{
    #region

    using Agent.Log;
	using Agent.Reports.Exclude;
	using System;
	using System.Collections.Generic;
	using Utility;
	using Utility.ProcessMonitor;
    using Agent.Reports;
    using Agent.Reports.AuditReport;
    using Agent.Common;
    using Utility.LocalPolicy;
    using System.Net;

	#endregion

    public class PreProcessor
    {
        /// <summary>
        /// Static and shared by all callers; PreProcessEvent overwrites both on each event that is
        /// not a netshare event.
        /// </summary>
        public static string ip="";
        public static string hostname="";
        /// <summary>
        /// Folder mapping runs before the system-event check, so even rejected events have their
        /// file names and share fields rewritten. Returns false for system, classification,
        /// action-invalid or excluded events.
        /// </summary>
        public static bool PreProcessEvent(Event evt)
        {
            CheckForDirectoryOrFile(evt);
            Boolean validEvent = false;
            setFolderID(evt);
            if (evt.IsSystemEvent())
            {
                return false;
            }
            if (evt.IsClassificationEvent())
            {
                return false;
            }
            if (!AuditAction.Validate(evt))
            {
                return false;                
            }

                // Must run before the netshare test below, because it turns an empty or
                // unresolvable image path into "-".
                ConvertImageProcessName(evt);

                /*  Check if normal event or a netshare event
                 *  Netshare event if "-"
                 * */
                if (evt.eventMap["ImageFileName"].ToString().Equals("-"))
                {
                    EventSourceResolver.Instance.GetSourceIP(evt);
                }
                else
                {
                    ip = Dns.GetHostAddresses(ip)[0].ToString();
                    hostname = Dns.GetHostName();
                    evt.eventMap["ClientIpList"] = ip;
                    evt.eventMap["ClientHostList"] = hostname;
                }
                
                // An event matching any exclusion rule is invalid; only valid events get
                // TokenSource trimmed.
                validEvent = !ExcludeConf.Matches(evt);

                if (validEvent)
                {
                    //Reassign TokenSource -- removing whitespaces.
                    
                    if (evt.eventMap.Contains("TokenSource"))
                    {
                        string tokenSource = (String)evt.eventMap["TokenSource"];
                        evt.eventMap["TokenSource"] = tokenSource.Trim();
                    }
                }

                return validEvent;
            }
        /*
         * remove streaming info i.e ':$DATA' if present 
         * to identify the actual file being worked upon
         */
        public static String removeStreamInfoIfExist(String fileName)
        {
            if (fileName != null)
            {
                // Cuts the name at its last colon only when that colon lies past index 2, which
                // keeps a drive colon: C:\a\b.txt:$DATA becomes C:\a\b.txt, while C:\a\b.txt (last
                // colon at index 1) is unchanged. Null passes through.
                int colonPos = fileName.LastIndexOf(':');

                if (colonPos > 2)//sample file name:/c:
                {
                    fileName = fileName.Substring(0, colonPos);
                }
            }
            return fileName;
        }        

        /// <summary>
        /// Finds the monitored folder containing either file name. Cluster events consider only
        /// folders bound to a cluster server and take that folder's CapServerID. Local events use
        /// the folder chosen by CheckForSubShares and become cluster events when that folder is
        /// bound to one. Each matching folder overwrites the previous choice, so the last match in
        /// map order wins. The chosen folder then rewrites the event's file names and share ID.
        /// </summary>
        private static void setFolderID(Event evt)
        {
            String newFileName = null;
            String oldFileName = null;
            Boolean hasNewFileName = false;
            Boolean isCluster = (Boolean)evt.eventMap["IsClusterEvent"];

            evt.eventMap["NewFileName"] = removeStreamInfoIfExist((String)evt.eventMap["NewFileName"]);
            evt.eventMap["OldFileName"] = removeStreamInfoIfExist((String)evt.eventMap["OldFileName"]);

            newFileName = (String)evt.eventMap["NewFileName"];
            oldFileName = (String)evt.eventMap["OldFileName"];
            
            if (newFileName != null)
            {
                hasNewFileName = true;
            }
            Logger.Event.InfoFormat("Checking for configured Folder" + oldFileName + " --> " + newFileName + "Time" + DateTime.Now.Ticks);
            // -1 means no folder matched, and the file names keep only the stream stripping done
            // above.
            long folderIDToBeUsed = -1;
            Dictionary<long, MonitorObject> folderMap = ExcludeConf.FolderMap;
            foreach (KeyValuePair<long, MonitorObject> pair in folderMap)
            {
                if (isCluster)
                {
                    if (pair.Value.CapServerID != 0)
                    {
                        if ((newFileName != null && pair.Value.isFileBelongsToThisFolder(newFileName))
                            || (oldFileName != null && pair.Value.isFileBelongsToThisFolder(oldFileName)))
                        {
                            folderIDToBeUsed = pair.Value.CheckForSubShares(oldFileName, newFileName, hasNewFileName, folderMap);
                            evt.eventMap["CapServerID"] = pair.Value.CapServerID;
                        }
                    }
                }
                else
                {
                    if ((newFileName != null && pair.Value.isFileBelongsToThisFolder(newFileName))
                        || (oldFileName != null && pair.Value.isFileBelongsToThisFolder(oldFileName)))
                    {
                        folderIDToBeUsed = pair.Value.CheckForSubShares(oldFileName, newFileName, hasNewFileName, folderMap);

                        // A local event whose chosen folder is tied to a cluster server is turned into
                        // a cluster event, so profile matching later filters it by that server.
                        evt.eventMap["IsClusterEvent"] = (folderMap[folderIDToBeUsed].CapServerID != 0);
                        if (folderMap[folderIDToBeUsed].CapServerID != 0)
                        {
                            evt.eventMap["CapServerID"] = folderMap[folderIDToBeUsed].CapServerID;
                        }
                    }
                }
            }

            if (folderIDToBeUsed != -1)
            {
                folderMap[folderIDToBeUsed].UpdateFileName(evt);
                folderMap[folderIDToBeUsed].UpdateShareID(evt);
                Logger.Event.InfoFormat("updated shareId {0} --> dos {1} --> local {2}", folderIDToBeUsed, folderMap[folderIDToBeUsed].GetDosDevicePath(), folderMap[folderIDToBeUsed].GetLocalPath());
            }
        }

        /// <summary>
        /// Replaces ImageFileName with its local path, or with "-" when it is null, empty or cannot
        /// be converted; returns true in every case.
        /// </summary>
        public static Boolean ConvertImageProcessName(Event evt)
        {
            #region Image File Name

            String strImgfilename = (String)evt.eventMap["ImageFileName"];

            if (strImgfilename == null || strImgfilename.Equals(""))
            {
                evt.eventMap["ImageFileName"] = "-";
            }
            else
            {
                strImgfilename = DeviceDriverUtil.getLocalPath((String)evt.eventMap["ImageFileName"]);
                if (strImgfilename == null)
                {
                    evt.eventMap["ImageFileName"] = "-";
                }
                else
                {
                    evt.eventMap["ImageFileName"] = strImgfilename;
                }
            }

            #endregion
            return true;
            }

        /// <summary>
        /// Any "." in the old file name, including one in a folder name, marks the event as a file:
        /// C:\data\report gives IsDirectory true, while C:\v1.2\report gives false.
        /// </summary>
        public static Boolean CheckForDirectoryOrFile(Event evt)
        {
            if (evt.OldFileName().Contains("."))
            {
                evt.eventMap["IsDirectory"] = false;
            }
            else
            {
                evt.eventMap["IsDirectory"] = true;
            }
            return true;
        }
    }
}
