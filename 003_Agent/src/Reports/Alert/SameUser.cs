/*
 * Groups events by the event's user SID, so each user keeps its own threshold count; the key
 * argument is ignored.
 */
using Utility;

namespace Agent.Reports.Alert
{
    public class SameUser : ThresholdBasedAlerts
    {
        public SameUser(System.Collections.Hashtable threshConf) : base(threshConf)
        {

        }

        public override bool CheckAbnormality(Utility.ProcessMonitor.Event evt, string key)
        {

            return base.CheckAbnormality(evt, evt.UserSID());
        }

    }
}
