using Utility.Log;
using System;
using System.Collections;
using System.IO;

namespace Utility.ProcessMonitor
{
    /// <summary>
    /// Wraps one file-activity record held in a Hashtable and derives the file name, extension and
    /// actor from it.
    /// </summary>
    public class Event
    {
        public static Hashtable usbSessionMap = new Hashtable();
        public Event Clone()
        {
            // Clone copies the table shallowly, so the values are shared, including any cached
            // FileInfoObject.
            return new Event( (Hashtable)eventMap.Clone());
        }

        public Hashtable eventMap = new Hashtable();

        public Event(Hashtable _eventMap)
        {
            // The given table is kept as it is, not copied, so changes made here, such as
            // FileTypeExtension, ImageFileName and FileInfoObject, show up in the caller's table.
            eventMap = _eventMap;
            UpdateValues();
        }

        private void UpdateValues()
        {
            UpdateFileTypeExtension();
        }

        private void UpdateFileTypeExtension()
        {
            // Recheck _eventMap extension because it could have changed after the rename operation
            string fileExtension = newFileTypeExtension();
            if(fileExtension != null)
            {
                eventMap["FileTypeExtension"] = fileExtension;
            }
            else
            {
                fileExtension = FileTypeExtension();
                if(fileExtension != null)
                {
                    eventMap["FileTypeExtension"] = fileExtension;
                }
            }
        }

        public string CurrentFileName()
        {
            string currentFileName = null;
            try
            {
                currentFileName = (string)eventMap["NewFileName"];
                if (currentFileName != null)
                {
                    // Keeps the text after the last backslash; for C:\a\b.txt this gives b.txt,
                    // and a name without a backslash comes back whole.
                    currentFileName = currentFileName.Substring(currentFileName.LastIndexOf('\\') + 1);
                }
            }
            catch (Exception e)
            {
                Logger.Common.ErrorFormat("CurrentFileName exception: {0}", e);
            }
            return currentFileName;
        } 

        public string NewLocalPath() {
            return (string)eventMap["NewFileName"];
        }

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
            return (string)eventMap["OldFileName"];
        }

        public string FileFolderName()
        {
            return OldFileName();
        }

        public string OldFileName() 
        {
            string fileFolderName = (string) eventMap["OldFileName"];
            // Throws when OldFileName is missing, and the constructor calls this through
            // FileTypeExtension whenever NewFileName has no extension.
            return fileFolderName.Substring(fileFolderName.LastIndexOf('\\') + 1);
        }

        public string ImageFileName()
        {
            if(eventMap["ImageFileName"] != null)
            {
                return (string)eventMap["ImageFileName"];
            }
            else
            {
                eventMap["ImageFileName"] = "-";
                return (string)eventMap["ImageFileName"];
            }
            
        }        

        public string FileTypeExtension()
        {
            string fileName = OldFileName();
            string fileType = "";

            try
            {
                if (fileName.Contains("."))
                {
                    // For report.tar.gz this gives gz; a name ending with a dot gives an empty
                    // string.
                    fileType = fileName.Substring(fileName.LastIndexOf('.') + 1);
                }
            }
            catch (Exception)
            {
                Logger.Event.ErrorFormat("old file name has no extension");
            }

            return fileType;
        }

        public string newFileTypeExtension()
        {
            string fileName = CurrentFileName();
            // Returns null, not an empty string, when there is no new name or no dot, which makes
            // UpdateFileTypeExtension fall back to the old name.
            string fileType = null;

            try
            {
                if (fileName != null && fileName.Contains("."))
                {
                    fileType = fileName.Substring(fileName.LastIndexOf('.') + 1);
                }
            }
            catch (Exception)
            {
                Logger.Event.ErrorFormat("new file name has no extension");
            }

            return fileType;
        }             

        public string UserSID()        
        {             
            return (string)eventMap["UserSID"];        
        }

        public bool IsClassificationEvent()
        {
            bool isClassificationEvent = false;
            // Checks ImageFileName directly first so this test never writes the "-" placeholder
            // into the table.
            if (eventMap["ImageFileName"] != null && ImageFileName().ToLowerInvariant().Contains("contexthandler.exe"))
            {
                isClassificationEvent = true;
            }
            return isClassificationEvent;
        }

        public bool IsSystemEvent()
        {
            string SystemUserSID = "S-1-5-18";
            bool isSystemEvent = false;
            string actorSID = (string)eventMap["UserSID"];
            // A missing SID is treated the same as LocalSystem, so events with no user count as
            // system events.
            if (actorSID == null || actorSID.Equals(SystemUserSID, StringComparison.OrdinalIgnoreCase))
            {
                isSystemEvent = true;
                Logger.Event.InfoFormat("System Event : OldFileName : "+ eventMap["OldFileName"]);
            }

            return isSystemEvent;
        }

        public FileInfo getFileInfo()
        {
            FileInfo fileInfo = null;

            try
            {
                if (eventMap["FileInfoObject"] == null)
                {
                    // Prefers the new name after a rename and falls back to the old name; the
                    // result is cached in FileInfoObject.
                    string fileName = (string)eventMap["NewFileName"] == null ? (string)eventMap["OldFileName"] : (string)eventMap["NewFileName"];
                    if (fileName != null)
                    {
                        try
                        {
                            eventMap["FileInfoObject"] = new FileInfo(fileName);
                        }
                        catch (FileNotFoundException)
                        {
                            // A DirectoryInfo stored here makes the cast below throw, which the
                            // outer catch logs before returning null.
                            eventMap["FileInfoObject"] = new DirectoryInfo(fileName);
                        }
                    }
                }

                if (eventMap["FileInfoObject"] != null)
                {
                    fileInfo = (FileInfo)eventMap["FileInfoObject"];
                }
            }
            catch (Exception e)
            {
                Logger.Event.ErrorFormat("GetFileInfo exception: {0}", e);
            }

            return fileInfo;
        }

        // return whether _eventMap has already been processed and actions have been taken.
        public bool alreadyProcessed()
        {
            bool isProcessed = false;
            if(eventMap.ContainsKey("Processed"))
            {
                // Parses the stored value as text, so it must be True or False in any letter case,
                // or Parse throws.
                isProcessed = Boolean.Parse(eventMap["Processed"].ToString());
            }
            return isProcessed;
        }

    }
}
