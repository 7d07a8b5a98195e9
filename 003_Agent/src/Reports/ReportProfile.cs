/*
 * A report profile parsed from JSON keeps lists of include and exclude rules, decides whether a
 * file event matches them, and stamps profile and report data into events. Validate wraps
 * IsValidEvent and turns any exception into a rejection. SetProfileData rewrites device paths to
 * local paths, adds the profile fields and report id, and converts the timestamp. CorrelateEvent
 * adds a separate file-existence test for events whose action id is 3.
 */
using Agent.Common;
using Agent.RuleValidator;
using System;
using System.Collections;
using System.Collections.Generic;
using Utility.ProcessMonitor;
using Agent.Log;

namespace Agent.Reports
{
    public class ReportProfile
    {
        public long ID { get; protected set; }
        public string name { get; protected set; }
        /// <summary>
        /// Profile type code: SetProfileData picks the audit report id when this is 1 and the alert
        /// report id for any other value.
        /// </summary>
        public long Type;
        public long profileTypeId;
        public string profileTypeName;
        protected long serverID;
        protected long monitor;

        /// <summary>
        /// False when the JSON has no IS_CLUSTER_PROFILE entry.
        /// </summary>
        protected bool isClusterCAPServer;

        protected List<long> actionList = new List<long>();

        /// <summary>
        /// mapping of folder id to folder object
        /// </summary>
        protected Dictionary<long, MonitorObject> folderList = new Dictionary<long, MonitorObject>();

        /// <summary>
        /// Overwritten from the required IS_ENABLED entry.
        /// </summary>
        protected bool isEnabled = true;

        /// <summary>
        /// List of include rules and exclude rules in the profile
        /// </summary>
        protected List<Rule> includeRuleList = new List<Rule>();
        protected List<Rule> excludeRuleList = new List<Rule>();

        protected Dictionary<string, List<Event>> CorrelatorList = new Dictionary<string, List<Event>>();
        protected ReportProfile() { }

        /// <summary>
        /// REPORTPROFILE_NAME, REPORTPROFILE_ID, PROFILE_TYPE, SERVER_ID and IS_ENABLED are
        /// required, and a missing entry throws when cast. Both rule lists must be JSON arrays;
        /// each element is serialised back to a JSON string and parsed by the Rule constructor,
        /// keeping array order, which is also the order rules are evaluated in.
        /// </summary>
        public ReportProfile(string jsonString)
        {
            Hashtable profileInfo = Utility.JsonAPI.JsonToHashtable(jsonString);
            name = (string)profileInfo["REPORTPROFILE_NAME"];
            ID = (long)profileInfo["REPORTPROFILE_ID"];
            Type = (long)profileInfo["PROFILE_TYPE"];
            serverID = (long)profileInfo["SERVER_ID"];
            isEnabled = (bool)profileInfo["IS_ENABLED"];

            // Optional type id and name; an absent id stays 0, which SetProfileData treats as not
            // set.
            if (profileInfo.ContainsKey("PROFILETYPE_ID"))
             profileTypeId = (long)profileInfo["PROFILETYPE_ID"];
            if (profileInfo.ContainsKey("PROFILETYPE_NAME"))
             profileTypeName = (string)profileInfo["PROFILETYPE_NAME"];
           
            Agent.Log.Logger.Event.InfoFormat("Adding profile for id: {0}, name: {1}, type: {2}", ID, name, Type);

            if (profileInfo.ContainsKey("IS_CLUSTER_PROFILE"))
            {
                isClusterCAPServer = (bool)profileInfo["IS_CLUSTER_PROFILE"];
            }
            else
            {
                isClusterCAPServer = false;
            }

            foreach (Newtonsoft.Json.Linq.JToken rule in (Newtonsoft.Json.Linq.JArray)profileInfo["includeRuleList"])
            {
                Rule dRule = new Rule(rule.ToString());
                includeRuleList.Add(dRule);
            }

            foreach (Newtonsoft.Json.Linq.JToken rule in (Newtonsoft.Json.Linq.JArray)profileInfo["excludeRuleList"])
            {
                Rule dRule = new Rule(rule.ToString());
                excludeRuleList.Add(dRule);
            }
        }

