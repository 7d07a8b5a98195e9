/*
 * Counts events per grouping key in a sliding time window and reports when a key reaches
 * ThresholdCount events inside it. Subclasses choose the key. CheckAbnormality appends the event
 * and drops queued events older than the window. On a hit it removes the key so counting starts
 * again, and it tags the whole group with one TUID.
 */
namespace Agent.Reports.Alert
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Utility;

    public class ThresholdBasedAlerts
    {
        public long ThresholdCount;
        public long ThresholdTime = 1L;
        /// <summary>
        /// Static, so one counter feeds TUID suffixes for every instance and subclass.
        /// </summary>
        protected static long randomizerCount;
        /// <summary>
        /// One queue per key, oldest event first; a key disappears once it triggers.
        /// </summary>
        protected Dictionary<string, Queue<Utility.ProcessMonitor.Event>> ThresholdMatrix =
            new Dictionary<string, Queue<Utility.ProcessMonitor.Event>>();

        public ThresholdBasedAlerts(Hashtable threshConf)
        {
            this.ThresholdCount = (long)threshConf["THRESH_COUNT"];
            ThresholdTime = (long)threshConf["TIME_INTERVAL"];
        }

        /// <summary>
        /// The first event for a key only opens its queue and returns false, so even a
        /// ThresholdCount of 1 needs a second event to trigger.
        /// </summary>
        public  virtual bool CheckAbnormality(Utility.ProcessMonitor.Event evt, string key)
        {
            if (ThresholdMatrix.ContainsKey(key))
            {
                Queue<Utility.ProcessMonitor.Event> eventList = ThresholdMatrix[key];
                eventList.Enqueue(evt);
                Log.Logger.Event.InfoFormat("added to queue for {0}. queue size {1}", key, eventList.Count);
                
                long remove = 0;

                long currentTime = (long)evt.eventMap["OriginatingTime"];
                // The window is ThresholdTime * 60 in OriginatingTime units, measured back from
                // the new event. Example: ThresholdTime 5, queued times 0 and 100, new event at
                // 350: 0 is dropped (350 > 300), leaving a count of 2.
                while ((currentTime - (long)eventList.Peek().eventMap["OriginatingTime"]) > (ThresholdTime * 60))
                {
                    ++remove;
                    eventList.Dequeue();
                }
                Log.Logger.Event.InfoFormat("dequeued {0} events", remove);
                if (eventList.Count >= ThresholdCount)
                {
                    // The copy keeps the group, including the trigger event, after the key is
                    // removed; every member gets the trigger's TUID, and AlertDisplay turns true
                    // so this event shows although AlertProfile hid it.
                    Queue<Utility.ProcessMonitor.Event> suspiciousEvents = new Queue<Utility.ProcessMonitor.Event>(eventList);
                    ThresholdMatrix.Remove(key);
                    // TUID is the current tick count divided by 1000 followed by the three-digit
                    // counter from getCountString.
                    evt.eventMap["TUID"] = ((DateTime.Now.Ticks/1000).ToString() + getCountString());
                    evt.eventMap["AlertDisplay"] = true;
                    foreach ( Utility.ProcessMonitor.Event sevt in suspiciousEvents)
                    {
                        sevt.eventMap["TUID"] = evt.eventMap["TUID"];
                    }
                    evt.eventMap.Add("SuspiciousEvents", suspiciousEvents);
                    return true;
                }
                return false;
            }
            else
            {
                Queue<Utility.ProcessMonitor.Event> eventList = new Queue<Utility.ProcessMonitor.Event>();
                eventList.Enqueue(evt);
                ThresholdMatrix.Add(key, eventList);
                return false;
            }
        }

        /// <summary>
        /// Returns randomizerCount zero-padded to three digits and then increments it; at 1000 it
        /// returns "000" and restarts, so "999" is followed by "000" and then "001".
        /// </summary>
        protected static string getCountString()
        {
            String returnCount;
            if (randomizerCount < 10)
            {
                returnCount = "00" + randomizerCount;

            }
            else if ( randomizerCount < 100)
            {
                returnCount = "0" + randomizerCount;
            }
            else if (randomizerCount < 1000)
            {
                returnCount = randomizerCount.ToString();
            }
            else
            {
                randomizerCount = 0;
                returnCount = "000";

            }
            randomizerCount++;
            return returnCount;

        }
    }
}
