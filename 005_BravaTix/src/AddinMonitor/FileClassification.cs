/*
 * Sets up file classification and manages the shared in-memory queue of classification events. One
 * instance is used, created lazily by `Instance`. `Initialize` runs the processor and forwarder
 * initializers, writes and copies the path configuration, writes and runs a DLL registration
 * script, and installs the context entry, in that order. Events arrive through
 * `AddToPropertyQueue`. Outlook events go straight to the static `FileWriteQueue`. Other events
 * wait in `ClassificationQueue` under their full file path until `AddPropToFile` writes their
 * custom properties to the file and moves them to the write queue. When the write queue reaches 20
 * entries, `EmptyTheQueue` serializes it into a report and `AddinEventProcessor.DumpEvent` stores
 * that report on disk. `AddinEventProcessor.GetEvents` also calls `EmptyTheQueue` directly.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Principal;
using Utility.Helpers;
using BravaTix.Log;
using BravaTix.Common;
using BravaTix.EventValidation;
using System.Threading;
using Newtonsoft.Json.Linq;
using Utility;


namespace BravaTix.AddinMonitor
{
    public class FileClassification
    {
        /// <summary>
        /// Declared volatile so the unlocked null check in `Instance` does not see a
        /// half-constructed object.
        /// </summary>
        private static volatile FileClassification instance;

        /// <summary>
        /// Double-checked locking: the lock is taken only while the instance is still null, and the
        /// second check stops two threads from both creating one.
        /// </summary>
        public static FileClassification Instance{
            get
            {
                if (instance == null)
                {
                    lock (syncInstance)
                    {
                        if (instance == null)
                        {
                            instance = new FileClassification();
                        }
                    }
                }
                return instance;
            }
        }
        private static object syncInstance = new object();
        private static object SynFileWriteQueue = new object();
        /// <summary>
        /// Shared by all callers and guarded by `SynFileWriteQueue`; `EmptyTheQueue` replaces it
        /// with a new queue instead of clearing it.
        /// </summary>
        public static Queue<Hashtable> FileWriteQueue = new Queue<Hashtable>();
        public static bool isStarted = false;

        /// <summary>
        /// Keys are the `Name` values written into `AddinData.xml`; values are folder names
        /// appended to the common data path, except "lib", which resolves beside the install
        /// folder.
        /// </summary>
        static Dictionary<string, string> PathMap = new Dictionary<string, string>()
        {
            {"LogPath","Logs"},
            {"DumpPath","AddInDump"},
            {"ConfPath","Conf"},
            {"LibPath","lib"}
        };

        /// <summary>
        /// Steps run in order, and the first one that throws skips the rest and makes the method
        /// return false. `InitializePaths` loads the XML outside its own try, so a missing
        /// `..\conf\AddinData.xml` ends initialization here.
        /// </summary>
        public bool Initialize()
        {
            bool isSuccess = true;
            try
            {
                AddinEventProcessor.Initialize();
                AddinEventForwarder.Initialize();
                InitializePaths();
                OperateOnDSOFile(true);
                FileClassificationContextEntry.InstallFileClassificationContext();
                Logger.Endpoint.InfoFormat("FileClassifier Initialized");
            }
            catch(Exception e)
            {
                isSuccess = false;
                Logger.Endpoint.ErrorFormat("FileClassifier Initialization Exception : {0}", e);
            }
            return isSuccess;
        }

        /// <summary>
        /// Installs the add-ins, then refreshes the profile folders; if either throws, the method
        /// logs it and returns false.
        /// </summary>
        public bool EnableFileClassification()
        {
            bool isSuccess = true;
            try
            {
                ManageAddIns.InstallAddIns();
                SendConfigurationFromFile();
                Logger.Endpoint.InfoFormat("FileClassification enabled");
            }
            catch (Exception eX)
            {
                isSuccess = false;
                Logger.Endpoint.ErrorFormat("EnableFileClassification exception: {0}", eX);
            }
            return isSuccess;
        }

        /// <summary>
        /// Nothing here catches exceptions, so a failure in `ManageAddIns` propagates to the
        /// caller. With false, `OperateOnDSOFile` only rewrites `Uninstall.bat` and does not run
        /// it.
        /// </summary>
        public void DisableFileClassification()
        {
            //Ordered from inner to Outer. Insure that no one
            //is not dependent on FileClassification.
            OperateOnDSOFile(false);
            ManageAddIns.UnInstallAddIns();
            FileClassificationContextEntry.UninstallFileClassificationContext();
        }

        private void OperateOnDSOFile(bool Install)
        {
            try
            {
                String dsobasedir = AppDomain.CurrentDomain.BaseDirectory;
                if (dsobasedir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    dsobasedir = dsobasedir.Substring(0, dsobasedir.Length - 1);
                // The DLL paths use the parent of the base folder: for "C:\A\bin\", the trailing
                // separator is trimmed and the last segment removed, giving "C:\A" and
                // "C:\A\lib\dsofile.dll".
                dsobasedir = dsobasedir.Substring(0, dsobasedir.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

                String dsofilepath64 = dsobasedir + @"\lib\dsofile.dll";
                String dsofilepath32 = dsobasedir + @"\lib\x86\dsofile.dll";

                if (Install)
                {
                    // `Install.bat` is deleted and rewritten on every install so it always carries
                    // the current paths, then run through `ManageAddIns.RunInstallMSI`.
                    String Installfilepath = dsobasedir + @"\conf\Install.bat";
                    if (File.Exists(Installfilepath))
                    {
                        FileAPI.DeleteFile(Installfilepath);
                    }
                    FileAPI.CreateFile(Installfilepath);
                    using (StreamWriter sw = new StreamWriter(Installfilepath))
                    {
                        sw.WriteLine(@"@echo off");
                        sw.WriteLine(@"@setlocal enableextensions");
                        sw.WriteLine(@"@cd /d ""%~dp0""");
                        // The script decides 32-bit or 64-bit by checking whether the first CPU's
                        // registry description contains "x86", then registers the matching DLL
                        // copies.
                        sw.WriteLine(@"reg Query ""HKLM\Hardware\Description\System\CentralProcessor\0"" | find /i ""x86"" > NUL && set OS=32BIT || set OS=64BIT");
                        sw.WriteLine(@"if %OS%==32BIT (echo This is a 32bit operating system");
                        sw.WriteLine(@"copy """ + dsofilepath32 + @""" %WINDIR%\system32\dsofile.dll");
                        sw.WriteLine(@"start %WINDIR%\system32\RegSvr32.exe """ + dsofilepath32 + @""" /s)");
                        sw.WriteLine(@"if %OS%==64BIT (echo This is a 64bit operating system");
                        sw.WriteLine(@"copy """ + dsofilepath32 + @""" %WINDIR%\SysWOW64\dsofile.dll");
                        sw.WriteLine(@"start %WINDIR%\SysWOW64\RegSvr32.exe """ + dsofilepath32 + @""" /s");
                        sw.WriteLine(@"copy """ + dsofilepath64 + @""" %WINDIR%\system32\dsofile.dll");
                        sw.WriteLine(@"start %WINDIR%\system32\RegSvr32.exe """ + dsofilepath64 + @""" /s)");
                    }

                    ManageAddIns.RunInstallMSI(Installfilepath, "");
                    Logger.Endpoint.InfoFormat("DSOFile Registered successfully");
                }

                // `Uninstall.bat` is rewritten on every call, for both install and uninstall, so
                // it exists whenever it is needed; it is never executed in this method.
                String Uninstallfilepath = dsobasedir + @"\conf\Uninstall.bat";
                if (File.Exists(Uninstallfilepath))
                {
                    FileAPI.DeleteFile(Uninstallfilepath);
                }
                FileAPI.CreateFile(Uninstallfilepath);
                using (StreamWriter sw = new StreamWriter(Uninstallfilepath))
                {
                    sw.WriteLine(@"@echo off");
                    sw.WriteLine(@"@setlocal enableextensions");
                    sw.WriteLine(@"@cd /d ""%~dp0""");
                    sw.WriteLine(@"reg Query ""HKLM\Hardware\Description\System\CentralProcessor\0"" | find /i ""x86"" > NUL && set OS=32BIT || set OS=64BIT");
                    sw.WriteLine(@"if %OS%==32BIT (echo This is a 32bit operating system");
                    sw.WriteLine(@"start %WINDIR%\system32\RegSvr32.exe -U """ + dsofilepath32 + @""" /s)");
                    sw.WriteLine(@"del %WINDIR%\system32\dsofile.dll");
                    sw.WriteLine(@"if %OS%==64BIT (echo This is a 64bit operating system");
                    sw.WriteLine(@"start %WINDIR%\SysWOW64\RegSvr32.exe -U """ + dsofilepath32 + @""" /s");
                    sw.WriteLine(@"start %WINDIR%\system32\RegSvr32.exe -U """ + dsofilepath64 + @""" /s)");
                    sw.WriteLine(@"del %WINDIR%\SysWOW64\dsofile.dll");
                    sw.WriteLine(@"del %WINDIR%\system32\dsofile.dll");
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("Exception while registering dsofile {0}", e);
            }

        }

        private void InitializePaths()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(@"..\conf\AddinData.xml");

            XmlNodeList pathNodes = doc.GetElementsByTagName("Paths");
            List<string> ExistingPaths = new List<string>();

            // Missing entries are added, and the file saved, only when there are fewer `Paths`
            // elements than `PathMap` entries (4); with 4 or more elements the file is left as it
            // is.
            if (pathNodes.Count < PathMap.Count)
            {
                foreach (XmlNode node in pathNodes)
                {
                    // Only the first attribute of each node is examined, so a path counts as
                    // present only when `Name` is its first attribute and holds a known key.
                    foreach (XmlAttribute att in node.Attributes)
                    {
                        if (att.Name.Equals("Name") && PathMap.ContainsKey(att.Value))
                        {
                            ExistingPaths.Add(att.Value);
                            break;
                        }
                        break;
                    }
                }

                foreach (KeyValuePair<string, string> keyValuePair in PathMap)
                {
                    if (!ExistingPaths.Contains(keyValuePair.Key))
                    {
                        XmlElement Pathtag = doc.CreateElement("Paths");
                        XmlAttribute PathAttName = doc.CreateAttribute("Name");
                        PathAttName.Value = keyValuePair.Key;
                        XmlAttribute PathAttValue = doc.CreateAttribute("Path");

                        // "lib" resolves to the parent of the base folder plus "\lib", for example
                        // "C:\A\lib". The other values are appended directly to `COMMON_APP_DATA`,
                        // with no separator inserted.
                        if (keyValuePair.Value.Equals("lib"))
                        {
                            String Dlldir = AppDomain.CurrentDomain.BaseDirectory;
                            if (Dlldir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                Dlldir = Dlldir.Substring(0, Dlldir.Length - 1);
                            Dlldir = Dlldir.Substring(0, Dlldir.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
                            PathAttValue.Value = Dlldir + @"\" + @"lib";
                        }
                        else
                        {
                            PathAttValue.Value = Constants.FapPath.COMMON_APP_DATA + keyValuePair.Value;
                        }
                        Pathtag.Attributes.Append(PathAttName);
                        Pathtag.Attributes.Append(PathAttValue);
                        doc.DocumentElement.AppendChild(Pathtag);
                    }

                }
                doc.Save(@"..\conf\AddinData.xml");
            }

            // Copy the content from the xml file to creat xml file in the common application data folder
            try
            {
                if (!Directory.Exists(Constants.FapPath.COMMON_APP_DATA + @"\" + PathMap["ConfPath"]))
                {
                    Directory.CreateDirectory(Constants.FapPath.COMMON_APP_DATA + @"\" + PathMap["ConfPath"]);
                }
                // The copy under the common data folder is deleted and rewritten each time, so it
                // always mirrors the local `..\conf` file.
                if (File.Exists(Constants.FapPath.COMMON_APP_DATA + PathMap["ConfPath"] + @"\AddinData.xml"))
                {
                    File.Delete(Constants.FapPath.COMMON_APP_DATA + PathMap["ConfPath"] + @"\AddinData.xml");
                }

                using (StreamWriter sw = File.CreateText(Constants.FapPath.COMMON_APP_DATA + PathMap["ConfPath"] + @"\AddinData.xml"))
                {
                    // `WriteLine` adds a trailing newline after the copied text.
                    sw.WriteLine(File.ReadAllText(@"..\conf\AddinData.xml"));
                }

                //for SDK Logger
                if (!Directory.Exists(Constants.FapPath.COMMON_APP_DATA + @"\" + PathMap["ConfPath"]))
                {
                    Directory.CreateDirectory(Constants.FapPath.COMMON_APP_DATA + @"\" + PathMap["ConfPath"]);
                }
                // The logger configuration is refreshed the same way: any old copy is deleted,
                // then the local `..\conf` version is written in its place.
                if (File.Exists(Constants.FapPath.COMMON_APP_DATA + PathMap["ConfPath"] + @"\OutlookLogger.config"))
                {
                    File.Delete(Constants.FapPath.COMMON_APP_DATA + PathMap["ConfPath"] + @"\OutlookLogger.config");
                }

                using (StreamWriter sw = File.CreateText(Constants.FapPath.COMMON_APP_DATA + PathMap["ConfPath"] + @"\OutlookLogger.config"))
                {
                    sw.WriteLine(File.ReadAllText(@"..\conf\OutlookLogger.config"));
                }



            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("Initialize path exception: {0}", e);
            }

        }

        /// <summary>
        /// Removes the audit and incident profile folders under the common data path, then rebuilds
        /// them from the email profile folders beside the install folder. Because the folders are
        /// deleted first, a failure partway leaves them partly filled; the error is logged, not
        /// rethrown.
        /// </summary>
        public void SendConfigurationFromFile()
        {
            try
            {
                //Remove contents inside the folder
                String profilespath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                              + @"\ManageEngine\DataSecurityPlus\Conf\Profiles";

                if (Directory.Exists(profilespath + @"\AuditProfiles"))
                {
                    Directory.Delete(profilespath + @"\AuditProfiles", true);
                }

                if (Directory.Exists(profilespath + @"\IncidentProfiles"))
                {
                    Directory.Delete(profilespath + @"\IncidentProfiles", true);
                }

                //copy email contents

                String EndpointDir = AppDomain.CurrentDomain.BaseDirectory;

                if (EndpointDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    EndpointDir = EndpointDir.Substring(0, EndpointDir.Length - 1);
                // For a base of "C:\A\bin\" this gives "C:\A\Endpoint\Conf\Profiles", where the profiles are written.
                EndpointDir = EndpointDir.Substring(0, EndpointDir.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1) + @"Endpoint\Conf\Profiles";

                if (Directory.Exists(EndpointDir))
                {
                    // "email*" folders are matched at any depth below the profiles folder.
                    string[] ProfileDirs = Directory.GetDirectories(EndpointDir, "email*", SearchOption.AllDirectories);

                    foreach (string ProfileDir in ProfileDirs)
                    {
                        string[] Directories = Directory.GetDirectories(ProfileDir);
								 
                        foreach (string Directory in Directories)
                        {
                            // The name keeps its leading separator, for example "\AuditProfiles",
                            // so appending it to `profilespath` yields a valid child path.
                            string directoryName = Directory.Substring(Directory.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
                            string[] Files = System.IO.Directory.GetFiles(Directory);

                            foreach (string file in Files)
                            {
                                if (!System.IO.Directory.Exists(profilespath + directoryName))
                                {
                                    System.IO.Directory.CreateDirectory(profilespath + directoryName);
                                }
                                // `File.Copy` without overwrite throws if the target exists. A
                                // file name shared by two email folders stops the remaining copies
                                // through the outer catch.
                                System.IO.File.Copy(file, profilespath + directoryName + @"\" + System.IO.Path.GetFileName(file));
                            }

                        }

                    }
                }

                Logger.Endpoint.InfoFormat("SendConfigurationFromFile success");

            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("EXCEPTION :: FileClassifier.SendConfigurationFromFile : '{0}'!!", e);
            }
        }

        /// <summary>
        /// Parses the JSON into a `Hashtable`. Events whose `AppName` contains "outlook" in any
        /// case go straight to the write queue. Others wait in `ClassificationQueue` for
        /// `AddPropToFile`. A missing `AppName`, `NewFileName` or `LocalPath` throws, and the event
        /// is only logged.
        /// </summary>
        public void AddToPropertyQueue(string MessageStr)
        {
            try
            {
                Hashtable MessageOb = Utility.JsonAPI.JsonToHashtable(MessageStr);
                
                if (MessageOb["AppName"].ToString().ToLowerInvariant().Contains("outlook"))
                {
                    AddToFileWriteQueue(MessageOb);
                    return;
                }

                String FileName = MessageOb["NewFileName"].ToString();
                // The key is the folder plus file name, for example "C:\Docs" and "a.docx" give
                // "C:\Docs\a.docx"; `AddPropToFile` must receive this same string.
                String FilePath = MessageOb["LocalPath"].ToString() + @"\" + FileName;

                // Indexer assignment replaces any earlier pending event for the same path.
                ClassificationQueue[FilePath] = MessageOb;
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("Add property to queue exception: {0}", e);
            }
        }

        /// <summary>
        /// Pending property sets keyed by full file path. An entry is removed only after its
        /// properties are written; after three failures it stays.
        /// </summary>
        static Dictionary<string, Hashtable> ClassificationQueue = new Dictionary<string, Hashtable>();

        /// <summary>
        /// `Fullname` must already be a key, or the lookup throws before the retry loop starts. Up
        /// to three attempts are made, with a 3-second sleep after each failed attempt, so three
        /// failures take about 9 seconds.
        /// </summary>
        public void AddPropToFile(string Fullname)
        {
            int attempts = 0;
            bool isSuccess = false;
            Hashtable MessageOb = ClassificationQueue[Fullname];
            JObject CustomProperties = new JObject();
            while (attempts < 3)
            {
                try
                {
                    // The property set and `ActionID` are built only on the first attempt; later
                    // attempts reuse the same `CustomProperties` and retry only the write.
                    if (attempts == 0)
                    {
                        CustomProperties.Add("AttachmentClassification", (string)MessageOb["AttachmentClassification"]);
                        CustomProperties.Add("ClassificationId", (string)MessageOb["ClassificationId"]);
                        CustomProperties.Add("UserName", (string)MessageOb["UserName"]);
                        CustomProperties.Add("FromId", (string)MessageOb["FromId"]);
                        CustomProperties.Add("ClassificationTime", (string)MessageOb["ClassificationTime"]);

                        JObject AttachmentData = UtilFunction.ExecuteOnDll(Fullname, "ReadCustomProps", CustomProperties);

                        bool IsAlreadyClassified = false;
                        // A `ClassificationId` already present in the file's custom properties
                        // marks it as classified, which selects 18 instead of 17.
                        if (AttachmentData != null && AttachmentData.GetValue("ClassificationId") != null)
                        {
                            IsAlreadyClassified = true;
                        }

                        if (IsAlreadyClassified)
                        {
                            MessageOb.Add("ActionID", 18L);
                        }
                        else
                        {
                            MessageOb.Add("ActionID", 17L);
                        }
                    }

                    // A `Response` of 0 from `AddCustomProps` is treated as success; any other
                    // value counts as a failed attempt.
                    if ((int)UtilFunction.ExecuteOnDll(Fullname, "AddCustomProps", CustomProperties)["Response"] == 0)
                    {

                        FileInfo fileinfo = new FileInfo(Fullname);
                        // The file's times are converted through `TimeUtil.ToUnixTime`, and the
                        // event records the current process image and the user's SID.
                        MessageOb.Add("CreationTime",
                            TimeUtil.ToUnixTime(fileinfo.CreationTime.ToFileTimeUtc()));
                        MessageOb.Add("LastAccessTime",
                            TimeUtil.ToUnixTime(fileinfo.LastAccessTime.ToFileTime()));

                        MessageOb.Add("LastWriteTime",
                            TimeUtil.ToUnixTime(fileinfo.LastWriteTime.ToFileTime()));
                        MessageOb.Add("OriginatingTime", TimeUtil.CurrentTimeSeconds());
                        MessageOb.Add("ImageFileName", Process.GetCurrentProcess().MainModule.FileName);
                        MessageOb.Add("UserSID", WindowsIdentity.GetCurrent().User.ToString());
                        MessageOb.Add("FileSize", fileinfo.Length);
                        MessageOb.Add("ProfileType", "Classification");

                        // The pending entry is removed before the event moves to the write queue,
                        // so a later retry for this path finds nothing.
                        ClassificationQueue.Remove(Fullname);
                        AddToFileWriteQueue(MessageOb);
                        isSuccess = true;
                        break;
                    }
                    else
                    {
                        attempts++;
                    }
                }
                catch (Exception e)
                {
                    attempts++;
                    Logger.Endpoint.ErrorFormat("Add property to file exception: {0}", e);
                }
                Thread.Sleep(3000);
            }

            if (!isSuccess)
            {
                Logger.Endpoint.ErrorFormat("Error adding custom properties to the file: {0}", Fullname);
            }
        }

        /// <summary>
        /// The event is added under the lock, and the flush runs after the lock is released.
        /// `EmptyTheQueue` takes the lock itself, and `DumpEvent`'s file write then happens outside
        /// it. For example, the 20th event sends all 20 entries into one dump file.
        /// </summary>
        public void AddToFileWriteQueue(Hashtable obj)
        {
            bool toEmptyQueue = false;
            lock (SynFileWriteQueue)
            {
                FileWriteQueue.Enqueue(obj);
                if (FileWriteQueue.Count >= 20)
                {
                    toEmptyQueue = true;
                }
            }

            if (toEmptyQueue)
            {
                AddinEventProcessor.DumpEvent(EmptyTheQueue());
            }
        }

        /// <summary>
        /// Splits the queued events into profile and incident queues and wraps them as
        /// {"Report_Data": {…, "ProfileType": "Classification"}, "Meta_Data": {"SERVER_ID": …}}. It
        /// returns null when the queue is empty. If anything throws, it also returns null and keeps
        /// the queue, so the same events are tried again on the next call.
        /// </summary>
        public string EmptyTheQueue()
        {
            string eventsjson = null;
            Queue<Hashtable> profileQueue = new Queue<Hashtable>();
            Queue<Hashtable> incidentQueue = new Queue<Hashtable>();
            lock (SynFileWriteQueue)
            {

                if (FileWriteQueue.Count != 0)
                {
                    Hashtable obj = new Hashtable();
                    try
                    {
                        foreach (Hashtable queuedEvent in FileWriteQueue)
                        {
                            // `Convert.ToString` turns a missing `AppName` into an empty string,
                            // so such events fall through to the profile queue unchanged.
                            if (Convert.ToString(queuedEvent["AppName"]).ToLowerInvariant().Contains("outlook"))
                            {
                                Hashtable eventSchema = null;
                                // Outlook events must carry `JArray` values under "audit" and
                                // "incident". Each record in them gets a fresh `MailUniqueId` and
                                // profile type 5, "Email Client".
                                foreach (JObject obj_audit in (JArray)queuedEvent["audit"])
                                {
                                    obj_audit["MailUniqueId"] = UtilFunction.uniqueIdGenerator();
                                    obj_audit["PROFILETYPE_ID"] = 5;
                                    obj_audit["PROFILETYPE_NAME"] = "Email Client";
                                    profileQueue.Enqueue(Utility.JsonAPI.JsonToHashtable(obj_audit.ToString()));
                                }
                                foreach (JObject obj_incident in (JArray)queuedEvent["incident"])
                                {
                                    obj_incident["MailUniqueId"] = UtilFunction.uniqueIdGenerator();
                                    obj_incident["PROFILETYPE_ID"] = 5;
                                    obj_incident["PROFILETYPE_NAME"] = "Email Client";
                                    Event IncidentEvent = new Event(Utility.JsonAPI.JsonToHashtable(obj_incident.ToString()));
                                    // Incidents are queued only when incident rules exist for
                                    // profile type 5; otherwise they are skipped, while their
                                    // audit records are still sent.
                                    if (ConfigurationManager.profileTypeToIncidentMap.ContainsKey(5))
                                    {
                                        // The `IncidentId` must map to a rule set; a missing id or
                                        // map entry throws and aborts the whole flush.
                                        int incidentId = (int)obj_incident.GetValue("IncidentId");
                                        eventSchema = (Hashtable)ConfigurationManager.incidentRuleSetMap[incidentId];
                                        
                                        Logger.Endpoint.InfoFormat("Validating incident profile rule set for Incident id: {0}, "
                                            + "Incident name: {1}", incidentId, eventSchema["name"]);
                                        if (eventSchema.ContainsKey("threshold"))
                                        {
                                            Logger.Endpoint.InfoFormat("Validating incident threshold rule set for Incident id: {0}, "
                                                + "Incident name: {1}", incidentId, eventSchema["name"]);
                                            Event IncidentEventClone = IncidentEvent.Clone();
                                            // The threshold check runs on a clone. When it reports
                                            // an abnormality, the suspicious events collected in
                                            // the clone are queued in place of the incident. When
                                            // it does not, nothing is queued for that incident.
                                            if (((ThresholdBasedIncidents)eventSchema["threshold"]).CheckAbnormality(IncidentEventClone, null))
                                            {
                                                Logger.Endpoint.InfoFormat("is abnormal event");
                                                Queue<Event> susEvents = (Queue<Event>)IncidentEventClone.eventMap["SuspiciousEvents"];
                                                IncidentEventClone.eventMap.Remove("SuspiciousEvents");//no harm of looping thrice instead of doing this
                                                foreach (Event suspiciousEvent in susEvents)
                                                {
                                                    incidentQueue.Enqueue(suspiciousEvent.eventMap);
                                                }
                                                continue;
                                            }
                                            else
                                            {
                                                Logger.Endpoint.InfoFormat("is not an abnormal event");
                                            }

                                        }
                                        else
                                        {
                                            Logger.Endpoint.InfoFormat("No threshold event to validate");
                                            // With no threshold rule, the incident record itself
                                            // is queued.
                                            incidentQueue.Enqueue(Utility.JsonAPI.JsonToHashtable(obj_incident.ToString()));
                                        }
                                    }




                                }
                            }
                            else
                            {
                                // Non-outlook events are queued whole as profile events.
                                profileQueue.Enqueue(queuedEvent);
                            }
                        }
                        if (profileQueue.Count > 0)
                            obj.Add("ProfileEvent", profileQueue);

                        if (incidentQueue.Count > 0)
                            obj.Add("IncidentEvent", incidentQueue);

                        // `ProfileType` is added even when both queues are empty, so every
                        // non-null result carries it.
                        obj.Add("ProfileType", "Classification");
                        JObject metaData = new JObject();
                        metaData.Add("SERVER_ID", Common.FapDataStore.getServerId());
                        eventsjson = JsonAPI.HashtableToJsonString(new Hashtable {
                            {"Report_Data",obj },
                            {"Meta_Data",metaData }
                        });
                        // The queue is replaced while the lock is still held; every entry is
                        // discarded from it, including incidents that were skipped above.
                        FileWriteQueue = new Queue<Hashtable>();
                    }
                    catch (Exception e)
                    {
                        Logger.Endpoint.ErrorFormat("Exception in empty the queue: {0}", e);
                    }
                }
            }
            return eventsjson;
        }
    }
}
