using JalrenorMaster.Log;


using Newtonsoft.Json.Linq;

using Constants;

namespace JalrenorMaster.Communication
{
    /// <summary>
    /// The MessengerChannel Abstract class
    /// For each Preference Channel that JALRENOR Agent supports its own MessengerChannel is implemented
    /// </summary>
	public abstract class MessengerChannel
    {
        #region Public Properties
        /// <summary>
        /// Gets/Sets ProtocolName
        /// </summary>
        public string ProtocolName
        {
            // Used only in log messages to name the active protocol.
            get;
            set;
        }
        #endregion

        #region Constructor

        protected MessengerChannel()
        {
        }

        #endregion

        #region Abstract methods

        /// <summary>
        /// SendMessage
        /// Method to implement to relay an application communication to FAP Server based on AppName
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public abstract string SendMessage(AgentToServerMsgType msgType, string message);
        #endregion
    }
}
