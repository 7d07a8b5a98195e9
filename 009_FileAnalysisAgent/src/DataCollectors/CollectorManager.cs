/*
 * Keeps the agent's one registry of collectors, built from JSON profiles, and runs those
 * collectors either on schedule or on demand. Initialize creates the working folders and loads
 * each profile saved under SAProfiles along with the saved drive list. It then replays any data
 * files left in the two dump folders. UpdateConf applies new server configuration: it replaces the
 * drive list, creates or reconfigures collectors and saves their profiles, and merges crunch
 * status. RunReport runs the registered collector in place. GenerateReport runs a clone on its own
 * thread and tracks it by unique id so that it can be stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Communication;
using FileAnalysisAgent.Log;
using Constants;
using FileAnalysisAgent.Constants;
using Utility;
using FileAnalysisAgent.DataCollectors;
using FileAnalysisAgent.DataForwarders;

namespace FileAnalysisAgent.DataCollectors
{
    class CollectorManager
    {
        /// <summary>
        /// Collectors keyed by the COLLECTOR_ID in their profile; one instance per id, reused
        /// across configuration updates.
        /// </summary>
        public Dictionary<Int64, DefaultCollector> Collectors = new Dictionary<Int64, DefaultCollector>();
        /// <summary>
        /// On-demand runs in progress, keyed by COLLECTION_UNIQUE_ID; each entry is a clone, so
        /// stopping it leaves the registered collector untouched.
        /// </summary>
        private Dictionary<Int64, DefaultCollector> odReportGenMap = new Dictionary<Int64, DefaultCollector>();

        /// <summary>
        /// Crunch status per id, filled by UpdateConf; a copy is handed to each collector's
        /// canBeRun check in RunReport.
        /// </summary>
        public Dictionary<Int64, Hashtable> Crunches = new Dictionary<Int64, Hashtable>();
        /// <summary>
        /// Drive name to local path; each time a drive list is read it is replaced as a whole
        /// rather than edited in place.
        /// </summary>
        public Dictionary<string, string> ConfiguredDrives = new Dictionary<string, string>();
        /// <summary>
        /// Serialises reads of profile files in FetchFromFile against writes in UpdateConfToFile.
        /// </summary>
        private static object fileRWLock = new object();
        private static object mapRWLock = new object();

        private static object syncRoot = new object();
        /// <summary>
        /// volatile so a thread reading it outside the lock in Instance sees a fully constructed
        /// object.
        /// </summary>
        private static volatile CollectorManager outInstance;

        private CollectorManager(){}

        public static CollectorManager Instance
        {
            get
            {
                // Checked outside the lock so most calls skip locking, and again inside so two
                // racing first callers still create only one instance.
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (outInstance == null)
                            outInstance = new CollectorManager();
                    }
                }
                return outInstance;
            }
        }

        /// <summary>
        /// Returns false only when an exception reaches this method; errors on a single profile or
        /// dump file are logged lower down and do not change the result.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                if (!Directory.Exists("..\\SAStatus\\"))
                {
                    Logger.FileAnalysisAgent.InfoFormat("Creating status folder : {0}", "..\\SAStatus\\");
                    Directory.CreateDirectory("..\\SAStatus\\");
                }
                if (!Directory.Exists("..\\SADump"))
                {
                    Logger.FileAnalysisAgent.InfoFormat("Creating dump folder : {0}", "..\\SADump");
                    Directory.CreateDirectory("..\\SADump");
                }
                if (!Directory.Exists("..\\ODDump"))
                {
                    Logger.FileAnalysisAgent.InfoFormat("Creating dump folder : {0}", "..\\ODDump");
                    Directory.CreateDirectory("..\\ODDump");
                }
                // Profiles and the saved drive list are read only when SAProfiles already existed;
                // a freshly created folder has nothing to load.
                if (!Directory.Exists("..\\SAProfiles"))
                {
                    Logger.FileAnalysisAgent.InfoFormat("Creating conf folder : {0}", "..\\SAProfiles");
                    Directory.CreateDirectory("..\\SAProfiles");
                }
                else
                {
                    FetchFromFile("..\\SAProfiles");
                    FetchDrivesListFromFiles();
                }
                // Replay runs after profiles are loaded; each file is deleted once the server
                // accepts it, and files that fail stay on disk for a later call.
                DataForwarder.SendFromDump("..\\SADump");
                DataForwarder.SendFromDump("..\\ODDump");
                return true;

            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION while accessing conf folder '{0}'\n{1}", "..\\SAProfiles", ex);
                return false;
            }
        }

        /// <summary>
        /// The file is a JSON array of objects with Name and Local_Path; a missing file leaves
        /// ConfiguredDrives as it was, while a failure after the new map is assigned leaves it
        /// partly filled.
        /// </summary>
        private void FetchDrivesListFromFiles()
        {
            try
            {
                if (File.Exists("..\\conf\\file-analysis-configured-drives.conf"))  
                {
                    List<Hashtable> drives = Utility.JsonAPI.JsonArrayToHashtableList(FileAPI.GetFileAsString("..\\conf\\file-analysis-configured-drives.conf"));  
                    ConfiguredDrives = new Dictionary<string,string>();
                    foreach (Hashtable drive in drives)  
                    {
                       string driveName = (string)drive["Name"];
                       string drivePath=(string)drive["Local_Path"];
                       // A repeated Name overwrites the earlier path, so the last entry wins.
                       ConfiguredDrives[driveName] = drivePath;
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("fetching drives list from file failed " + ex.ToString());
            }
        }
        /// <summary>
        /// Returns true once the folder can be listed, even if some files failed; each file's error
        /// is logged and the remaining files still load.
        /// </summary>
        private bool FetchFromFile(String folderPath)
        {
            bool retCode = false;
            try
            {
                String[] files = Directory.GetFiles(folderPath);
                foreach (String fileName in files)
                {
                    Logger.FileAnalysisAgent.InfoFormat("Reading Configuration file - {0}", fileName);
                    try
                    {
                        String json;
                        // Held only for the read, so a concurrent UpdateConfToFile cannot replace
                        // the file mid-read; parsing happens outside the lock.
                        lock (fileRWLock)
                        {
                            json = FileAPI.GetFileAsString(fileName);
                        }
                        UpdateConfToMap(json);
                    }
                    catch (Exception ex)
                    {
                        Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: ServerReportManager.FetchProfilesFromFile,'{0}'\n{1}", fileName, ex);
                    }
                }
                retCode = true;
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: \n{0}", ex);
            }
            return retCode;
        }


        /// <summary>
        /// The profile must carry COLLECTOR_ID as a 64-bit integer, AGENT_CLASS_NAME as text and
        /// IS_ENABLED as a boolean; a missing or differently typed value throws at the cast, and
        /// the profile is logged and skipped.
        /// </summary>
        private void UpdateConfToMap(String collectorProfileAsJsonStr)
        {
            try
            {
                Hashtable collectorConfHash = JsonAPI.JsonToHashtable(collectorProfileAsJsonStr);

                Int64 collectorId = (Int64)collectorConfHash["COLLECTOR_ID"];
                String parentClassName = (String)collectorConfHash["AGENT_CLASS_NAME"];
                Boolean isEnabled = (Boolean)collectorConfHash["IS_ENABLED"];

                DefaultCollector defaultcollector = null;

                if (!Collectors.ContainsKey(collectorId))
                {
                    // Without an assembly name, Type.GetType searches only this assembly and the
                    // core library; the class must be concrete, derive from DefaultCollector and
                    // have a constructor taking the profile Hashtable, or creation throws.
                    Type collectorType = Type.GetType(parentClassName);
                    if (collectorType == null || collectorType.IsAbstract
                        || !typeof(DefaultCollector).IsAssignableFrom(collectorType))
                    {
                        throw new ArgumentException(String.Format("'{0}' is not a collector class", parentClassName));
                    }
                    defaultcollector = (DefaultCollector)Activator.CreateInstance(collectorType,
                                                                                 collectorConfHash);
                    Collectors[collectorId] = defaultcollector;
                }
                else
                {
                    // A collector that is running or paused keeps its current settings; UpdateConf
                    // still saves the new profile to disk, so it is read again on the next start.
                    if (!Collectors[collectorId].Status.Equals(SAConstants.ScheduleStatus.RUNNING) 
                       && !Collectors[collectorId].Status.Equals(SAConstants.ScheduleStatus.PAUSED))
                    {
                        Collectors[collectorId].UpdateConf(collectorConfHash);
                    }
                }
                Logger.FileAnalysisAgent.InfoFormat("Report object created for scheduleID {0} classname {1}", collectorId, parentClassName);
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: \n{0}", ex);
            }
        }

        private void UpdateCrunchToMap(String crunchAsJsonStr)
        {
            try
            {
                Hashtable crunchConfHash = JsonAPI.JsonToHashtable(crunchAsJsonStr);
                Logger.FileAnalysisAgent.InfoFormat("Crunch added to map {0}",JsonAPI.HashtableToJson(crunchConfHash));
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: \n{0}", ex);
            }
        }


        /// <summary>
        /// Null, blank, and text starting with {"error are ignored. Sections run in the order
        /// drives, collectors, crunches; an exception in one section skips the rest, but changes
        /// already made stay.
        /// </summary>
        public void UpdateConf(String confAsJsonStr)
        {
            try
            {
                if (confAsJsonStr == null || confAsJsonStr.Trim().Length == 0 || confAsJsonStr.Trim().StartsWith("{\"error"))
                {
                    Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: CollectorManager.UpdateConf,  Json empty/error : {0}", confAsJsonStr);
                    return;
                }
                Hashtable confHash = JsonAPI.JsonToHashtable(confAsJsonStr);

                if (confHash.ContainsKey("ConfiguredDrives"))
                {
                    // The list is rebuilt from scratch and then saved, so FetchDrivesListFromFiles
                    // restores the same list on the next start.
                    List<Hashtable> drives = Utility.JsonAPI.JsonArrayToHashtableList(confHash["ConfiguredDrives"].ToString());  
                    ConfiguredDrives = new Dictionary<string,string>();
                    foreach (Hashtable drive in drives)  
                    {
                        string driveName = (string)drive["Name"];
                        string drivePath = (string)drive["Local_Path"];
                        ConfiguredDrives[driveName] = drivePath;  
                    }
                    FileAPI.CreateOrOverwriteFile("..\\conf\\file-analysis-configured-drives.conf", JsonAPI.ObjectToJsonString(drives));
                }

                if (confHash.ContainsKey("CollectorsInfo"))
                {
                    Hashtable collectorsTemp = JsonAPI.JsonToHashtable(confHash["CollectorsInfo"].ToString());

                    // Each value is one collector profile, applied in memory and then saved;
                    // because UpdateConfToMap swallows its own errors, a profile rejected in
                    // memory is still saved if it has a COLLECTOR_ID.
                    foreach (DictionaryEntry pair in collectorsTemp)
                    {
                        string collectorString = pair.Value.ToString();
                        UpdateConfToMap(collectorString);
                        UpdateConfToFile(collectorString);
                    }
                }
                if (confHash.ContainsKey("crunchStatus"))
                {
                    Hashtable crunchesTemp = JsonAPI.JsonToHashtable(confHash["crunchStatus"].ToString());


                    foreach (DictionaryEntry pair in crunchesTemp)
                    {
                        // Keys must be numeric text; for example, key "12" is stored under 12 and
                        // replaces any earlier entry for 12, while ids absent from this update are
                        // kept.
                        Crunches[Int64.Parse(pair.Key.ToString())] = JsonAPI.JsonToHashtable(pair.Value.ToString());
                        Logger.FileAnalysisAgent.InfoFormat("adding crunch "+JsonAPI.JsonToHashtable(pair.Value.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("updateConf failed {0}", ex);
            }
        }

        /// <summary>
        /// Writes the raw profile text to SAProfiles\Collector_&lt;id&gt;, for example Collector_7
        /// for id 7, replacing any earlier copy; FetchFromFile reads this file back on start.
        /// </summary>
        public void UpdateConfToFile(String collectorString)
        {
            try
            {
                Hashtable collectorTable = JsonAPI.JsonToHashtable(collectorString);

                Int64 id = (Int64)collectorTable["COLLECTOR_ID"];
                String filePath = "..\\SAProfiles\\Collector_" + id;
                Logger.FileAnalysisAgent.InfoFormat("CollectorManager UPDATING conf to file '{0}',", filePath);

                lock (fileRWLock)
                {
                    FileAPI.CreateOrOverwriteFile(filePath, collectorString);
                }
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: {0}", ex);
            }
        }

        /// <summary>
        /// inputMap needs COLLECTOR_ID as a 64-bit integer, and nothing happens without
        /// COLLECTION_UNIQUE_ID. With a stop key, the matching on-demand run is stopped and
        /// dropped; otherwise a clone of the registered collector runs on a new thread.
        /// </summary>
        public void GenerateReport(Hashtable inputMap)
        {
            Logger.FileAnalysisAgent.InfoFormat(JsonAPI.HashtableToJsonString(inputMap));
            Int64 collectorId = (Int64)inputMap["COLLECTOR_ID"];
            Int64 unique_id = 0;

            if (inputMap.ContainsKey("COLLECTION_UNIQUE_ID"))
            {
                unique_id = Int64.Parse(inputMap["COLLECTION_UNIQUE_ID"].ToString());
                if (inputMap.ContainsKey("stop"))
                {
                    if (odReportGenMap.ContainsKey(unique_id))
                    {
                        Logger.FileAnalysisAgent.InfoFormat("stopping report");
                        odReportGenMap[unique_id].Stop();
                        odReportGenMap.Remove(unique_id);
                    }
                }
                else
                {
                    // An unregistered collector id throws KeyNotFoundException, and Add throws for
                    // a unique id already in the map; both happen before any thread starts.
                    DefaultCollector Collector = Collectors[collectorId].Clone();
                    Logger.FileAnalysisAgent.InfoFormat("Running report for scheduleID {0} and adding {1} to map", Collector.collectorID, unique_id);
                    odReportGenMap.Add(unique_id, Collector);
                    // The finally removes the entry whether the run ends normally, fails or is
                    // stopped, so that unique id can be used again.
                    Thread reportThread = new Thread(() => { try { Collector.Run(new CollectionParams(inputMap)); } catch (Exception e) { Logger.FileAnalysisAgent.ErrorFormat("On-demand report {0} failed : {1}", unique_id, e); } finally { odReportGenMap.Remove(unique_id); } });
                    reportThread.Start();
                }
            }
        }

        /// <summary>
        /// Returns the collector's result, or null when the id is unknown, the collector is already
        /// running or disabled, or canBeRun refuses. canBeRun gets a copy of Crunches, so it cannot
        /// add or remove entries in the shared map.
        /// </summary>
        public Hashtable RunReport(Int64 collectorId, CollectionParams collectionParams)
        {
            Hashtable retCode = null;
            if (Collectors.ContainsKey(collectorId))
            {
                Logger.FileAnalysisAgent.InfoFormat("Running collector {0}", collectorId);
                DefaultCollector reportObj = Collectors[collectorId];
                if (reportObj.Status != SAConstants.ScheduleStatus.RUNNING && reportObj.IsEnabled
                    && reportObj.canBeRun(new Dictionary<long, Hashtable>(Crunches)))
                {
                    retCode = reportObj.Run(collectionParams);
                }
            }

            return retCode;
        }
    }
}
