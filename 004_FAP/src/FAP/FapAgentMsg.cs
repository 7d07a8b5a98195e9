/*
 * Holds two string constants, prefixed "FAP::", for starting and stopping the agent.
 */
namespace FAP
{
    public static class FapAgentMsg
    {
        public const string START_AGENT = "FAP::START";
        public const string STOP_AGENT = "FAP::STOP";
    }
}
