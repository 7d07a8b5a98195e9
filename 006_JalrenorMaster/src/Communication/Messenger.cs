using System;

using JalrenorMaster.Log;

using Constants;
using JalrenorMaster.Schedules;

using Scheduler;

using System.Net.Sockets;
using System.Net;


namespace JalrenorMaster.Communication
{
    /// <summary>
    /// Messenger class to relay FAP Agent's request to FAP Server
    /// The connectivity of API is done based on Preference Channel Type
    /// Out Communication - Feature to communicate with the FAP Server
    /// </summary>
    public sealed class Messenger
    {
        #region Private Variables
        /// <summary>
        /// Volatile, so the double-checked lock in Out never hands back a partly built instance.
        /// </summary>
        private static volatile Messenger outInstance;

        private static object syncRoot = new Object();

        /// <summary>
        /// MessengerChannel handles an application communication based on Preferernce ChannelType
        /// </summary>
        private MessengerChannel  outChannel;

        /// <summary>
        /// Prefernce Channel Type of the Out communication
        /// </summary>
        private MessengerChannelType prefChannelType;

        /// <summary>
        /// Current  Channel Type of the Out communication
        /// </summary>
        private MessengerChannelType curChannelType;

        /// <summary>
        /// Never set to false in this class, so fallback is always allowed.
        /// </summary>
        private bool canFallback = true;

        private volatile bool isChannelAlive;
        #endregion

        #region Public Properties
        /// <summary>
        /// ErrMsg
        /// </summary>
        public string ErrMsg
        {
            get;
            private set;
        }

        #endregion

        #region Constructor & Private methods
        /// <summary>
        /// outChannel stays null until SetChannel is called, and SendMessage relies on that call
        /// having been made.
        /// </summary>
        private Messenger()
        {
            IsChannelAlive = true;
        }

        /// <summary>
        /// Fallback : Fallback to RPC mode if HTTP / HTTPS mode fails
        /// </summary>
        private void Fallback()
        {
            // Fallback only moves HTTP or HTTPS to RPC. RPC always throws, so after fallback sends
            // fail until the preferred channel is restored.
            if (canFallback == false)
            {
                return;
            }
            Logger.JalrenorMaster.InfoFormat("Server communication protocol fallbacking...");

            if (curChannelType == MessengerChannelType.HTTP || curChannelType == MessengerChannelType.HTTPS)
                SetCurChannel(MessengerChannelType.RPC);
        }

        /// <summary>
        /// Returns null for an unknown channel type, and callers would then throw
        /// NullReferenceException.
        /// </summary>
        private MessengerChannel GetMessengerChannel(MessengerChannelType channelType)
        {
            MessengerChannel outChannel = null;
            if (channelType == MessengerChannelType.RPC)
                outChannel = new RpcMessengerChannel();
            else if (channelType == MessengerChannelType.HTTP)
                outChannel = new HttpMessengerChannel();
            else if (channelType == MessengerChannelType.HTTPS)
                outChannel = new HttpsMessengerChannel();

            return outChannel;
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// SetOutChannel Method
        /// </summary>
        /// <param name="_outChannelType">preference communication channel type</param>
        public void SetChannel(MessengerChannelType _outChannelType)
        {
            prefChannelType = _outChannelType;
            curChannelType = _outChannelType;
            outChannel = GetMessengerChannel(curChannelType);
            isChannelAlive = true;
            Logger.JalrenorMaster.InfoFormat("Messenger.SetOutChannel :: Server communication protocol : {0}", outChannel.ProtocolName);
        }

        /// <summary>
        /// SetOutChannel Method
        /// </summary>
        /// <param name="_outChannelType">preference communication channel type</param>
        private void SetCurChannel(MessengerChannelType _outChannelType)
        {
            curChannelType = _outChannelType;
            outChannel = GetMessengerChannel(curChannelType);
            IsChannelAlive = true;
            Logger.JalrenorMaster.InfoFormat("Messenger.SetOutChannel :: Server communication protocol : {0}", outChannel.ProtocolName);
        }


        /// <summary>
        /// The main SendMessage method for communicating to FAP Server
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public string SendMessage(AgentToServerMsgType msgType, string message)
        {
            string response = null;
            // Once a send fails, IsChannelAlive stays false and every later call returns null
            // without trying, until a retry succeeds or SetChannel or SetCurChannel sets it back.
            if (JalrenorDataStore.IsServerInfoInitialized() && IsChannelAlive)
            {
                bool toRetry = false;
                do
                {
                    ErrMsg = null;
                    // A local copy, so a concurrent channel swap does not change the channel in
                    // the middle of this call.
                    MessengerChannel tempInChannel = outChannel;
                    try
                    {

                        response = tempInChannel.SendMessage(msgType, message);
                        IsChannelAlive = true;
                        toRetry = false;
                    }
                    catch (WebException exception)
                    {
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage :: " + exception.Message;
                        Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: {0}", exception.Message);
                        Fallback();
                        IsChannelAlive = false;
                        // Toggling allows exactly one retry: the first failure sets true, which
                        // retries on the fallback channel, and a second failure sets false, which
                        // stops.
                        toRetry = !toRetry;
                    }
                    catch (SocketException exception)
                    {
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage ::  " + exception.Message;
                        Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: {0}", exception.Message);
                        Fallback();
                        IsChannelAlive = false;
                        toRetry = !toRetry;
                    }
                    catch (Exception exception)
                    {
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage :: " + exception.Message;
                        Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: Messenger.SendMessage ::  {0}", exception.Message);
                        IsChannelAlive = false;
                        // Any other exception ends the attempts without fallback.
                        toRetry = false;
                    }
                } while (toRetry);

                // Creates the alive-check task at a 1-minute interval, only if it does not already
                // exist and the channel is down or fallen back.
                if (ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK) == ScheduleTaskState.INVALID_TASK && (!isChannelAlive || curChannelType != prefChannelType))
                    ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1, new FsAliveCheckTaskCb());
            }
            else
            {
                ErrMsg = "EXCEPTION :: Messenger.SendMessage :: MessengerDataStore not initialized";
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: MessengerDataStore not initialized");
            }

