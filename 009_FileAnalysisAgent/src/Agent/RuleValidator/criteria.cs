/*
 * Holds one criteria class per rule variable, each created by name when a Rule is built. Every
 * class does two jobs: getValue turns the server's raw rule value into the form an operator
 * compares (a string list, a string, a long or a bool), and getEventMapData takes the matching
 * field from a record. ServerName serves both FileRecord and DriveInformation. The other file
 * criteria throw NotImplementedException for drive records, and the two free-space criteria throw
 * it for file records, so a rule's criteria must fit the kind of record it is checked against.
 */
namespace Agent.RuleValidator
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using FileAnalysisAgent.Common;
    

    public class FileTypeExtension : criteria
    {
        public object getValue(object valueFromServer)
        {
            string valueString = valueFromServer.ToString();
            // Drops the first and last characters (the list brackets) and splits on commas. For
            // ["txt","doc"] the items are "txt" and "doc" with their quotes still on, and In and
            // NotIn strip those quotes. The text [] yields a single empty item.
            List<String> ValueFields = new List<String>(valueString.Substring(1, valueString.Length - 2).Split(','));
            return ValueFields;
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {
            // Only the extension is returned; the rule value is not used here.
            return eventMap.fileRecordStruct.FileExtension;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class ServerName : criteria
    {

        public object getValue(object valueFromServer)
        {
            string valueString = valueFromServer.ToString();
            List<String> ValueFields = new List<String>(valueString.Substring(1, valueString.Length - 2).Split(','));
            return ValueFields;
        }


        public Object getEventMapData(FileRecord eventMap, object value)
        {
            // The record is ignored and the subject is this agent's id from the data store, so for
            // one agent the rule matches either every record or none.
            return (String)FapDataStore.Get("AgentId");
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            return (String)FapDataStore.Get("AgentId");
        }
    }

    public class FiletypeCategory : criteria
    {
        public object getValue(object valueFromServer)
        {
            string valueString = valueFromServer.ToString();
            // Parsed like FileTypeExtension; the category list is also compared against the
            // record's extension.
            List<String> ValueFields = new List<String>(valueString.Substring(1, valueString.Length - 2).Split(','));
            return ValueFields;
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {
            // Uses the same field as FileTypeExtension.
            return eventMap.fileRecordStruct.FileExtension;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }


    }

    public class FileFolderName : criteria
    {
        public object getValue(object valueFromServer)
        {
            // Kept as one string, for use with the text operators such as Contains or
            // MatchesRegex.
            return valueFromServer.ToString();
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {
            return eventMap.fileRecordStruct.FileFolderName;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class LocalPath : criteria
    {

        public object getValue(object valueFromServer)
        {
            return valueFromServer.ToString();
        }


        public Object getEventMapData(FileRecord eventMap, object value)
        {
            return eventMap.fileRecordStruct.FullPath;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class DriveLetter : criteria
    {
        public object getValue(object valueFromServer)
        {
            return valueFromServer.ToString();
        }

        public object getEventMapData(FileRecord eventMap, object value)
        {
            // The drive field is compared as text by the string operators.
            return eventMap.fileRecordStruct.drive;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }

    }

    public class ObjectType : criteria
    {

        public object getValue(object valueFromServer)
        {
            // The value arrives as a JSON object, and its OBJECT_ID is the object kind the rule
            // wants.
            return (long)((Newtonsoft.Json.Linq.JObject)valueFromServer)["OBJECT_ID"];
        }


        public Object getEventMapData(FileRecord eventMap, object value)
        {

            // Returns the rule's own kind when the record is of that kind, and 0 otherwise, so an
            // equality check against the value passes only on a match. For example, a File rule on
            // a directory record yields 0. FileAndFolder always echoes itself, and an unknown kind
            // gives 0.
            long filterValue = 0;
            switch ((long)value)
            {
                case (long)FileOrFolder.File:
                    {
                        if (eventMap.fileRecordStruct.IsDirectory == false)
                        {
                            filterValue = (long)FileOrFolder.File;
                        }
                    }
                    break;
                case (long)FileOrFolder.Folder:
                    {
                        if (eventMap.fileRecordStruct.IsDirectory == true)
                        {
                            filterValue = (long)FileOrFolder.Folder;
                        }
                    }
                    break;
                case (long)FileOrFolder.FileAndFolder:
                    {
                        filterValue = (long)FileOrFolder.FileAndFolder;
                    }
                    break;
                default:
                    break;
            }

            return filterValue;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }

    }

    public class FileSize : criteria
    {

        public object getValue(object valueFromServer)
        {
            // Multiplies by 1024 twice, so 5 becomes 5242880; the arithmetic stays in long because
            // the parsed value is a long.
            long thresholdSize = long.Parse(valueFromServer.ToString()) * 1024 * 1024;
            return thresholdSize;
        }


        public Object getEventMapData(FileRecord eventMap, object value)
        {
            return eventMap.fileRecordStruct.Size;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class IsHidden : criteria
    {

        public object getValue(object valueFromServer)
        {

            // Expects a JSON object whose OBJECT_VALUE names a FileProperties member; Enum.Parse
            // throws for any other text.
            Hashtable FilePropertyString = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString());

            Boolean value = false;

            FileProperties filterValue = (FileProperties)Enum.Parse(typeof(FileProperties), FilePropertyString["OBJECT_VALUE"].ToString());
             
            // Only isHidden gives true. Any other property leaves the value false, so the rule
            // then matches records that are not hidden.
            switch (filterValue)
            {
                case FileProperties.isHidden:
                    {
                            value = true;
                            break;
                    }
                default:
                    break;
            }

            return value;
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {

            Boolean isHiddenValue = false;
            // Parsing the attributes' text works for both a numeric value and a comma-separated
            // flag list; only the hidden bit decides the result.
            FileAttributes FileAttributeValue = (FileAttributes)Enum.Parse(typeof(FileAttributes), eventMap.fileRecordStruct.Attributes.ToString());
            if ((FileAttributeValue & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                isHiddenValue = true;
            }

            return isHiddenValue;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class IsNonBusiness : criteria
    {

        public object getValue(object valueFromServer)
        {
            // Boolean.Parse accepts true or false in any case and throws on other text.
            Boolean nonBusValue = Boolean.Parse(valueFromServer.ToString());

            return nonBusValue;
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {
            return eventMap.fileRecordStruct.IsNonBusiness;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class FileProperty : criteria
    {

        public object getValue(object valueFromServer)
        {

             Hashtable FilePropertyString = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString());
           
            // Unlike IsHidden, this keeps the property's numeric OBJECT_ID, which getEventMapData
            // switches on.
            long filterValue = Convert.ToInt64(FilePropertyString["OBJECT_ID"]);
             
            return filterValue;
        }


        public Object getEventMapData(FileRecord eventMap, object value)
        {
            long filterValue = 0;
            FileAttributes FileAttributeValue = (FileAttributes)Enum.Parse(typeof(FileAttributes), eventMap.fileRecordStruct.Attributes.ToString());
            // Directories skip the check and yield 0.
            if (eventMap.fileRecordStruct.IsDirectory == false)
            {
                // Returns the requested property's id when its attribute bit is set, and 0
                // otherwise. A rule for isReadOnly on a read-only file gets the isReadOnly id
                // back, and on a writable file it gets 0. Unknown ids also give 0.
                switch ((long)value)
                {
                    case (long)FileProperties.isHidden:
                        {
                            if ((FileAttributeValue & FileAttributes.Hidden) == FileAttributes.Hidden)
                            {
                                filterValue = (long)FileProperties.isHidden;
                            }
                            break;
                        }
                    case (long)FileProperties.isEncrypted:
                        {
                            if ((FileAttributeValue & FileAttributes.Encrypted) == FileAttributes.Encrypted)
                            {
                                filterValue = (long)FileProperties.isEncrypted;
                            }
                            break;
                        }
                    case (long)FileProperties.isCompressed:
                        {
                            if ((FileAttributeValue & FileAttributes.Compressed) == FileAttributes.Compressed)
                            {
                                filterValue = (long)FileProperties.isCompressed;
                            }
                            break;
                        }
                    case (long)FileProperties.isReadOnly:
                        {
                            if ((FileAttributeValue & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                filterValue = (long)FileProperties.isReadOnly;
                            }
                            break;
                        }
                    case (long)FileProperties.isSystem:
                        {
                            if ((FileAttributeValue & FileAttributes.System) == FileAttributes.System)
                            {
                                filterValue = (long)FileProperties.isSystem;
                            }
                            break;
                        }
                    case (long)FileProperties.isTemporary:
                        {
                            if ((FileAttributeValue & FileAttributes.Temporary) == FileAttributes.Temporary)
                            {
                                filterValue = (long)FileProperties.isTemporary;
                            }
                            break;
                        }
                    default:
                        break;
                }
            }

            return filterValue;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class CreationTime : criteria
    {

        public object getValue(object valueFromServer)
        {

            Hashtable creationTimeString = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString());
            Hashtable creationTimePeriodString = Utility.JsonAPI.JsonToHashtable(creationTimeString["PERIOD"].ToString());

            // INPUT times the period's OBJECT_VALUE is taken as hours: INPUT 3 with OBJECT_VALUE
            // 24 gives 72. The cutoff is then now minus 72 hours, expressed as whole seconds since
            // the Unix epoch.
            long creationTimeValue = (Convert.ToInt64(creationTimeString["INPUT"])) * (Convert.ToInt64(creationTimePeriodString["OBJECT_VALUE"]));
            DateTime dt = DateTime.Now;
            dt = dt.AddHours((-1) * creationTimeValue);
            creationTimeValue = (long)dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            return creationTimeValue;
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {
            long mapvalue = eventMap.fileRecordStruct.CreationTime;

            // Negative times become null, and Before and Within treat null as no match.
            if (mapvalue < 0)
            {
                return null;
            }

            return mapvalue;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class LastAccessTime : criteria
    {
        public object getValue(object valueFromServer)
        {
            Hashtable LastAccessTime = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString());
            Hashtable LastAccessTimePeriod = Utility.JsonAPI.JsonToHashtable(LastAccessTime["PERIOD"].ToString());
            // Uses the same hours-back cutoff as CreationTime, compared against the last access
            // time.
            long LastAccessTimeValue = (Convert.ToInt64(LastAccessTime["INPUT"])) * (Convert.ToInt64(LastAccessTimePeriod["OBJECT_VALUE"]));
            DateTime dt = DateTime.Now;
            dt = dt.AddHours((-1) * LastAccessTimeValue);
            LastAccessTimeValue = (long)dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            return LastAccessTimeValue;
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {
            long mapvalue = eventMap.fileRecordStruct.LastAccessedTime;

            // As for CreationTime, a negative time becomes null, which counts as no match.
            if (mapvalue < 0)
            {
                return null;
            }

            return mapvalue;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class LastWriteTime : criteria
    {

        public object getValue(object valueFromServer)
        {

            Hashtable LastWriteTime = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString());
            Hashtable LastWriteTimePeriod = Utility.JsonAPI.JsonToHashtable(LastWriteTime["PERIOD"].ToString());
            // Uses the same hours-back cutoff as CreationTime, compared against the last modified
            // time.
            long LastWriteTimeValue = (Convert.ToInt64(LastWriteTime["INPUT"])) * (Convert.ToInt64(LastWriteTimePeriod["OBJECT_VALUE"]));
            DateTime dt = DateTime.Now;
            dt = dt.AddHours((-1) * LastWriteTimeValue);
            LastWriteTimeValue = (long)dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            return LastWriteTimeValue;
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {
            long mapvalue = eventMap.fileRecordStruct.LastModifiedTime;

            if (mapvalue < 0)
            {
                return null;
            }

            return mapvalue;
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            throw new NotImplementedException();
        }
    }

    public class FreeSpace : criteria
    {
        public object getValue(object valueFromServer)
        {

            // Multiplies by 1024 three times, so 2 becomes 2147483648; this stays within long
            // because the parsed value is a long.
            long thresholdSize = long.Parse(valueFromServer.ToString()) * 1024 * 1024 * 1024;
            return thresholdSize;


        }


        public Object getEventMapData(FileRecord eventMap, object value)
        {
            throw new NotImplementedException();
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            // Drive records only; file records throw above.
            return eventMap.FreeSpace;
        }
    }

    public class FreeSpacePercent : criteria
    {

        public object getValue(object valueFromServer)
        {

            // Used as is, with no scaling, against the drive's FreeSpacePercent.
            long thresholdSize = long.Parse(valueFromServer.ToString());
            return thresholdSize;
        }

        public Object getEventMapData(FileRecord eventMap, object value)
        {
            throw new NotImplementedException();
        }

        public object getEventMapData(DriveInformation eventMap, object value)
        {
            return eventMap.FreeSpacePercent;
        }
    }


}
