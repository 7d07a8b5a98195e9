/*
 * Base for all outgoing channels: a protocol name for logging and one send method that returns the
 * reply text.
 */
using System;

using Constants;

namespace FileAnalysisAgent.Communication
{
    public abstract class MessengerChannel
    {
        public String ProtocolName { get; set; }

        protected MessengerChannel() { }

        public abstract String SendMessage(AgentToServerMsgType msgType, String message);
    }
}
