/*
 * Translates a raw file-access event into a report action by writing ActionID into its event map,
 * and normalizes the old and new file names along the way. Validate tries DirectEvent first, which
 * maps AccessType codes straight to ActionIDs. Only when that fails does it fall back to
 * FileMovedOrRenamed, which compares paths to tell renames, moves, recycle-bin deletes and
 * restores apart. setClassificationData separately reads classification properties for the
 * affected file. The recycle-bin folder name is static state that setRecycleBinFolderName may
 * replace.
 */
namespace Agent.Reports.AuditReport
{
    using Agent.DataClassifier;
    using Agent.Reports.Exclude;
    using Agent.StartUp;
    using Log;
    using System;
    using System.Collections.Generic;
    using Utility;
    using Event = Utility.ProcessMonitor.Event;

    public static class AuditAction
    {
       private static string RecycleBinFolderName = "\\$RECYCLE.BIN\\";
       /// <summary>
       /// Files with these extensions that are renamed to .tmp in the same folder are reported as
       /// modifications rather than renames.
       /// </summary>
       private static List<string> ChkModifyList = new List<string> { ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".one", ".rtf" };

        static AuditAction()
        {
        }

        public static void setRecycleBinFolderName(string folderName)
        {
            RecycleBinFolderName = folderName;
        }

        /// <summary>
        /// A direct event always has NewFileName overwritten with OldFileName; otherwise the names
        /// are left as FileMovedOrRenamed sets them, and false means neither step recognized the
        /// event.
        /// </summary>
        public static bool Validate(Event evt)
        {
            bool retVal = DirectEvent(evt);

            if (!retVal)
            {
                retVal = FileMovedOrRenamed(evt);
            }
            else
            {
                evt.eventMap["NewFileName"] = evt.eventMap["OldFileName"];
                return retVal;
            }

            return retVal;
        }

        /// <summary>
        /// Any AccessType not listed, including 8, which FileMovedOrRenamed handles, returns false
        /// with no ActionID. Example: AccessType 4 yields ActionID 3. AccessType must be boxed as
        /// long for the cast.
        /// </summary>
        private static bool DirectEvent(Event evt)
        {
            bool retval = false;
            long action = (long)evt.eventMap["AccessType"];

            switch (action)
            {
                case 1L:
                    evt.eventMap["ActionID"] = 1L;
                    retval = true;
                    break;

                case 2L:
                    evt.eventMap["ActionID"] = 2L;
                    retval = true;
                    break;

                case 4L:
                    evt.eventMap["ActionID"] = 3L;
                    retval = true;
                    break;

                case 0x10L:
                    // Accepted only when AccessMask is 0 or has bit 131072 (0x20000) set;
                    // otherwise false with no ActionID.
                    if (((evt.AccessMask() & 131072L) != 131072L) && (evt.AccessMask() != 0L))
                    {
                        break;
                    }
                    evt.eventMap["ActionID"] = 10L;
                    retval = true;
                    break;

                case 0x20L:
                    evt.eventMap["ActionID"] = 6L;
                    retval = true;
                    break;

                case 0x40L:
                    evt.eventMap["ActionID"] = 7L;
                    retval = true;
                    break;

                case 0x80L:
                    evt.eventMap["ActionID"] = 8L;
                    retval = true;
                    break;

                case 0x100L:
                    evt.eventMap["ActionID"] = 9L;
                    retval = true;
                    break;

                case 0x200L:
                    // Unlike the 0x10 case, a zero mask is rejected here; bit 131072 must be set.
                    if ((evt.AccessMask() & 131072L) != 131072L)
                    {
                        break;
                    }
                    evt.eventMap["ActionID"] = 11L;
                    retval = true;
                    break;

                case 0x400L:
                    evt.eventMap["ActionID"] = 12L;
                    retval = true;
                    break;

                case 0x800L:
                    evt.eventMap["ActionID"] = 13L;
                    retval = true;
                    break;

                case 0x1000L:
                    // Off an endpoint the paste check decides and no ActionID is written; on an
                    // endpoint the event passes only if an ActionID is already in the map.
                    if (!StartUp.Initializer.isEndpoint)
                    {
                        retval = ExcludeConf.IsPasteEvent(evt);
                        break;
                    }
                    if (!evt.eventMap.ContainsKey("ActionID"))
                    {
                        break;
                    }
                    retval = true;
                    break;

                case 0x2000L:
                    // Text is checked first, so a CopyType containing both words gives 16; a
                    // CopyType with neither word rejects the event.
                    if (!evt.eventMap["CopyType"].ToString().Contains("Text"))
                    {
                        if (!evt.eventMap["CopyType"].ToString().Contains("File"))
                        {
                            break;
                        }
                        evt.eventMap["ActionID"] = 19L;
                        retval = true;
                        break;
                    }
                    evt.eventMap["ActionID"] = 16L;
                    retval = true;
                    break;
            }

            return retval;
        }