            // Null when the data store is not initialized, the channel is down, or every attempt
            // failed; details are in ErrMsg.
            return response;
        }

        #endregion

        #region Public Properties Methods

        /// <summary>
        /// Gets PrefChannelType
        /// </summary>
        public MessengerChannelType PrefChannelType
        {
            get
            {
                return prefChannelType;
            }
        }

        /// <summary>
        /// IsChannelAlive
        /// </summary>
        public bool IsChannelAlive
        {
            get
            {
                return isChannelAlive;
            }
            set
            {
                isChannelAlive = value;
            }
        }

		/// <summary>
		/// IsChannelAlive sends a dummy message thru HTTP Channel to find out if Server is reachable thru HTTP
		/// </summary>
		public bool IsHttpAlive
		{
			get
			{
				bool alive = true;
				try
				{
					MessengerChannel channel = GetMessengerChannel(MessengerChannelType.HTTP);
					channel.SendMessage(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, null);
				}
				catch (Exception)
				{
					alive = false;
					
					// On failure, moves on to the next server entry so the next probe uses a
					// different host.
					string px = JalrenorDataStore.TryNext();
					Logger.JalrenorMaster.InfoFormat("Trying Next: {0}", px);
				}

				Logger.JalrenorMaster.InfoFormat(" @@ Messenger.IsHttpAlive Check :: Alive - '{0}'", alive);

				return (alive);
			}
		}

        /// <summary>
		/// IsChannelAlive sends a dummy message thru HTTPS Channel to find out if Server is reachable thru HTTPS
		/// </summary>
		public bool IsHttpsAlive
		{
			// Same probe as IsHttpAlive over HTTPS, and it also advances the server entry when the
			// probe fails.
			get
			{
				bool alive = true;
				try
				{
					MessengerChannel channel = GetMessengerChannel(MessengerChannelType.HTTPS);
					channel.SendMessage(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, null);
				}
				catch (Exception)
				{
					alive = false;
					string px = JalrenorDataStore.TryNext();
				}

				Logger.JalrenorMaster.InfoFormat(" @@ Messenger.IsHttpsAlive Check :: Alive - '{0}'", alive);

				return (alive);
			}
		}

        /// <summary>
        /// IsRpcAlive
        /// </summary>
		public bool IsRpcAlive
		{
			get
			{
				bool alive = true;
				try
				{
					MessengerChannel channel = GetMessengerChannel(MessengerChannelType.RPC);
					channel.SendMessage(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, null);
				}
				catch (Exception)
				{
					alive = false;
				}

				Logger.JalrenorMaster.InfoFormat(" @@ Messenger.IsRpcAlive Check :: Alive - '{0}'", alive);

				return (alive);
			}
		}

        #endregion

        #region  External Methods

        /// <summary>
        /// Out Property Method
        /// Gets Singleton instance of the Messenger Object
        /// </summary>
        public static Messenger Out
        {
            get
            {
                // Double-checked locking; outInstance is volatile, so this check is safe without
                // the lock.
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (outInstance == null)
                        {
                            outInstance = new Messenger();
                        }
                    }
                }

                return outInstance;
            }
        }
		#endregion
    }
}
