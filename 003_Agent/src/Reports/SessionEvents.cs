using System;
using System.Collections;
using System.Management;
using Agent.Log;
using Utility;

namespace Agent.Reports
{
    /// <summary>
    /// USB plug-in and plug-out reports: WMI volume arrivals (EventType 2) and removals (3), each
    /// sent as a USB session report through its DataProcessor.
    /// </summary>
    public class NotifyUSBEvents
    {
        private static DataProcessor dataProcessor;
        private static ManagementEventWatcher pluggedInWatcher;
        private static ManagementEventWatcher pluggedOutWatcher;

        public static void NotifyPluginPlugOut()
        {
            dataProcessor = new DataProcessor(new NotifyUSBEvents());
            pluggedInWatcher = Watch(2);
            pluggedOutWatcher = Watch(3);
        }

        private static ManagementEventWatcher Watch(int eventType)
        {
            WqlEventQuery query = new WqlEventQuery();
            query.QueryString = "SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = " + eventType;
            ManagementEventWatcher watcher = new ManagementEventWatcher(query);
            watcher.EventArrived += (sender, e) => Report(e.NewEvent, eventType);
            watcher.Start();
            return watcher;
        }

        private static void Report(ManagementBaseObject volumeEvent, int eventType)
        {
            Hashtable session = new Hashtable();
            session["DriveName"] = Convert.ToString(volumeEvent["DriveName"]);
            session["EventType"] = eventType;
            session["EventTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Logger.Event.InfoFormat("USB session event : {0}", JsonAPI.HashtableToJsonString(session));
            dataProcessor.SendProcessedData(JsonAPI.ObjectToJsonString(new ArrayList { session }));
        }
    }

    /// <summary>
    /// User logon, logoff, lock and unlock reports: each session change the service forwards is
    /// sent as a user session report through its DataProcessor.
    /// </summary>
    public class NotifyUserSessionEvents
    {
        private static readonly DataProcessor dataProcessor = new DataProcessor(new NotifyUserSessionEvents());

        public static void Notify(string reason)
        {
            Hashtable session = new Hashtable();
            session["Reason"] = reason;
            session["UserName"] = Environment.UserName;
            session["EventTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Logger.Event.InfoFormat("User session event : {0}", JsonAPI.HashtableToJsonString(session));
            dataProcessor.SendProcessedData(JsonAPI.ObjectToJsonString(new ArrayList { session }));
        }
    }
}