        /// <summary>
        /// Returns false when NewFileName is null (after copying the old name in), when AccessType
        /// is not 8, or when the names differ only in case; otherwise it always returns true.
        /// </summary>
        private static bool FileMovedOrRenamed(Event evt)
        {
            bool retval = false;
            long action = (long)evt.eventMap["AccessType"];
            string newFileName = (string)evt.eventMap["NewFileName"];
            string oldFileName = (string)evt.eventMap["OldFileName"];
            if (newFileName == null)
            {
                evt.eventMap["NewFileName"] = evt.eventMap["OldFileName"];
                return retval;
            }

            // The four-character prefix is stripped and written back, so later comparisons and the
            // report use the plain path.
            if (newFileName.StartsWith("\\??\\"))
            {
                newFileName = newFileName.Substring(4);
                evt.eventMap["NewFileName"] = newFileName;
            }

            if (action != 8L)
            {
                return retval;
            }

            if (newFileName.Equals(oldFileName, StringComparison.OrdinalIgnoreCase))
            {
                return retval;
            }

            // Splits at the last backslash, with the path keeping its trailing backslash; a name
            // without one gives an empty path and the whole name as file.
            var newFile = newFileName.Substring(newFileName.LastIndexOf('\\') + 1);
            var oldFile = oldFileName.Substring(oldFileName.LastIndexOf('\\') + 1);
            var newPath = newFileName.Substring(0, newFileName.LastIndexOf('\\') + 1);
            var oldPath = oldFileName.Substring(0, oldFileName.LastIndexOf('\\') + 1);
            if (newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase) &&
                !newFile.Equals(oldFile, StringComparison.OrdinalIgnoreCase))
            {
                evt.eventMap["ActionID"] = 5L;
                retval = true;
                // A same-folder rename of a listed file type to .tmp is reported as a modification
                // (ActionID 2) of the original, with new name and share path reset to the old
                // ones. Example: report.docx renamed to ~wrd0001.tmp.
                if (newFileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string extension in ChkModifyList)
                    {
                        if (oldFileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                        {
                            retval = true;
                            evt.eventMap["ActionID"] = 2L;
                            evt.eventMap["NewFileName"] = evt.eventMap["OldFileName"];
                            evt.eventMap["NewSharePath"] = evt.eventMap["OldSharePath"];
                            break;
                        }
                    }
                }
                string newExtension = evt.newFileTypeExtension();
                // Runs after the .tmp check, so a differing extension overrides either 5 or 2 with
                // 15.
                if ((newExtension != null) && !evt.FileTypeExtension().Equals(newExtension))
                {
                    evt.eventMap["ActionID"] = 15L;
                }

                return retval;
            }

            // Any change of folder is a move (4). A move into the recycle-bin folder becomes a
            // delete (3) reported under the old name. A move out of it becomes a restore (14)
            // reported under the new name. Matching is a case-insensitive substring test.
            evt.eventMap["ActionID"] = 4L;
            if (newFileName.ToLower().Contains(RecycleBinFolderName.ToLower()))
            {
                evt.eventMap["ActionID"] = 3L;
                evt.eventMap["NewFileName"] = evt.eventMap["OldFileName"];
                evt.eventMap["NewSharePath"] = evt.eventMap["OldSharePath"];
            }
            else if (oldFileName.ToLower().Contains(RecycleBinFolderName.ToLower()))
            {
                evt.eventMap["ActionID"] = 14L;
                evt.eventMap["OldFileName"] = evt.eventMap["NewFileName"];
                evt.eventMap["OldSharePath"] = evt.eventMap["NewSharePath"];
            }
            return true;
        }

        internal static void setClassificationData(Event evt)
        {
            // Prefers NewFileName, falling back to OldFileName when the key is absent or its value
            // is null.
            string filename = null;
            if (evt.eventMap.ContainsKey("NewFileName"))
            {
                filename = (string)evt.eventMap["NewFileName"];
            }

            if (filename == null)
            {
                filename = (string)evt.eventMap["OldFileName"];
            }

            Logger.Event.InfoFormat("Set classification info for: {0}", filename);
            try
            {
                // A null result leaves the classification fields untouched; exceptions are logged
                // and not rethrown.
                var classification = ClassifyEventProcessor.ExecuteOnDll(filename, "ReadCustomProps", null);
                if (classification != null)
                {
                    evt.eventMap["ClassificationId"] = classification.GetValue("ClassificationId");
                    evt.eventMap["ClassificationValue"] = classification.GetValue("AttachmentClassification");
                    return;
                }

            }
            catch (Exception ex)
            {
                Log.Logger.Event.ErrorFormat("classify Info format 1 {0} {1}", (string)evt.eventMap["NewFileName"], ex.ToString());
            }
      }
    }
}
