/*
 * Turns a report profile into an incident profile. From the profile JSON it reads a severity, an
 * incident name, an optional threshold and an optional USB response. Validate runs the base check,
 * stamps the event with incident fields and, when a threshold is set, lets a
 * ThresholdBasedIncident subclass decide whether the event completes a burst. The static members
 * hold USB response state shared by all profiles: the IDs of profiles that have a response, the
 * block flags from the last response read, and volume, a string of drive keys already handled.
 * isUSBResponse appends to volume and initUsbBlockResponse removes from it.
 */
using Agent.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using Utility;
using Utility.LocalPolicy;
using Utility.ProcessMonitor;


namespace Agent.Reports.Incident
{
    public class IncidentProfile : ReportProfile
    {
        protected string Severity;
        protected bool IsThresholdEnabled;
        /// <summary>
        /// Created at load time from the source type, as an instance of the class named SameUser,
        /// SameProcess or AnySource.
        /// </summary>
        ThresholdBasedIncident ThresholdObj;

        protected enum SourceType { SameUser, SameProcess, AnySource }
        protected SourceType sourceType = SourceType.AnySource;

        string basepackage = "Agent.Reports.Incident.";
        string incidentName = "";

        private IncidentProfile()
        {
        }
        /// <summary>
        /// Severity falls back to "Low". incidentName is read without a check, so a profile that
        /// lacks it throws a NullReferenceException here.
        /// </summary>
        public IncidentProfile(string jsonString)
            : base(jsonString)
        {
            Hashtable map = JsonAPI.JsonToHashtable(jsonString);
            if (map.ContainsKey("severity"))
            {
                Hashtable severityMap = JsonAPI.JsonToHashtable(map["severity"].ToString());
                this.Severity = (string)severityMap["OBJECT_NAME"];
            }
            else
            {
                this.Severity = "Low";
            }

            incidentName = map["incidentName"].ToString();

            IsThresholdEnabled = false;
            if (map.ContainsKey("hasThreshold"))
            {
                IsThresholdEnabled = (bool)map["hasThreshold"];
            }
            if (IsThresholdEnabled)
            {
                Hashtable threshConf = JsonAPI.JsonToHashtable(map["threshold"].ToString());
                Hashtable source = JsonAPI.JsonToHashtable(threshConf["source"].ToString());
                // The older format gives the source as an OBJECT_ID number taken in enum order, so
                // 1 becomes SameProcess. The namespace plus that name then selects the class to
                // create.
                sourceType = (SourceType)Enum.ToObject(typeof(SourceType), source["OBJECT_ID"]);
                ThresholdObj = (ThresholdBasedIncident)Activator.CreateInstance(System.Type.GetType(basepackage + sourceType.ToString()), threshConf);
            }


            // logic for new structure
            if (map.ContainsKey("thresholdRuleSet"))
            {
                IsThresholdEnabled = true;
                Hashtable threshConf = JsonAPI.JsonToHashtable(map["thresholdRuleSet"].ToString());
                // The newer format gives the source by name, such as "SameUser". Because it runs
                // after the older format, it replaces that threshold when both are present.
                sourceType = (SourceType)Enum.Parse(typeof(SourceType), threshConf["source"].ToString());
                ThresholdObj = (ThresholdBasedIncident)Activator.CreateInstance(System.Type.GetType(basepackage + sourceType.ToString()), threshConf);
            }

            if (map.ContainsKey("response"))
            {
                Hashtable responseMap = JsonAPI.JsonToHashtable(map["response"].ToString());
                // An empty response removes this profile from usbEnabledIds and returns. Otherwise
                // the ID is added and both static block flags are overwritten, so the last profile
                // loaded with a response sets the flags for all profiles.
                if (responseMap == null || responseMap.Keys.Count == 0)
                {
                    usbEnabledIds.Remove((long)map["REPORTPROFILE_ID"]);
                    return;
                }
                else
                {
                    usbEnabledIds.Add((long)map["REPORTPROFILE_ID"]);
                    isBlockRestrictAll = (bool) responseMap["isBlockRestrictAll"];
                    isBlockRestrictConnected = (bool) responseMap["isBlockRestrictConnected"];
                }
            }

        }
        /// <summary>
        /// Drive keys already answered by isUSBResponse, joined end to end; keys E and F give "EF".
        /// initUsbBlockResponse takes a key out again.
        /// </summary>
        public static string volume = null;
        static int flag = 0;
        static private object initDriveInfo = new Object();
        static HashSet<long> usbEnabledIds = new HashSet<long>();
        public static bool isBlockRestrictAll = false;
        public static bool isBlockRestrictConnected = false;

