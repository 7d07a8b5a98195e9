/*
 * Kinds of profile; the shorter names and FileAuditIncident are aliases, so FileAuditIncident
 * equals IncidentProfile, value 2.
 */
namespace Constants
{
    public enum ProfileType
    {
        AuditProfile = 0,
        AlertProfile = 1,
        IncidentProfile = 2,
        Audit = AuditProfile,
        Alert = AlertProfile,
        Incident = IncidentProfile,
        FileAuditIncident = IncidentProfile
    }
}
