/*
 * Builds one profile rule from its JSON text and tests file or drive records against it. The
 * constructor uses reflection to create a criteria class from this namespace, named by the rule's
 * variable name, and an operators class named after the Operations enum member for the condition
 * id. The criteria class converts the raw value once. Validation then takes the record's matching
 * field from the criteria and passes it, with that value, to the operator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Collections.Concurrent;
using Constants;
using Utility;

namespace Agent.RuleValidator
{
    using FileAnalysisAgent.Common;
    using FileAnalysisAgent.Log;

    public class Rule
    {
        public string ruleType;
        public string condition;
        public object value;

        public Hashtable ruleTypeJSON;
        public Hashtable conditionJSON;

        public criteria ruleObj;
        public operators conditionObj;

        public Rule(string ruleAsString)
        {
            Hashtable ruleData = JsonAPI.JsonToHashtable(ruleAsString);

            ruleTypeJSON = JsonAPI.JsonToHashtable(ruleData["rule"].ToString());
            ruleType = (string)ruleTypeJSON["RULE_VARIABLE_NAME"];

            // RULE_VARIABLE_NAME must be exactly the name of a criteria class in this namespace,
            // such as FileSize.
            ruleObj = Assembly.GetExecutingAssembly().CreateInstance("Agent.RuleValidator." + ruleType) as Agent.RuleValidator.criteria;

            conditionJSON = JsonAPI.JsonToHashtable(ruleData["condition"].ToString());

            int eventConditionId = int.Parse(conditionJSON["OBJECT_ID"].ToString());
            // The id is cast to Operations, and the member's name, not the number, selects the
            // operators class.
            condition = ((Constants.Operations)eventConditionId).ToString();

            conditionObj = Assembly.GetExecutingAssembly().CreateInstance("Agent.RuleValidator." + condition) as Agent.RuleValidator.operators;

            value = null;
            if (ruleData["value"] != null)
            {
                // Converted once here, so time cutoffs built by the criteria stay fixed for the
                // life of the rule.
                value = ruleObj.getValue(ruleData["value"]);
            }

            // List values are joined with commas for the log line.
            List<string> val = value as List<string>;

            if (val != null)
            {
                Logger.FileAnalysisAgent.InfoFormat("@@ ADDED PROFILE RULE: RuleType:{0}, Operation:{1}, value:{2}", ruleType, condition, String.Join(",", val.ToArray()));
            }
            else
            {
                Logger.FileAnalysisAgent.InfoFormat("@@ ADDED PROFILE RULE: RuleType:{0}, Operation:{1}, value:{2}", ruleType, condition, value);
            }

        }

        public Boolean validateEvent(FileRecord evt)
        {
            Boolean isGiven = false;
            // A rule built with no value matches no record.
            if (value != null)
            {
                object compareSubject = ruleObj.getEventMapData(evt, value);
                isGiven = conditionObj.checkEvent(compareSubject, value);
            }

            return isGiven;
        }

        public Boolean validateEvent(DriveInformation evt)
        {
            Boolean isGiven = false;
            if (value != null)
            {
                object compareSubject = ruleObj.getEventMapData(evt, value);
                isGiven = conditionObj.checkEvent(compareSubject, value);
            }

            return isGiven;
        }

        public String getCondition()
        {
            return condition;
        }

        public Object getValue()
        {
            return value;
        }

    }
}