        public void DeleteProfile()
        {
        }

        public long getServerID()
        {
            return serverID;
        }

        public bool isClusterCAPProfile()
        {
            return isClusterCAPServer;
        }

        /// <summary>
        /// Returns the result of IsValidEvent, or false when it throws, for example when the event
        /// lacks a boolean IsDirectory entry.
        /// </summary>
        public virtual bool Validate(Event evt)
        {
            bool isValid = true;

            try
            {
                isValid = IsValidEvent(evt);
                if (isValid)
                {
                    Agent.Log.Logger.Event.InfoFormat("@@ EVENT MATCHED: Adding to profile - " + name);
                }
            }
            catch (Exception e)
            {
                isValid = false;
                Agent.Log.Logger.Event.InfoFormat("EXCEPTION :: ReportProfile.Validate :: {0}", e);
            }

            return isValid;
        }

 #region Protected API

        /// <summary>
        /// checks that Event matches none of the excludeRuleList and all of the includeRuleList
        /// </summary>
        /// <param name="evt">Event</param>
        /// <returns>true if event is valid end point</returns>
        private bool IsValidEvent(Event evt)
        {
            // Exclude rules are checked first, and include rules run only when no exclude rule
            // matched; with both lists empty the event is valid.
            bool isValid = true;

            //Exclude event matching any of the exclude rule
            foreach (Rule rule in excludeRuleList)
            {
                //Ignore file size check for folders
                if ((bool)evt.eventMap["IsDirectory"] == true && rule.ruleType.Equals("FileSize"))
                {
                    isValid = true;
                    continue;
                }

                try
                {
                    // The first exclude rule that matches rejects the event and ends the loop.
                    if (rule.validateEvent(evt))
                    {
                        isValid = false;
                        List<string> tempValue = rule.getValue() as List<string>;

                        if (tempValue != null)
                            Agent.Log.Logger.Event.InfoFormat("EXCLUDING Event by rule: RuleType:{0}, Operation:{1}, value:{2}", rule.ruleType, rule.getCondition(), tempValue.ToArray());
                        else
                            Agent.Log.Logger.Event.InfoFormat("EXCLUDING Event by rule: RuleType:{0}, Operation:{1}, value:{2}", rule.ruleType, rule.getCondition(), rule.getValue());

                        break;
                    }
                }
                catch (Exception e)
                {
                    // A throwing exclude rule marks the event invalid, but the loop goes on to the
                    // remaining exclude rules.
                    isValid = false;
                    Agent.Log.Logger.Event.InfoFormat("Could not process rule: RuleType:{0}, Operation:{1}, value:{2} due to exception {3} -- Skipping", rule.ruleType, rule.getCondition(), rule.getValue(), e);
                }
            }

            if (isValid)
            {
                // Every include rule must match; the first one that does not ends the loop with
                // false.
                foreach (Rule rule in includeRuleList)
                { 
                    //Ignore file size check for folders
                    if ((bool)evt.eventMap["IsDirectory"] == true && rule.ruleType.Equals("FileSize"))
                    {
                        isValid = true;
                        continue;
                    }

                    try
                    {
                        // A matching include rule only logs the match, and checking goes on with
                        // the next rule.
                        if (rule.validateEvent(evt))
                        {
                            isValid = true;
                            List<string> tempValue = rule.getValue() as List<string>;

                            if (tempValue != null)
                                Agent.Log.Logger.Event.InfoFormat("Event MATCHED rule: RuleType:{0}, Operation:{1}, value:{2}", rule.ruleType, rule.getCondition(), tempValue.ToArray());
                            else
                                Agent.Log.Logger.Event.InfoFormat("Event MATCHED rule: RuleType:{0}, Operation:{1}, value:{2}", rule.ruleType, rule.getCondition(), rule.getValue());
                        }
                        else
                        {
                            List<string> tempValue = rule.getValue() as List<string>;
                            if (tempValue != null)
                                Agent.Log.Logger.Event.InfoFormat("Event DID NOT MATCH rule: RuleType:{0}, Operation:{1}, value:{2}", rule.ruleType, rule.getCondition(), tempValue.ToArray());
                            else
                                Agent.Log.Logger.Event.InfoFormat("Event DID NOT MATCH rule: RuleType:{0}, Operation:{1}, value:{2}", rule.ruleType, rule.getCondition(), rule.getValue());

                            isValid = false;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // An include rule that throws fails the event, as a rule that does not
                        // match does.
                        isValid = false;
                        Agent.Log.Logger.Event.InfoFormat("Could not process rule: RuleType:{0}, Operation:{1}, value:{2} due to exception {3} -- Skipping", rule.ruleType, rule.getCondition(), rule.getValue(), e);
                        break;
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// sets event data to Report Profile id
        /// </summary>
        /// <param name="evt">Event</param>
        /// <returns>returns if we can go ahead with sending </returns>
        protected virtual bool SetProfileData(Event evt)
        {
            bool status = true;

            long accessType = (long)evt.eventMap["AccessType"];
            string oldFilePath = (string)evt.eventMap["OldFileName"];
            string newFilePath = (string)evt.eventMap["NewFileName"];

            // Names beginning with a backslash are treated as device paths and converted through
            // DeviceDriverUtil.getLocalPath before the event is stamped.
            if (oldFilePath != null && oldFilePath.StartsWith("\\"))
            {
                evt.eventMap["OldFileName"] = DeviceDriverUtil.getLocalPath(oldFilePath);
            }
            if (newFilePath != null && newFilePath.StartsWith("\\"))
            {
                evt.eventMap["NewFileName"] = DeviceDriverUtil.getLocalPath(newFilePath);
            }


            // ProfileID and ProfileType are always written; the type name and type id only when
            // they were set.
            evt.eventMap["ProfileID"] = ID;
            evt.eventMap["ProfileType"] = Type;

            if (!string.IsNullOrEmpty(profileTypeName))
            {
                evt.eventMap["PROFILETYPE_NAME"] = profileTypeName;
            }
            if (profileTypeId != 0)
            {
                evt.eventMap["PROFILETYPE_ID"] = profileTypeId;
            }

            // ReportID is looked up by name in ReportProfileManager.ReportList and left unset when
            // that name is not in the list.
            if (Type == 1)
            {
                if (ReportProfileManager.ReportList.ContainsKey("Audit Reports"))
                    evt.eventMap["ReportID"] = ReportProfileManager.ReportList["Audit Reports"];
            }
            else
            {
                if (ReportProfileManager.ReportList.ContainsKey("Alert Reports"))
                    evt.eventMap["ReportID"] = ReportProfileManager.ReportList["Alert Reports"];
            }

            // Converts the event's timestamp to a Unix timestamp in place, after all other fields
            // are written.
            Agent.Common.TimeUtil.UpdateTimeStampToUnixTimeStamp(evt);

            return status;
        }

        /// <summary>
        /// Only events with action id 3 are tested, and they pass only when the file no longer
        /// exists on disk; every other event, and an action-3 event with no file info, returns
        /// true.
        /// </summary>
        public bool CorrelateEvent(Event evt)
        {
            bool status = true;
            if (evt.ActionId() == 3)
            {
                System.IO.FileInfo currentFile = evt.getFileInfo();
                if (currentFile != null)
                {
                    status = !currentFile.Exists;
                }

            }
           
            return status;
        }

#endregion
    }
}