        /// <summary>
        /// Returns false when the profile has no USB response. Otherwise it takes the first drive
        /// key found in either file name: if volume already holds that key the answer is false,
        /// else the key is appended and the answer is true. When no key matches, the answer is
        /// still true.
        /// </summary>
        public static bool isUSBResponse(long profileId, Hashtable driveInfo, string oldFileName, string newFileName)
        {
            lock (initDriveInfo)
            {
                if (usbEnabledIds.Contains(profileId))
                {
                    foreach (string key in driveInfo.Keys)
                    {
                        Logger.Event.InfoFormat("IsUSBResponse Drive {0} for DIPath is : {1}\n{2}={3}\n Volume : {4}", key, driveInfo[key], oldFileName, newFileName,volume);
                        if (oldFileName.Contains(key) || newFileName.Contains(key))
                        {
                            // This is a substring test, so a key that appears inside keys already
                            // in volume also counts as handled.
                            if (volume != null && volume.Contains(key))
                            {
                                return false;
                            }
                            else
                            {
                                Logger.Event.InfoFormat("Volume : {0} usbEnabledIds : {1}", volume, JsonAPI.ObjectToJsonString(usbEnabledIds));
                                volume += key;
                                Logger.Event.InfoFormat("Volume : {0}", JsonAPI.ObjectToJsonString(volume));
                                break;
                            }
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the lock that isUSBResponse holds, as both change volume.
        /// </summary>
        public static void initUsbBlockResponse(string driveName)
        {
            lock (initDriveInfo)
            {
                if (volume != null)
                {
                    Logger.Driver.InfoFormat("Volume : {0}", volume);
                    volume = volume.Replace(driveName, "");
                    Logger.Driver.InfoFormat("volume replaced string : {0} driveName : {1}", volume, driveName);
                }
                else
                {
                    Logger.Driver.InfoFormat("Volume is Null");
                }
            }
        }

        /// <summary>
        /// SetProfileData runs only after the base check passes. With a threshold, the event is
        /// valid only when it completes a burst. The subclasses ignore the null key and choose
        /// their own.
        /// </summary>
        public override bool Validate(Event evt)
        {
            Boolean isValid = base.Validate(evt);
            if (isValid)
            {
                SetProfileData(evt);
                if (IsThresholdEnabled)
                {
                    isValid = ThresholdObj.CheckAbnormality(evt, null);
                }
            }
            return isValid;
        }
        protected override Boolean SetProfileData(Event evt)
        {
            Boolean isValid = true;
            base.SetProfileData(evt);
            evt.eventMap["Severity"] = this.Severity;
            evt.eventMap["AlertDisplay"] = true;
            // Threshold events start hidden. CheckAbnormality sets AlertDisplay back to true on
            // the event that completes a burst.
            if (IsThresholdEnabled)
            {
                evt.eventMap["ThresholdCount"] = this.ThresholdObj.thresholdCount;
                evt.eventMap["AlertDisplay"] = false;

            }
            evt.eventMap["IsIncident"] = true;
            evt.eventMap["IncidentName"] = this.incidentName;
            evt.eventMap["IncidentId"] = this.ID;
            return isValid;
        }
        protected Boolean AddUserAndProcessToMap(Event evt)
        {
            return true;
        }
        protected Boolean CheckForThresholdTime(Event evt)
        {
            return false;
        }

    }
}
