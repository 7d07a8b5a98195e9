namespace Agent.Communication
{
    /// <summary>
    /// Base class for one transport; SendMessage returns the reply body or throws on failure.
    /// </summary>
    public abstract class MessengerChannel
    {
        public string ProtocolName { get; set; }
        public abstract string SendMessage(Constants.AgentToServerMsgType msgType, string message);

    }//End of MessengerChannel
}//End of namespace
