/*
 * Report profile that accepts an event when the base ReportProfile check passes and then stamps
 * the profile's data onto it, without threshold or alert fields.
 */
namespace Agent.Reports.AuditReport
{
    using Utility;
    using Event = Utility.ProcessMonitor.Event;

    public class AuditProfile : ReportProfile
    {
        private AuditProfile()
        {
        }

        public AuditProfile(string jsonString) : base(jsonString)
        {
        }

        public override bool Validate(Event evt)
        {
            bool retVal = base.Validate(evt); 
            if (retVal)
            {
                SetProfileData(evt);
            }
            return retVal;
        }
    }
}
