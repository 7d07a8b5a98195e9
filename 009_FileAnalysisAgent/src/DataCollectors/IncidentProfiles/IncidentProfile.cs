using System;
using System.Collections;
using System.Collections.Generic;
using Agent.RuleValidator;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Log;
using Newtonsoft.Json.Linq;
using Utility;

namespace FileAnalysisAgent.DataCollectors.IncidentProfiles
{
    /// <summary>
    /// An incident profile: a file or drive is an incident when no exclude rule and every include
    /// rule matches it.
    /// </summary>
    public class IncidentProfile
    {
        public long ID;
        public string name;
        public bool isEnabled;
        public long profileType;
        private readonly List<Rule> includeRuleList = new List<Rule>();
        private readonly List<Rule> excludeRuleList = new List<Rule>();

        public IncidentProfile(string jsonString)
        {
            Hashtable profileInfo = JsonAPI.JsonToHashtable(jsonString);
            ID = (long)profileInfo["REPORTPROFILE_ID"];
            name = (string)profileInfo["REPORTPROFILE_NAME"];
            profileType = (long)profileInfo["PROFILE_TYPE"];
            isEnabled = (bool)profileInfo["IS_ENABLED"];
            foreach (JToken rule in (JArray)profileInfo["includeRuleList"])
            {
                includeRuleList.Add(new Rule(rule.ToString()));
            }
            foreach (JToken rule in (JArray)profileInfo["excludeRuleList"])
            {
                excludeRuleList.Add(new Rule(rule.ToString()));
            }
            Logger.FileAnalysisAgent.InfoFormat("Adding incident profile id: {0}, name: {1}, type: {2}", ID, name, profileType);
        }

        public bool Validate(FileRecord file)
        {
            return Validate(rule => rule.validateEvent(file));
        }

        public bool Validate(DriveInformation drive)
        {
            return Validate(rule => rule.validateEvent(drive));
        }

        private bool Validate(Func<Rule, bool> matches)
        {
            foreach (Rule rule in excludeRuleList)
            {
                if (matches(rule))
                {
                    return false;
                }
            }
            foreach (Rule rule in includeRuleList)
            {
                if (!matches(rule))
                {
                    return false;
                }
            }
            return true;
        }

        public void DeleteProfile()
        {
        }
    }
}
