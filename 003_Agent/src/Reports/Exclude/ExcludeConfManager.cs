using System;
using System.Collections;
using System.Collections.Generic;
using Agent.Communication;
using Agent.Log;
using Constants;
using Newtonsoft.Json.Linq;
using Utility;

namespace Agent.Reports.Exclude
{
    /// <summary>
    /// The exclusion configuration: "excludeRules", an array of {RULE, CONDITION, VALUE} from
    /// getAgentExcludeConfiguration or a pushed configuration, kept in ..\conf.
    /// </summary>
    public class ExcludeConfManager
    {
        private const string CONF_FILE = @"..\conf\exclude_configuration.conf";
        private const string RULES_KEY = "excludeRules";
        private static readonly ExcludeConfManager instance = new ExcludeConfManager();

        public static ExcludeConfManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Applies the saved configuration, then the server's.
        /// </summary>
        public bool Initialize()
        {
            string saved = FileAPI.GetFileAsString(CONF_FILE);
            if (saved != null)
            {
                Apply(saved);
            }
            UpdateConf(Messenger.Out.SendMessage(AgentToServerMsgType.EXCLUDE_CONF_DIST, null));
            return true;
        }

        /// <summary>
        /// A configuration without excludeRules leaves the rules as they are.
        /// </summary>
        public void UpdateConf(string confAsJsonStr)
        {
            try
            {
                if (confAsJsonStr == null || confAsJsonStr.Trim().Length == 0 || confAsJsonStr.Trim().StartsWith("{\"error"))
                {
                    return;
                }
                if (Apply(confAsJsonStr))
                {
                    FileAPI.CreateOrOverwriteFile(CONF_FILE, confAsJsonStr);
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("Exception in ExcludeConfManager.UpdateConf : {0}", e);
            }
        }

        private bool Apply(string confAsJsonStr)
        {
            Hashtable conf = JsonAPI.JsonToHashtable(confAsJsonStr);
            JArray ruleArray = conf[RULES_KEY] as JArray;
            if (ruleArray == null)
            {
                return false;
            }
            List<ExcludeRule> rules = new List<ExcludeRule>();
            foreach (Hashtable rule in JsonAPI.JsonArrayToHashtableList(ruleArray.ToString()))
            {
                rules.Add(new ExcludeRule(rule));
            }
            ExcludeConf.UpdateRules(rules);
            Logger.ReportConfig.InfoFormat("{0} exclude rules applied", rules.Count);
            return true;
        }
    }
}
