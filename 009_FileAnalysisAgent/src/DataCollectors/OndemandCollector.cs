/*
 * Base for on-demand reports. Run reads the report id, server id, unique collection key and server
 * name from the input map, and parses the report input JSON into a folder list, a user map and an
 * access-right setting. It rebuilds the criteria manager, passes the parsed input to the
 * enumerator, and only then hands off to the base Run. GenerateReport walks FoldersList with the
 * enumerator. CheckCondition keeps a running count per root directory and dispatches each object
 * to a typed overload that subclasses override. stopReport clears isRun and halts enumeration, and
 * PreRun sets isRun again.
 */
using FileAnalysisAgent.Common;
using static FileAnalysisAgent.Common.AccessRights;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataCollectors;
using FileAnalysisAgent.Log;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Utility;
using Constants;
using FileAnalysisAgent.DataCollectors.Criteria;

namespace FileAnalysisAgent.DataCollectors
{
    class OndemandCollector : DefaultCollector
    {
        /// <summary>
        /// Set to true only when Run receives a non-empty folder list; stopReport stops the
        /// enumerator only when this is set.
        /// </summary>
        protected bool isEnumerator;
        protected List<String> FoldersList = new List<String>();
        /// <summary>
        /// Stays -1 until an input map supplies COLLECTION_UNIQUE_ID; SetReportGenerationID copies
        /// it into ReportGenerationID.
        /// </summary>
        protected long reportGenerationUniqueKey = -1;
        protected Dictionary<long, string> UsersList = new Dictionary<long, string>();

        /// <summary>
        /// Used unless the report input has a PERMISSION entry naming another member of the enum.
        /// </summary>
        protected AccessRightsEnum accessRights = AccessRightsEnum.AnyControl;

        protected bool isRun = true;

        public OndemandCollector(Hashtable _reportConf)
            : base(_reportConf)
        {
            Update(_reportConf);
        }

        public override void UpdateConf(Hashtable _reportConf)
        {
            base.UpdateConf(_reportConf);
            Update(_reportConf);
        }
        private void Update(Hashtable _reportConf)
        {
            // Runs both at construction and on every configuration update, so the on-demand flag
            // cannot be lost through UpdateConf.
            this.IsOndemand = true;
        }

        public override Hashtable Run(CollectionParams inputObject)
        {
            try
            {
                Hashtable inputMap = inputObject.getMap();
                // If REPORT_INPUT is missing, reportInput is null, HasValues throws, and the catch
                // makes Run return null.
                JObject reportInput = (JObject)inputMap[Constant.REPORT_INPUT];
                if (inputMap.ContainsKey(Constant.REPORT_ID))
                    this.reportId = long.Parse(inputMap[Constant.REPORT_ID].ToString());
                if (inputMap.ContainsKey(Constant.SERVER_ID))
                    serverid = long.Parse(inputMap[Constant.SERVER_ID].ToString());
                if (inputMap.ContainsKey(Constant.COLLECTION_UNIQUE_ID))
                    reportGenerationUniqueKey = long.Parse(inputMap[Constant.COLLECTION_UNIQUE_ID].ToString());
                if (inputMap.ContainsKey("SERVER_NAME"))
                    this.serverName = (String)inputMap["SERVER_NAME"];

                // An empty report input leaves the folders, users, access rights and criteria
                // manager from any earlier Run in place.
                if (reportInput.HasValues)
                {
                    Hashtable reportMap = JsonAPI.JsonToHashtable(reportInput.ToString());
                    // The criteria are built from the whole input map, not from the parsed report
                    // map.
                    criteriaManager = new CriteriaManager(inputMap);
                    foreach (DictionaryEntry item in reportMap)
                    {
                        if (item.Key.Equals(Constant.FOLDERS))
                        {
                            // The list is replaced as a whole; only a non-empty list switches the
                            // collector into enumerator mode.
                            FoldersList = Utility.JsonAPI.JsonArrayToStringList(item.Value.ToString());
                            if (FoldersList.Count > 0)
                            {
                                this.isEnumerator = true;
                            }
                        }
                        else if (item.Key.Equals(Constant.USERS))
                        {
                            UsersList = (Dictionary<long, string>)JsonAPI.JsonToObject(item.Value.ToString(),typeof(Dictionary<long, string>));
                        }
                        else if (item.Key.Equals(Constant.PERMISSION))
                        {
                            Hashtable permission = JsonAPI.JsonToHashtable(item.Value.ToString());
                            // ALIAS_NAME must exactly match an enum member name; any other value
                            // throws, and the catch makes Run return null.
                            accessRights = (AccessRightsEnum)Enum.Parse(typeof(AccessRightsEnum), permission[Constant.ALIAS_NAME].ToString());
                        }
                    }
                    if (FSEnumerator != null)
                    {
                        // The enumerator gets the full parsed report map, including entries that
                        // the loop above does not read.
                        FSEnumerator.setInput(reportMap);
                    }

                }
            }
            catch (Exception pe)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Unable to run od reports for report " + reportId + pe.ToString());
                // A report whose input cannot be read does not run on partial or earlier settings.
                return null;
            }
            // Reached only when the input was parsed without an exception.
            return base.Run(inputObject);
        }

        public override void SetReportGenerationID()
        {
            this.ReportGenerationID = this.reportGenerationUniqueKey;
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams inputObject)
        {
            SAConstants.ScheduleStatus status = SAConstants.ScheduleStatus.SUCCESS;

            try
            {
                // Only ThreadInterruptedException is caught here; any other exception from the
                // enumerator reaches the caller.
                FSEnumerator.LoopThroughFiles(FoldersList, inputObject);
            }
            catch (ThreadInterruptedException)
            {
                Logger.FileAnalysisAgent.InfoFormat("thread interrupted " + Thread.CurrentThread.Name);
                status = SAConstants.ScheduleStatus.ERROR;
            }
            return status;
        }

        public override void CheckCondition(object directory, Type objectType, Hashtable inputMap, Hashtable outputMap)
        {
            // The input map must hold a "parent" entry, otherwise ToString throws.
            String rootDirectory = inputMap["parent"].ToString();
            // The count restarts whenever the root changes. Example: roots A, A, B give
            // currentCount 1, 2, then 1.
            if (currentlyProcessingRootDirectory != null && currentlyProcessingRootDirectory.Equals(rootDirectory))
            {
                currentCount = currentCount + 1;
            }
            else
            {
                currentlyProcessingRootDirectory = rootDirectory;
                currentCount = 1;
            }
                

            // A FileRecord goes to the FileRecord overload, and FileInfo or DirectoryInfo goes to
            // the FileSystemInfo overload; any other type only updates the count.
            if (objectType.Equals(typeof(Common.FileRecord)))
            {
                this.CheckCondition((FileRecord)directory);
            }

            if (objectType.Equals(typeof(FileInfo)) || objectType.Equals(typeof(DirectoryInfo)))
            {
                this.CheckCondition((FileSystemInfo)directory);
            }

        }

        /// <summary>
        /// Empty hook that subclasses override to handle FileRecord items.
        /// </summary>
        public virtual void CheckCondition(FileRecord file)
        {
        }

        public override void stopReport()
        {
            Logger.FileAnalysisAgent.InfoFormat("Ondemand stop called");
            isRun = false;
            if (isEnumerator)
            {
                // The enumerator is stopped only if a Run received a non-empty folder list.
                FSEnumerator.stopEnumeration();
            }
        }

        public override void PreRun()
        {
            // Sets isRun back to true before the base PreRun, so an instance that was stopped can
            // run again.
            isRun = true;
            base.PreRun();
        }
    }
}
