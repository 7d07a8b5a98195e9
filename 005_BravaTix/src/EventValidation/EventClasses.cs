/*
 * Rules from a server profile are checked against file-access events here. An Event wraps a
 * Hashtable of event attributes and offers typed accessors, some of which derive values or cache
 * them back into that table. A Rule parses its JSON, uses RULE_VARIABLE_NAME to create the Field
 * subclass of that name by reflection, gives it a condition id and a value, and later asks it to
 * validate an event. Each Field subclass turns the server value into its stored form and pulls its
 * matching datum from the Event. The base Field then hands both to an operators object, which is
 * also created by reflection from the condition id.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using System.Linq;
using BravaTix.Log;

namespace BravaTix.EventValidation
{
    /// <summary>
    /// A Standard Event Class.
    /// </summary>
    public class Event
    {
        /// <summary>
        /// Attribute table for one event, keyed by names such as NewFileName, OldFileName, UserSID
        /// and ActionID. Some accessors below write derived values back into it under
        /// FileInfoObject, FileSize and AccessForm.
        /// </summary>
        public Hashtable eventMap = new Hashtable();
        public static Hashtable usbSessionMap = new Hashtable();

        /// <summary>
        /// Hashtable.Clone is shallow: the copy gets its own key set, so entries cached later
        /// (FileInfoObject, FileSize) stay with one Event, but the value objects themselves are
        /// shared.
        /// </summary>
        public Event Clone()
        {
            Event cloneObj = new Event((Hashtable)eventMap.Clone());
            return cloneObj;
        }

        public Event(Hashtable _eventMap)
        {
            eventMap = _eventMap;
        }

        /// <summary>
        /// Returns the text after the last backslash of NewFileName, so C:\Docs\plan.txt gives
        /// plan.txt. With no backslash, LastIndexOf yields -1 and the whole string comes back.
        /// NewFileName must be present or the call throws.
        /// </summary>
        public string CurrentFileName()
        {
            string currentFileName = (string)eventMap["NewFileName"];
            return currentFileName.Substring(currentFileName.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// This cast and the one in AccessMask need the stored values to be boxed longs; a boxed
        /// int or any other type makes the unboxing throw.
        /// </summary>
        public long ActionId()
        {
            return (long)eventMap["ActionID"];
        }

        public long AccessMask()
        {
            return (long)eventMap["AccessMask"];
        }

        public string LocalPath()
        {
            return (string)eventMap["NewFileName"];
        }

        /// <summary>
        /// Yields only the last path segment of OldFileName, taken through OldFileName below.
        /// </summary>
        public string FileFolderName()
        {
            return OldFileName();
        }

        public string OldFileName()
        {
            string oldFileName = (string)eventMap["OldFileName"];
            return oldFileName.Substring(oldFileName.LastIndexOf('\\') + 1);
        }

        public string ImageFileName()
        {
            return (string)eventMap["ImageFileName"];
        }

        /// <summary>
        /// Takes the text after the last dot of the last segment of OldFileName: report.tar.gz
        /// gives gz. A name with no dot, or one ending in a dot, gives an empty string.
        /// </summary>
        public string FileTypeExtension()
        {
            string ofn = OldFileName();
            string extn = "";
            try
            {
                if (ofn.Contains("."))
                    extn = ofn.Substring(ofn.LastIndexOf('.') + 1);
            }
            catch (Exception ex)
            {
                Logger.Endpoint.ErrorFormat("old file name has no extension: {0}", ex);
            }
            return extn;
        }

        /// <summary>
        /// Same rule as FileTypeExtension, applied to the last segment of NewFileName.
        /// </summary>
        public string NewFileTypeExtension()
        {
            string nfn = CurrentFileName();
            string extn = "";
            try
            {
                if (nfn.Contains("."))
                    extn = nfn.Substring(nfn.LastIndexOf('.') + 1);
            }
            catch (Exception ex)
            {
                Logger.Endpoint.ErrorFormat("new file name has no extension: {0}", ex);
            }
            return extn;
        }

        public string UserSID()
        {
            return (string)eventMap["UserSID"];
        }

        /// <summary>
        /// S-1-5-18 is the well-known LocalSystem SID. An event with no UserSID at all is also
        /// counted as a system event.
        /// </summary>
        public bool IsSystemEvent()
        {
            const string SystemOwnerSID = "S-1-5-18";
            bool isSystemEvent = false;
            string sid = (string)eventMap["UserSID"];
            if (sid == null || sid.Equals(SystemOwnerSID, StringComparison.OrdinalIgnoreCase))
            {
                isSystemEvent = true;
                Logger.Endpoint.InfoFormat("System Event : OldFileName : {0}", eventMap["OldFileName"]);
            }
            return isSystemEvent;
        }

        /// <summary>
        /// Builds the file object once and caches it under FileInfoObject, so later calls for the
        /// same Event reuse it. NewSharePath is preferred and OldSharePath is the fallback. When
        /// both are null nothing is cached and null is returned. Any exception is logged and also
        /// yields null.
        /// </summary>
        public FileInfo GetFileInfo()
        {
            FileInfo fileInfo = null;
            try
            {
                if (eventMap["FileInfoObject"] == null)
                {
                    string sf = (string)eventMap["NewSharePath"] == null ?
                       (string)eventMap["OldSharePath"] : (string)eventMap["NewSharePath"];

                    if (sf != null)
                    {
                        try
                        {
                            eventMap["FileInfoObject"] = new FileInfo(sf);
                        }
                        catch
                        {
                            eventMap["FileInfoObject"] = new DirectoryInfo(sf);
                        }
                    }
                }

                fileInfo = (FileInfo)eventMap["FileInfoObject"];
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("GetFileInfo exception: {0}", e);
            }
            return fileInfo;
        }
    }

    /// <summary>
    /// Abstract Field. All Event Values extend this class.
    /// </summary>
    public abstract class Field
    {
        /// <summary>
        /// Rule value in the form the subclass's setValue produces; the string ALL makes every
        /// event match.
        /// </summary>
        protected object value = null;
        private int conditionId = -1;
        private string condition = null;
        private operators conditionObj = null;

        /// <summary>
        /// Each subclass returns the event datum its rule compares against; a null datum makes
        /// validateEvent return false.
        /// </summary>
        public abstract object getEventMapData(Event eventMap);

        /// <summary>
        /// Returns true at once for ALL. Otherwise the result comes from the operators object
        /// chosen by setConditionId. It is false when no such object could be created or when the
        /// event yields no datum.
        /// </summary>
        public virtual Boolean validateEvent(Event eventMap)
        {
            bool ret = false;

            if (value.ToString().Equals("ALL"))
            {
                ret = true;
            }
            else if (conditionObj != null)
            {
                // getEventMapData is called again on the next line, so AccessForm computes its
                // result and writes it back twice per check.
                if (getEventMapData(eventMap) == null)
                {
                    ret = false;
                }
                else
                {
                    ret = conditionObj.checkEvent(getEventMapData(eventMap), value);
                }
            }
            return ret;
        }

        /// <summary>
        /// Same checks as the Event overload, but the caller supplies the datum directly, and a
        /// null datum is passed on to checkEvent rather than rejected.
        /// </summary>
        public virtual Boolean validateEvent(object eventValue)
        {
            bool ret = false;

            if (value.ToString().Equals("ALL"))
            {
                ret = true;
            }
            else if (conditionObj != null)
            {
                ret = conditionObj.checkEvent(eventValue, value);
            }
            return ret;
        }

        public virtual void setValue(object value)
        {
            this.value = value;
        }

        public string getCondition()
        {
            return condition;
        }

        public object getValue()
        {
            return value;
        }

        /// <summary>
        /// The id is cast to Constants.Operations, and its enum name selects the operators class of
        /// that name in this namespace. An id with no named member turns into its digits, which
        /// name no type. If the type is absent or does not derive from operators, conditionObj
        /// stays null and only the ALL value can match.
        /// </summary>
        public void setConditionId(int id)
        {
            conditionId = id;
            this.condition = ((Constants.Operations)id).ToString();
            conditionObj = Assembly.GetExecutingAssembly().CreateInstance("BravaTix.EventValidation." + condition) as operators;
        }

        protected operators getConditionObj()
        {
            return conditionObj;
        }
    }

    /// <summary>
    /// A Standard Rule Class With a FieldType and a CONDITION.
    /// </summary>
    public class Rule
    {
        public string ruleType;
        public Hashtable ruleTypeJSON;
        public Hashtable conditionJSON;

        public Field fieldObj;

        public string getRuleType()
        {
            return ruleType;
        }

        public object getValue()
        {
            return fieldObj.getValue();
        }

        public string getCondition()
        {
            return fieldObj.getCondition();
        }

        /// <summary>
        /// Expects JSON with a rule object carrying RULE_VARIABLE_NAME, a condition object carrying
        /// OBJECT_ID, and an optional value. RULE_VARIABLE_NAME must equal a Field subclass name
        /// below, such as FileSize or UserSID, because the type is created by reflection.
        /// </summary>
        public Rule(string ruleAsString)
        {
            Hashtable fileRulesJSON = Utility.JsonAPI.JsonToHashtable(ruleAsString);
            ruleTypeJSON = Utility.JsonAPI.JsonToHashtable(fileRulesJSON["rule"].ToString());

            ruleType = (string)ruleTypeJSON["RULE_VARIABLE_NAME"];
            fieldObj = Assembly.GetExecutingAssembly().CreateInstance
                ("BravaTix.EventValidation." + ruleType) as Field;

            conditionJSON = Utility.JsonAPI.JsonToHashtable(fileRulesJSON["condition"].ToString());

            // int.Parse throws on a non-numeric OBJECT_ID, so construction fails before any field
            // is configured.
            int conditionId = int.Parse(conditionJSON["OBJECT_ID"].ToString());
            if (fieldObj != null)
            {
                fieldObj.setConditionId(conditionId);
                // setValue runs only when value is present. A rule without it keeps a null value,
                // and validateEvent below then returns false for every event.
                if (fileRulesJSON["value"] != null)
                {
                    fieldObj.setValue(fileRulesJSON["value"]);
                }

                // List values are joined with commas for the log line; other values are logged as
                // they are.
                List<string> valuesList = fieldObj.getValue() as List<string>;
                if (valuesList != null)
                    Logger.Endpoint.InfoFormat("@@ ADDED PROFILE RULE: RuleType:{0}, Operation:{1}, value:{2}",
                        getRuleType(), fieldObj.getCondition(),
                        String.Join(",", valuesList.ToArray()));
                else
                    Logger.Endpoint.InfoFormat("@@ ADDED PROFILE RULE: RuleType:{0}, Operation:{1}, value:{2}",
                        getRuleType(), fieldObj.getCondition(), fieldObj.getValue());
            }
            else
            {
                Logger.Endpoint.InfoFormat("@@ Rule Field not found: {0}", getRuleType());
            }
        }

        /// <summary>
        /// A null field value means no match; otherwise the Field decides.
        /// </summary>
        public bool validateEvent(Event evt)
        {
            bool ret = false;
            if (fieldObj.getValue() != null)
            {
                ret = fieldObj.validateEvent(evt);
            }

            return ret;
        }

        public bool validateEvent(object value)
        {
            bool ret = false;

            if (fieldObj.getValue() != null)
            {
                ret = fieldObj.validateEvent(value);
            }
            return ret;
        }
    }

    /// <summary>
    /// All the different types of Rules follow.
    /// </summary>

    public class UserSID : Field
    {
        public override void setValue(object valueFromServer)
        {
            // Reads userObject from the JSON value, then strips its first and last characters
            // before splitting on commas, so [a,b] gives the entries a and b. Entries are not
            // trimmed or unquoted.
            string temp = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString())["userObject"].ToString();
            List<string> users = new List<string>(temp.Substring(1, temp.Length - 2).Split(','));
            this.value = users;
        }

        public override object getEventMapData(Event eventMap)
        {
            return eventMap.UserSID();
        }
    }

    public class UserName : Field
    {
        public override void setValue(object valueFromServer)
        {
            string temp = valueFromServer.ToString();
            this.value = temp;
        }

        public override object getEventMapData(Event eventMap)
        {
            return eventMap.eventMap["UserName"];
        }
    }

    public class FileTypeExtension : Field
    {
        public override void setValue(object valueFromServer)
        {
            string temp = valueFromServer.ToString();
            // Here the value itself is the bracketed list, so [doc,pdf] gives doc and pdf. The
            // datum compared against it is the extension without its dot.
            List<string> extensions = new List<string>(temp.Substring(1, temp.Length - 2).Split(','));
            this.value = extensions;
        }

        public override object getEventMapData(Event eventMap)
        {
            return eventMap.FileTypeExtension();
        }
    }

    public class FileFolderName : Field
    {
        public override void setValue(object valueFromServer)
        {
            string temp = valueFromServer.ToString();
            this.value = temp;
        }

        public override object getEventMapData(Event eventMap)
        {
            // Compares against the last segment of OldFileName.
            return eventMap.FileFolderName();
        }
    }

    public class LocalPath : Field
    {
        public override void setValue(object valueFromServer)
        {
            string temp = valueFromServer.ToString();
            this.value = temp;
        }

        public override object getEventMapData(Event eventMap)
        {
            return eventMap.LocalPath();
        }
    }

    public class ImageFileName : Field
    {
        public override void setValue(object valueFromServer)
        {
            string temp = valueFromServer.ToString();
            this.value = temp;
        }

        public override object getEventMapData(Event eventMap)
        {
            return eventMap.ImageFileName();
        }
    }

    public class ComputerAccount : Field
    {
        public override void setValue(object valueFromServer)
        {
            string temp = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString())["computerObject"].ToString();
            List<string> computers = new List<string>(temp.Substring(1, temp.Length - 2).Split(','));
            this.value = computers;
        }

        public override object getEventMapData(Event eventMap)
        {
            // The event's UserSID is the datum compared against the computer list.
            return eventMap.UserSID();
        }
    }

    public class ActionID : Field
    {
        public override void setValue(object valueFromServer)
        {
            string temp = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString())["actionsList"].ToString();
            List<string> actionids = new List<string>(temp.Substring(1, temp.Length - 2).Split(','));
            this.value = actionids;
        }

        public override object getEventMapData(Event eventMap)
        {
            // Unboxes ActionID straight from the table, so a missing key throws here instead of
            // yielding null.
            return (long)eventMap.eventMap["ActionID"];
        }
    }

    public class AccessForm : Field
    {
        public override void setValue(object valueFromServer)
        {
            // Stores the chosen form's OBJECT_ID as a long; getEventMapData switches on it.
            Int64 temp = Convert.ToInt64(Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString())["OBJECT_ID"]);
            this.value = temp;
        }

        /// <summary>
        /// Returns the rule's own form only when the event fits it, and 0 otherwise. Local needs an
        /// ImageFileName other than null or -, while Network needs it to be null or -. A Network
        /// rule with ImageFileName - returns the Network value; a Local rule with the same event
        /// returns 0. Any other form also returns 0.
        /// </summary>
        public override object getEventMapData(Event eventMap)
        {
            string imgFileName = eventMap.ImageFileName();
            long rtLong = 0;
            switch ((long)value)
            {
                case (long)Constants.AccessForm.Local:
                    if (!(imgFileName == null || imgFileName.Equals("-")))
                        rtLong = (long)Constants.AccessForm.Local;
                    break;
                case (long)Constants.AccessForm.Network:
                    if (imgFileName == null || imgFileName.Equals("-"))
                        rtLong = (long)Constants.AccessForm.Network;
                    break;
            }
            // The result is written back under AccessForm, so later readers of the event table see
            // the last computed form.
            eventMap.eventMap["AccessForm"] = rtLong;
            return rtLong;
        }
    }

    public class FileSize : Field
    {
        public override void setValue(object valueFromServer)
        {
            long thisLong = long.Parse(valueFromServer.ToString());
            // The server gives megabytes and this stores bytes, so 5 becomes 5 * 1024 * 1024 =
            // 5242880.
            this.value = thisLong * 1024 * 1024;
        }

        /// <summary>
        /// Uses the cached FileSize when present; otherwise it reads the length through GetFileInfo
        /// and caches it. A missing or non-existent file gives 0 and caches nothing, so the lookup
        /// repeats on the next call.
        /// </summary>
        public override object getEventMapData(Event eventMap)
        {
            long size = 0;
            if (eventMap.eventMap["FileSize"] == null)
            {
                FileInfo fi = eventMap.GetFileInfo();
                if (fi != null && fi.Exists)
                {
                    eventMap.eventMap["FileSize"] = fi.Length;
                    size = (long)eventMap.eventMap["FileSize"];
                }
            }
            else
            {
                size = (long)eventMap.eventMap["FileSize"];
            }

            return size;
        }
    }

}
