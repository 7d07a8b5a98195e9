/*
 * Turns print jobs reported by a native printer monitor library into audit and incident reports.
 * StartMonitor hands two managed callbacks to the native StartPrinterMonitor on a thread of its
 * own. The library calls SetPrinterData for each job, and that method builds an event hashtable
 * and enqueues it. Once the queue holds more than 20 events, EmptyPrinterQueue checks every queued
 * event against the printer audit profiles and incident profiles. It turns the matches into one
 * JSON report, clears the queue and passes the report to PrinterEventListener.DumpEvent.
 * MonitorStopped restarts the native monitor until stopping is requested or its retries run out.
 * StopMonitor signals mr_Event, which releases the waiting thread that calls StopPrinterMonitor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Utility.Helpers;
using BravaTix.Common;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using BravaTix.EventValidation;

namespace BravaTix.PrinterMonitor
{
    public class PrinterEventMonitor
    {
        /// <summary>
        /// Stays unsignalled until StopMonitor. Every StartMonitor starts a thread that blocks on
        /// it, and because it is a manual reset event, one Set releases all of them.
        /// </summary>
        private static ManualResetEvent mr_Event = new ManualResetEvent(false);
        /// <summary>
        /// Read by MonitorStopped to decide whether to restart the native monitor; set by
        /// StopPrinterData or once retries are exhausted.
        /// </summary>
        private static bool stopMonitor = false;
        /// <summary>
        /// Guards printerQueue, including the reassignment that clears it at the end of
        /// EmptyPrinterQueue.
        /// </summary>
        private static object syncPrinterObj = new object();
        private static Queue<Hashtable> printerQueue = new Queue<Hashtable>();

        /// <summary>
        /// Sequential layout makes the two function pointers reach the native side in declaration
        /// order, setPrinterData first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Agent_DotNet_Callbacks
        {
            public setPrinterData setPrinterData;
            public monitorStopped monitorStopped;
        }

        /// <summary>
        /// Holding the delegates in a static field keeps them referenced, so they are not collected
        /// while native code still holds their function pointers.
        /// </summary>
        private static Agent_DotNet_Callbacks dotnetCallbackHandle;

        private const string dllPath = "PrinterMonitor.dll";

        /// <summary>
        /// The Cdecl convention here and on the imports below must match how the native library
        /// declares its callbacks and exports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void setPrinterData(jobData job);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void monitorStopped();

        [DllImport(dllPath, EntryPoint = "StartPrinterMonitor", CallingConvention =
            CallingConvention.Cdecl)]
        private static extern void StartPrinterMonitor([In, MarshalAs(UnmanagedType.Struct)] Agent_DotNet_Callbacks callbackHandle);

        [DllImport(dllPath, EntryPoint = "StopPrinterMonitor", CallingConvention =
            CallingConvention.Cdecl)]
        private static extern void StopPrinterMonitor();

        public static bool isStarted = false;
        public static void printerEnqueue(Hashtable obj)
        {
            bool entryLimitExceeded = false;
            lock (syncPrinterObj)
            {
                printerQueue.Enqueue(obj);
                // The check is strictly greater than 20, so the 21st queued event triggers a
                // flush. DumpEvent runs after this lock is released, and EmptyPrinterQueue takes
                // the same lock again itself.
                if (printerQueue.Count > 20)
                    entryLimitExceeded = true;
            }
            if (entryLimitExceeded)
                PrinterEventListener.DumpEvent(EmptyPrinterQueue());
        }

        public static string EmptyPrinterQueue()
        {
            // Stays null when the queue is empty or validation throws; otherwise it holds the JSON
            // report.
            string eventsString = null;
            Queue<Hashtable> profileEvents = new Queue<Hashtable>();
            Queue<Hashtable> incidentEvents = new Queue<Hashtable>();
            lock (syncPrinterObj)
            {
                try
                {
                    if (printerQueue.Count != 0)
                    {
                        foreach (Hashtable evt in printerQueue)
                        {
                            Event evtObj = new Event(evt);
                            Hashtable ruleSetMap = null;

                            //Validate profile events
                            if (ConfigurationManager.profileTypeToProfileMap.ContainsKey(3))
                            {
                                foreach (int profileId in ConfigurationManager.profileTypeToProfileMap[3])
                                {
                                    ruleSetMap = (Hashtable)ConfigurationManager.profileRuleSetMap[profileId];

                                    Log.Logger.Endpoint.InfoFormat("Validating audit profile rule set for " +
                                        "Profile id: {0}, Profile name: {1}", profileId, ruleSetMap["name"]);

                                    if (ConfigurationManager.ValidateRuleSetMap(ruleSetMap, evtObj, true))
                                    {
                                        Log.Logger.Endpoint.InfoFormat("Valid audit event");

                                        // Each matching audit profile gets its own copy of the
                                        // event. For example, an event that matches profiles 7 and
                                        // 9 queues two copies, one carrying each ProfileID, and
                                        // the original stays unchanged for the incident checks.
                                        Hashtable updatedProfileEvt = (Hashtable)evt.Clone();
                                        updatedProfileEvt.Add("ProfileID", profileId);
                                        updatedProfileEvt.Add("ProfileName", ruleSetMap["name"]);
                                        profileEvents.Enqueue(updatedProfileEvt);
                                    }
                                    else
                                    {
                                        Log.Logger.Endpoint.InfoFormat("Invalid audit event");
                                    }
                                }
                            }

                            //Validate incident events
                            if (ConfigurationManager.profileTypeToIncidentMap.ContainsKey(3))
                            {
                                foreach (int incidentProfileId in ConfigurationManager.profileTypeToIncidentMap[3])
                                {
                                    ruleSetMap = (Hashtable)ConfigurationManager.incidentRuleSetMap[incidentProfileId];

                                    Log.Logger.Endpoint.InfoFormat("Validating incident profile rule set for " +
                                        "Incident id: {0}, Incident name: {1}", incidentProfileId, ruleSetMap["name"]);

                                    if (ConfigurationManager.ValidateRuleSetMap(ruleSetMap, evtObj, false))
                                    {
                                        Log.Logger.Endpoint.InfoFormat("Valid incident event");
                                        //Validate threshold based incident events
                                        if (ruleSetMap.ContainsKey("threshold"))
                                        {
                                            Log.Logger.Endpoint.InfoFormat("Validating threshold rule set for " +
                                            "Incident id: {0}, Incident name: {1}", incidentProfileId, ruleSetMap["name"]);

                                            // A clone is checked because CheckAbnormality adds a
                                            // SuspiciousEvents queue to the event it is given, and
                                            // that queue is read back and removed below.
                                            Event thresholdBasedEvt = evtObj.Clone();

                                            if (((ThresholdBasedIncidents)ruleSetMap["threshold"]).CheckAbnormality(thresholdBasedEvt, null))
                                            {
                                                Log.Logger.Endpoint.InfoFormat("is abnormal event");
                                                Queue<Event> thresholdEvents = (Queue<Event>)thresholdBasedEvt.eventMap["SuspiciousEvents"];
                                                thresholdBasedEvt.eventMap.Remove("SuspiciousEvents");

                                                foreach (Event suspiciousEvt in thresholdEvents)
                                                {
                                                    // Unlike the branch without a threshold, this adds
                                                    // the incident fields directly to each suspicious
                                                    // event's own map instead of to a copy.
                                                    Hashtable updatedIncidentEvt = suspiciousEvt.eventMap;
                                                    updatedIncidentEvt.Add("IncidentId", incidentProfileId);
                                                    updatedIncidentEvt.Add("IncidentName", ruleSetMap["name"]);
                                                    if (ruleSetMap.ContainsKey("Severity"))
                                                    {
                                                        // The severity written is the OBJECT_NAME value of
                                                        // the profile's Severity object.
                                                        updatedIncidentEvt.Add("Severity", ((JObject)ruleSetMap["Severity"])
                                                            .GetValue("OBJECT_NAME"));
                                                    }
                                                    incidentEvents.Enqueue(updatedIncidentEvt);
                                                }
                                            }
                                            else
                                            {
                                                Log.Logger.Endpoint.InfoFormat("is not an abnormal event");
                                            }
                                        }
                                        else
                                        {
                                            Log.Logger.Endpoint.InfoFormat("No threshold event to validate");
                                            // One copy is made per matching incident profile, so
                                            // several incidents can share one print event without
                                            // their fields colliding.
                                            Hashtable updatedIncidentEvt = (Hashtable)evt.Clone();
                                            updatedIncidentEvt.Add("IncidentId", incidentProfileId);
                                            updatedIncidentEvt.Add("IncidentName", ruleSetMap["name"]);
                                            if (ruleSetMap.ContainsKey("Severity"))
                                            {
                                                updatedIncidentEvt.Add("Severity", ((JObject)ruleSetMap["Severity"])
                                                    .GetValue("OBJECT_NAME"));
                                            }
                                            incidentEvents.Enqueue(updatedIncidentEvt);
                                        }
                                    }
                                    else
                                    {
                                        Log.Logger.Endpoint.InfoFormat("Invalid event");
                                    }
                                }
                            }
                        }
                        // A report is built whenever the queue held events, even if no profile
                        // matched and both event queues are empty.
                        JObject metaData = new JObject();
                        metaData.Add("SERVER_ID", FapDataStore.getServerId());
                        Hashtable report = new Hashtable();
                        report.Add("ProfileEvent", profileEvents);
                        report.Add("IncidentEvent", incidentEvents);
                        report.Add("ProfileType", "Printer");
                        eventsString = Utility.JsonAPI.HashtableToJsonString(new Hashtable{
                            {"Report_Data", report},
                            {"Meta_Data", metaData}
                        });
                    }
                }
                catch (Exception ex)
                {
                    // On an exception eventsString stays null, and the queue is still cleared
                    // below, so those events are dropped.
                    Log.Logger.Endpoint.ErrorFormat("EmptyPrinterQueue" + ex);
                }
                // A fresh queue replaces the old one in every case, whether or not anything was
                // reported.
                printerQueue = new Queue<Hashtable>();
            }
            return eventsString;
        }


        private static void SetPrinterData(jobData job)
        {
            Hashtable eventHT = new System.Collections.Hashtable();
            // The document name fills all three file-name fields, and the printer name fills both
            // PrinterName and ImageFileName.
            eventHT.Add("NewFileName", job.m_strDocument);
            eventHT.Add("OldFileName", job.m_strDocument);
            eventHT.Add("LocalPath", job.m_strDocument);
            eventHT.Add("MachineName", job.m_strMachine);
            eventHT.Add("PrinterName", job.m_strPrinter);
            eventHT.Add("ImageFileName", job.m_strPrinter);
            eventHT.Add("PortName", job.m_strPort);
            eventHT.Add("PrinterUserName", job.m_strUser);
            eventHT.Add("NotifyName", job.m_strNotify);
            eventHT.Add("TotalPages", job.m_nTotalPages);
            eventHT.Add("FileSize", job.m_nTotalBytes);
            // Rebuilds the submission time at whole-second precision and treats it as local time.
            DateTime time = new DateTime(job.m_timeSubmitted.Year, job.m_timeSubmitted.Month, job.m_timeSubmitted.Day,
                        job.m_timeSubmitted.Hour, job.m_timeSubmitted.Minute, job.m_timeSubmitted.Second, DateTimeKind.Local);
            try
            {
                string username = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName + "\\" + job.m_strUser;
                string sid = ((SecurityIdentifier)(new NTAccount(username)).Translate(typeof(SecurityIdentifier))).ToString();
                eventHT.Add("UserName", username);
                eventHT.Add("UserSID", sid);

                // Classification fields are added only when reading the document's custom
                // properties returns an object.
                JObject res = UtilFunction.ExecuteOnDll(job.m_strDocument, "ReadCustomProps", null);
                if(res != null)
                {
                    eventHT.Add("ClassificationId", res.GetValue("ClassificationId"));
                    eventHT.Add("AttachmentClassification", res.GetValue("AttachmentClassification"));
                }
            }
            catch(Exception ex)
            {
                Log.Logger.Endpoint.ErrorFormat("Exception SetPrinterData: {0}", ex);
            }

            // Both timestamps are the same value: the submission time converted to UTC file time
            // and then to Unix time.
            eventHT.Add("OriginatingTime", TimeUtil.ToUnixTime(time.ToFileTimeUtc()));
            eventHT.Add("CreationTime", TimeUtil.ToUnixTime(time.ToFileTimeUtc()));
            eventHT.Add("ClientIpList", UtilFunction.GetLocalIPAddress());
            eventHT.Add("PROFILETYPE_ID", 3);
            eventHT.Add("PROFILETYPE_NAME", "Printer");
            printerEnqueue(eventHT);
        }

        private static int retryCount = 5;
        private static long lastStop = 0;
        private static void MonitorStopped()
        {
            // lastStop is set only in Initialize. A stop reported 600 seconds after Initialize
            // lowers retryCount from 5 to 4, while a stop 1140 or more seconds after it leaves the
            // count unchanged.
            if (TimeUtil.CurrentTimeSeconds() - lastStop < 1140L)
            {
                retryCount--;
                Log.Logger.Endpoint.ErrorFormat("RetryCount: {0}", retryCount);
            }
            // At 0 retries, or once stopping is requested, the monitor is not restarted and
            // stopMonitor is set so later stops also end here.
            if(!stopMonitor && retryCount > 0)
            {
                // Each restart also starts another thread waiting on mr_Event.
                StartMonitor();
                return;
            }
            stopMonitor = true;
            Log.Logger.Endpoint.InfoFormat("Stopping monitor");
        }

        public static bool Initialize()
        {
            bool isPrinterMonitorStarted = true;
            try
            {
                PrinterEventListener.Initialize();
                PrinterEventForwarder.Initialize();
                lastStop = TimeUtil.CurrentTimeSeconds();
                // A monitor enabled again after StopMonitor starts unsignalled and not stopping.
                mr_Event.Reset();
                stopMonitor = false;
                // Returns false when StartMonitor reports a failure or when any initialization
                // step throws.
                if (!StartMonitor())
                {
                    isPrinterMonitorStarted = false;
                }
                Log.Logger.Endpoint.InfoFormat("PrinterEventMonitor Initiallized");
                
            }
            catch (Exception ex)
            {
                isPrinterMonitorStarted = false;
                Log.Logger.Endpoint.ErrorFormat("PrinterEventMonitor Initiallization exception {0}", ex);
            }
            return isPrinterMonitorStarted;
        }

        private static void StopPrinterData()
        {
            try
            {
                // Blocks until StopMonitor is called. stopMonitor is set before the native stop,
                // so a monitorStopped callback arriving after the stop does not restart the
                // monitor.
                mr_Event.WaitOne();
                stopMonitor = true;
                StopPrinterMonitor();
                Log.Logger.Endpoint.InfoFormat("StopPrinterEventMonitor success");
            }
            catch (Exception ex)
            {
                Log.Logger.Endpoint.ErrorFormat("StopPrinterEventMonitor exception: {0}", ex);
            }
        }

        public static bool StartMonitor()
        {
            bool isPrinterMonitorStarted = true;
            try
            {
                // The delegates are stored in the static struct before the thread starts, so the
                // struct passed to native code already holds both callbacks.
                dotnetCallbackHandle.setPrinterData = SetPrinterData;
                dotnetCallbackHandle.monitorStopped = MonitorStopped;
                // The native start call runs on its own thread, so StartMonitor returns without
                // waiting on it.
                Thread printerThread = new Thread(() => { StartPrinterMonitor(dotnetCallbackHandle); });
                printerThread.Start();

                //Stop Printer Monitor thread
                Thread threadStopPrinter = new Thread(() => { StopPrinterData(); });
                threadStopPrinter.Start();

                Log.Logger.Endpoint.InfoFormat("PrinterEventMonitor Started");
            }
            catch (Exception ex)
            {
                // Only exceptions raised while starting the threads are caught here; failures on
                // the native thread are not reported through this result.
                isPrinterMonitorStarted = false;
                Log.Logger.Endpoint.ErrorFormat("PrinterEventMonitor StartMonitor Exception: {0}", ex);
            }
            return isPrinterMonitorStarted;
        }

        public static void StopMonitor()
        {
            // The event stays signalled until Initialize resets it, so a StartMonitor call made in
            // between stops again at once.
            mr_Event.Set();
        }
    }
}
