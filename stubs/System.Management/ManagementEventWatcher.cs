// Stand-in for WMI (System.Management) events: an event is a file <name>.event.json dropped into
// the data folder, a JSON object with its class in "__CLASS" and its properties (nested objects,
// such as TargetInstance, carry their own "__CLASS").
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    /// <summary>
    /// Raises EventArrived for each event file that appears after Start whose class is the
    /// query's and for which the WHERE clause holds.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery query;
        private readonly HashSet<string> seen = new HashSet<string>();
        private Timer timer;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.query = query;
        }

        private string[] EventFiles()
        {
            return Directory.Exists(Wql.DataFolder) ? Directory.GetFiles(Wql.DataFolder, "*.event.json") : new string[0];
        }

        public void Start()
        {
            Wql wql = Wql.Parse(query.QueryString);
            lock (seen)
            {
                seen.UnionWith(EventFiles());
            }
            timer = new Timer(state => Poll(wql), null, 500, 500);
        }

        private void Poll(Wql wql)
        {
            lock (seen)
            {
                foreach (string file in EventFiles())
                {
                    if (!seen.Add(file))
                    {
                        continue;
                    }
                    JObject json;
                    try
                    {
                        json = JObject.Parse(File.ReadAllText(file));
                    }
                    catch (Exception e)
                    {
                        // A file still being written is read again at the next poll.
                        if (File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddSeconds(-2))
                        {
                            seen.Remove(file);
                        }
                        else
                        {
                            Console.Error.WriteLine("WMI event {0}: {1}", file, e.Message);
                        }
                        continue;
                    }
                    try
                    {
                        if (string.Equals((string)json["__CLASS"], wql.ClassName, StringComparison.OrdinalIgnoreCase) && wql.Matches(json))
                        {
                            EventArrivedEventHandler handler = EventArrived;
                            if (handler != null)
                            {
                                handler(this, new EventArrivedEventArgs(new ManagementBaseObject(json)));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A handler's failure is reported; the event is not raised again.
                        Console.Error.WriteLine("WMI event {0}: {1}", file, e.Message);
                    }
                }
            }
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
