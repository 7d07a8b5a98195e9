/*
 * Detects bursts of events. Each incoming event joins a queue per key, and events older than a
 * time window are dropped from its front. Once the queue reaches a count threshold, the event is
 * marked as an alert that carries the queued events, all tagged with one shared id. The count and
 * window come from a JSON config. The three subclasses choose the key: the event's user SID, its
 * image file name, or one key shared by all events.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using BravaTix.EventValidation;
using BravaTix.Log;
namespace BravaTix.Common
{
    public class ThresholdBasedIncidents
    {
        #region GlobalDetection_Property
        public long ThresholdCount = 0;
        /// <summary>
        /// Window length in minutes. CheckAbnormality compares OriginatingTime differences against
        /// ThresholdTime * 60, so a value of 5 gives 300.
        /// </summary>
        public long ThresholdTime = 1;
        #endregion
        /// <summary>
        /// This counter is shared by all instances and supplies the three-digit suffix of each
        /// alert id.
        /// </summary>
        protected static long randomizerCount = 0;

        // key (user SID, process name or all events) : queue of events
        protected Dictionary<string, Queue<Event>> ThresholdMatrix = new Dictionary<string, Queue<Event>>();
        public ThresholdBasedIncidents(JObject threshConf)
        {
            ThresholdCount = (long)threshConf.GetValue("noOfEvents");
            ThresholdTime = (long)threshConf.GetValue("minutes");
        }
        public virtual bool CheckAbnormality(Event evt, string key)
        {
            // The first event for a key only opens its queue and returns false, so an alert needs
            // at least two events under one key.
            if (ThresholdMatrix.ContainsKey(key))
            {
                Queue<Event> eventQueue = ThresholdMatrix[key];
                eventQueue.Enqueue(evt);
                Logger.Endpoint.InfoFormat("added to queue for {0}. queue size {1}", key, eventQueue.Count);
                long currTime = (long)evt.eventMap["OriginatingTime"];
                long count = 0;
                // Drops events from the front while they are more than ThresholdTime * 60 older
                // than the new one. With a non-negative window, the new event's difference of zero
                // stops the loop before the queue empties. With a window of 300 and queued times
                // 0, 100 and 250, a new event at 400 drops only the event at 0, since 400 - 100 is
                // not greater than 300.
                while ((currTime - (long)eventQueue.Peek().eventMap["OriginatingTime"]) >
                        (ThresholdTime * 60))
                {
                    count++;
                    eventQueue.Dequeue();
                }
                Logger.Endpoint.InfoFormat("dequeued {0} events", count);
                // On reaching the count, the key is removed, so the next event for that key starts
                // a new queue. The copied queue also includes the triggering event itself.
                if (eventQueue.Count >= ThresholdCount)
                {
                    // copy to incident queue
                    Queue<Event> incidentQueue = new Queue<Event>(eventQueue);
                    // remove key so that dept of value(queue) is also freed
                    // this was the issue because, there was multiple occurence of the 
                    // alert event msg in service.
                    ThresholdMatrix.Remove(key);
                    //generate TUID and pass it to all suspicious events
                    evt.eventMap["TUID"] = (DateTime.Now.Ticks / 1000).ToString() + getCountString();
                    // The id is DateTime.Now.Ticks / 1000 followed by the three-digit counter. For
                    // example, 638000000000000 with counter 7 gives "638000000000000007".
                    evt.eventMap["AlertDisplay"] = true;
                    foreach (Event suspEvt in incidentQueue)
                    {
                        suspEvt.eventMap["TUID"] = evt.eventMap["TUID"];
                    }
                    evt.eventMap.Add("SuspiciousEvents", incidentQueue);
                    return true;
                }
                else
                    return false;

            }
            else
            {

                Queue<Event> eventQueue = new Queue<Event>();
                eventQueue.Enqueue(evt);
                ThresholdMatrix.Add(key, eventQueue);
                return false;
            }
        }

        /// <summary>
        /// Returns randomizerCount zero-padded to three digits and then increments it, so 7 gives
        /// "007". At 1000 the counter resets to 0 and the method recurses to start again from
        /// "000".
        /// </summary>
        protected static string getCountString()
        {
            String returnString;
            if (randomizerCount < 10)
            {
                returnString = "00" + randomizerCount;
            }
            else if (randomizerCount < 100)
            {
                returnString = "0" + randomizerCount;
            }
            else if (randomizerCount < 1000)
            {
                returnString = randomizerCount.ToString();
            }
            else
            {
                randomizerCount = 0;
                returnString = getCountString();
            }
            randomizerCount++;
            return returnString;
        }

    }

    public class SameUser : ThresholdBasedIncidents
    {
        public SameUser(JObject threshConf) : base(threshConf) { }

        /// <summary>
        /// The key argument is ignored here; each subclass passes its own key to the base method.
        /// </summary>
        public override bool CheckAbnormality(Event evt, string key)
        {
            Logger.Endpoint.InfoFormat("Check threshold ruleset for same user");

            return base.CheckAbnormality(evt, evt.UserSID());
        }
    }
    public class SameProcess : ThresholdBasedIncidents
    {
        public SameProcess(JObject threshConf) : base(threshConf) { }

        public override bool CheckAbnormality(Event evt, string key)
        {
            Logger.Endpoint.InfoFormat("Check threshold ruleset for same process");
            return base.CheckAbnormality(evt, evt.ImageFileName());
        }
    }
    public class AnySource : ThresholdBasedIncidents
    {
        public AnySource(JObject threshConf) : base(threshConf) { }
        public override bool CheckAbnormality(Event evt, string key)
        {
            Logger.Endpoint.InfoFormat("Check threshold ruleset for any source");
            return base.CheckAbnormality(evt, "ALL_EVENTS");
        }
    }
}
