/*
 * Reads a report profile's JSON into alert settings and, when a threshold is configured, uses
 * reflection to create the ThresholdBasedAlerts subclass named by the source type. Validate first
 * lets the base profile accept the event. SetProfileData then stamps severity, display and email
 * flags onto the event map. Last, the threshold object decides whether enough related events have
 * arrived. Threshold events are hidden (AlertDisplay false) before the check, and only the event
 * that trips the threshold has the flag set back to true.
 */
using Agent.Reports.Alert;
using System;
using System.Collections;
using Utility;

namespace Agent.Reports.Alert
{
    public class AlertProfile : ReportProfile
    {
 
       protected bool IsEmailNotificationEnabled;
       protected SourceType sourceType = SourceType.AnySource;
       protected long Severity;
       protected bool IsThresholdEnabled;
       private string basepackage = "Agent.Reports.Alert.";
       private ThresholdBasedAlerts ThresholdObj;

        protected enum SourceType
        {
            /**
            * For alerts that need to be per user
            */
            SameUser = 0,
            /**
            * For alerts that need to be per process
            */
            SameProcess = 1,
            /**
            * For alerts that need to be across all sources or irrespective of the source
            */
            AnySource = 2
        }

        private AlertProfile()
        {
        }

        public AlertProfile(string jsonString) : base(jsonString)
        {
            // AlertConfigurations and THRESHOLD are themselves serialized JSON, so each level is
            // parsed again; SEVERITY must come back boxed as long and IS_THRESHOLD_ENABLED as
            // bool, or the casts throw.
            Hashtable profileSettings = JsonAPI.JsonToHashtable(jsonString);
            Hashtable alertConf = JsonAPI.JsonToHashtable(profileSettings["AlertConfigurations"].ToString());
            Hashtable thresholdConf = JsonAPI.JsonToHashtable(alertConf["THRESHOLD"].ToString());
            Severity = (long)alertConf["SEVERITY"];
            IsThresholdEnabled = (bool)thresholdConf["IS_THRESHOLD_ENABLED"];
            if (IsThresholdEnabled)
            {
                // SOURCE_TYPE is a number mapped onto the enum, and the enum name is appended to
                // basepackage to find the class, so 1 gives SameProcess; each enum name must match
                // a class here whose constructor takes the Hashtable.
                sourceType = (SourceType)Enum.ToObject(typeof(SourceType), thresholdConf["SOURCE_TYPE"]);
                ThresholdObj = (ThresholdBasedAlerts)
                    Activator.CreateInstance(System.Type.GetType(basepackage + sourceType.ToString()), thresholdConf);

            }

        }

        public override bool Validate(Utility.ProcessMonitor.Event evt)
        {
            bool retVal = base.Validate(evt);

            if (retVal)
            {
                SetProfileData(evt);
           
               // The key is passed as null because each subclass supplies its own grouping key;
               // with a threshold, the threshold verdict replaces the base result.
               if(IsThresholdEnabled)
                return ThresholdObj.CheckAbnormality(evt, null);
            }
            return retVal;
        }

        protected override bool SetProfileData(Utility.ProcessMonitor.Event evt)
        {
            bool retVal = true;
            base.SetProfileData(evt);
            evt.eventMap["Severity"] = Severity;
            evt.eventMap["AlertDisplay"] = true;
            if (IsThresholdEnabled)
            {
                evt.eventMap["ThresholdCount"] = ThresholdObj.ThresholdCount;
                evt.eventMap["AlertDisplay"] = false;

            }

            evt.eventMap["IsEmailNotificationEnabled"] = IsEmailNotificationEnabled;

            return retVal;
        }

        protected bool AddUserAndProcessToMap(Utility.ProcessMonitor.Event evt)
        {
            bool retVal = true;

            return retVal;

            
        }
        protected bool CheckForThresholdTime(Utility.ProcessMonitor.Event evt)
        {
            bool retVal = false;

            return retVal;
        }


    }
}
