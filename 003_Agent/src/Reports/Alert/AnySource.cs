/*
 * Groups every event under the single key "ALL_EVENTS", so one threshold counts all sources
 * together; the key argument is ignored.
 */
using Utility;

namespace Agent.Reports.Alert
{
    public class AnySource : ThresholdBasedAlerts
    {
        public AnySource(System.Collections.Hashtable threshConf) : base(threshConf)
        {

        }
        public override bool CheckAbnormality(Utility.ProcessMonitor.Event evt, string key)
        {

            return base.CheckAbnormality(evt, "ALL_EVENTS");
        }
    }
}
