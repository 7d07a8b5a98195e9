/*
 * Groups events by the event's image file name, so each process executable keeps its own threshold
 * count; the key argument is ignored.
 */
using Utility;

namespace Agent.Reports.Alert
{
    public class SameProcess : ThresholdBasedAlerts
    {
        public SameProcess(System.Collections.Hashtable threshConf) : base(threshConf)
        {

        }

        public override bool CheckAbnormality(Utility.ProcessMonitor.Event evt, string key)
        {

            return base.CheckAbnormality(evt, evt.ImageFileName());

        }
    }
}
