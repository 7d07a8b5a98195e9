/*
 * Detects bursts of events. Each key gets a queue of recent events, and a burst is reported when
 * the queue holds at least noOfEvents events within the configured minutes. The three subclasses
 * only choose the key: the user SID, the image file name, or one key shared by every event. When a
 * burst is reported, every queued event gets a shared TUID and the queue is dropped, so counting
 * for that key starts again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Agent.Log;
using Utility.ProcessMonitor;

namespace Agent.Reports.Incident
{
    public class ThresholdBasedIncident
    {
        public long thresholdCount = 0;
        protected static long randomizerCount = 0;
        /// <summary>
        /// The window length in minutes. CheckAbnormality multiplies it by 60 before comparing it
        /// with OriginatingTime differences.
        /// </summary>
        public long thresholdTime = 1; //IN MINUTES AS PER UI

        protected Dictionary<string, Queue<Event>> thresholdMatrix = new Dictionary<string, Queue<Event>>();
        //SameUser for Same USER
        //SameProcess for Same Process
        //AnySource any source

        public ThresholdBasedIncident(Hashtable threshConf)
        {
            // Both values must be boxed longs in the table, or these casts throw.
            this.thresholdCount = (long)threshConf["noOfEvents"];
            this.thresholdTime = (long)threshConf["minutes"];
        }

        public virtual Boolean CheckAbnormality(Event evt, string key)
        {
            // The first event for a key only starts its queue and never reports, so a count of 1
            // first reports on the second event.
            if (thresholdMatrix.ContainsKey(key))
            {
                Queue<Event> evtQueue = thresholdMatrix[key];
                evtQueue.Enqueue(evt);
                Logger.Event.InfoFormat("added to queue for {0}. queue size {1}", key, evtQueue.Count);
                //remove outdated events
                long OriginatingTime = (long)evt.eventMap["OriginatingTime"];
                long count = 0;
                // Drops events that fall outside the window, measured back from the newest event.
                // With 5 minutes and a new event at 1000, an event at 650 is dropped (350 > 300)
                // but one at 700 stays. The new event is already queued, so the queue is never
                // empty here.
                while ((OriginatingTime - (long)evtQueue.Peek().eventMap["OriginatingTime"]) > this.thresholdTime * 60)
                {
                    count++;
                    evtQueue.Dequeue();
                }
                Logger.Event.InfoFormat("dequeued {0} events", count);
                // check if queue size >= noOfEvents, in which case return true else false.
                if (evtQueue.Count >= this.thresholdCount)
                {
                    Queue<Event> suspEventQueue = new Queue<Event>(evtQueue);
                    thresholdMatrix.Remove(key);
                    // The TUID is the current ticks divided by 1000 followed by a three-digit
                    // counter, so bursts in the same tick range still get different IDs.
                    evt.eventMap["TUID"] = (DateTime.Now.Ticks / 1000).ToString() + getCountString();
                    evt.eventMap["AlertDisplay"] = true;
                    foreach (Event evti in suspEventQueue)
                    {
                        evti.eventMap["TUID"] = evt.eventMap["TUID"];
                    }
                    // Add throws if the event map already has a SuspiciousEvents entry.
                    evt.eventMap.Add("SuspiciousEvents", suspEventQueue);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else //key nt present
            {
                Queue<Event> evtList = new Queue<Event>();
                evtList.Enqueue(evt);
                thresholdMatrix.Add(key, evtList);
                return false;
            }
        }


        /// <summary>
        /// Pads the shared counter to three digits, so 0 gives "000" and 42 gives "042". On
        /// reaching 1000 it resets to 0 and returns "000".
        /// </summary>
        protected static string getCountString()
        {
            string countString;
            if (randomizerCount < 10)
            {
                countString = "00" + randomizerCount;
            }
            else if (randomizerCount < 100)
            {
                countString = "0" + randomizerCount;
            }
            else if (randomizerCount < 1000)
            {
                countString = randomizerCount.ToString();
            }
            else
            {
                randomizerCount = 0;
                countString = getCountString();
            }
            randomizerCount++;
            return countString;
        }
    }

    public class SameUser : ThresholdBasedIncident
    {
        public SameUser(Hashtable threshConf)
            : base(threshConf)
        {
        }

        public override Boolean CheckAbnormality(Event evt, String key)
        {
            return base.CheckAbnormality(evt, evt.UserSID());
        }
    }

    public class SameProcess : ThresholdBasedIncident
    {
        public SameProcess(Hashtable threshConf)
            : base(threshConf)
        {
        }
        public override Boolean CheckAbnormality(Event evt, String key)
        {
            return base.CheckAbnormality(evt, evt.ImageFileName());
        }
    }
    public class AnySource : ThresholdBasedIncident
    {
        public AnySource(Hashtable threshConf)
            : base(threshConf)
        {
        }
        public override Boolean CheckAbnormality(Event evt, String key)
        {
            return base.CheckAbnormality(evt, "ALL_EVENTS");
        }
    }


}
