/*
 * Tags notifications by module; values from 901 cover general configuration and communication
 * tests.
 */
namespace Constants
{
    public enum ModuleNotifType
    {
        FILE_AUDIT = 1,
        FILE_ANALYSIS = 2,
        RISK_ASSESSMENT = 3,
        ENDPOINT = 4,
        INCIDENT = 5,
        GENERAL_CONF = 901,
        TEST_COMMUNICATION = 902
    }
}
