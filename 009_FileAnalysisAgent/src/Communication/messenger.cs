/*
 * Holds the single outgoing path from the agent to the server. Callers pick a preferred channel
 * type with SetChannel and then send through SendMessage. On a transport error the messenger
 * switches HTTP or HTTPS to RPC, retries once, and marks the channel dead. Whenever the channel is
 * dead or differs from the preferred one, it schedules a FAP_SERVER_ALIVE_CHECK task. The
 * IsHttpAlive, IsHttpsAlive and IsRpcAlive properties probe each protocol with a fresh channel,
 * separate from the current one.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security;

using Constants;
using Utility;
using Scheduler;
using FileAnalysisAgent.Log;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Schedule;
using FileAnalysisAgent.DataCollectors;

namespace FileAnalysisAgent.Communication
{
    public sealed class Messenger
    {
        /// <summary>
        /// Volatile so the double-checked lock in Out never hands out a partly built instance.
        /// </summary>
        private static volatile Messenger outInstance = null;
        private static Object syncRoot = new Object();
        private MessengerChannel outChannel = null;
        /// <summary>
        /// The preferred type changes only through SetChannel, while the current type also changes
        /// on fallback. A difference between the two is one trigger for the alive-check task.
        /// </summary>
        private MessengerChannelType prefChannelType;
        private MessengerChannelType curChannelType;
        /// <summary>
        /// Set only in the constructor, so fallback is always allowed.
        /// </summary>
        private bool canFallback;
        private volatile bool isChannelAlive;

        #region Properties

        /// <summary>
        /// Cleared at the start of each attempt, so after SendMessage it holds only the last
        /// failure. It is also set when server info is missing.
        /// </summary>
        public String ErrMsg
        {
            get;
            private set;
        }
        #endregion
        private Messenger()
        {
            canFallback = true;
            this.IsChannelAlive = true;
        }

        #region Instance properties

        public static Messenger Out
        {
            get
            {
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
        public bool IsChannelAlive { get { return this.isChannelAlive; } set { this.isChannelAlive = value; } }

        public MessengerChannelType PrefChannelType { get { return this.prefChannelType; } }

        #endregion

        #region Privates

        /// <summary>
        /// Only HTTP or HTTPS falls back, and always to RPC; on RPC nothing changes. The preferred
        /// type is kept, so the mismatch later schedules the alive check.
        /// </summary>
        private void Fallback()
        {
            if (canFallback)
            {
                Logger.FileAnalysisAgent.InfoFormat("Server communication protocol fallbacking...");
                if (curChannelType == MessengerChannelType.HTTP
                    || curChannelType == MessengerChannelType.HTTPS)
                {
                    this.SetCurChannel(MessengerChannelType.RPC);
                }
            }
        }

        /// <summary>
        /// Builds a new channel on every call. Web channels read the server URL from the data store
        /// in their constructor, so each new channel sees current store values. Any other type
        /// yields null.
        /// </summary>
        private MessengerChannel GetMessengerChannel(MessengerChannelType channelType)
        {
            MessengerChannel messengerChannel = null;
            if (channelType == MessengerChannelType.RPC)
            {
                messengerChannel = new RpcMessengerChannel();
            }
            else if (channelType == MessengerChannelType.HTTP)
            {
                messengerChannel = new HttpMessengerChannel();
            }
            else if (channelType == MessengerChannelType.HTTPS)
            {
                messengerChannel = new HttpsMessengerChannel();
            }

            return messengerChannel;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Sets both the preferred and the current channel and marks it alive. This is the call
        /// that ends a fallback.
        /// </summary>
        public void SetChannel(MessengerChannelType _outChannelType)
        {
            this.prefChannelType = _outChannelType;
            this.curChannelType = _outChannelType;
            this.outChannel = GetMessengerChannel(this.curChannelType);
            this.isChannelAlive = true;
            Logger.FileAnalysisAgent.InfoFormat("Messenger.SetOutChannel :: Server communication protocol : {0}", this.outChannel.ProtocolName);
        }

        /// <summary>
        /// Changes only the current channel and leaves the preferred type as it was.
        /// </summary>
        private void SetCurChannel(MessengerChannelType _outChannelType)
        {
            this.curChannelType = _outChannelType;
            this.outChannel = GetMessengerChannel(this.curChannelType);
            this.IsChannelAlive = true;
            Logger.FileAnalysisAgent.InfoFormat("Messenger.SetOutChannel :: Server communication protocol : {0}", this.outChannel.ProtocolName);
        }

        public String SendMessage(AgentToServerMsgType msgType, String message)
        {
            string recvMsg = null;
            // Nothing is sent until server info is in the data store and the channel is marked
            // alive. Otherwise the method returns null with ErrMsg set.
            if (FapDataStore.IsServerInfoInitialized() &&
                this.IsChannelAlive)
            {
                bool retryFlag = false;
                // Trace: the first WebException or SocketException switches HTTP to RPC and flips
                // retryFlag from false to true. The loop then reruns on the channel read at its
                // top, now the RPC one. A second transport failure flips it back to false, so
                // there are at most two attempts. Any other exception stops at once without
                // fallback.
                do
                {
                    this.ErrMsg = null;
                    MessengerChannel channel = this.outChannel;
                    try
                    {
                        recvMsg = channel.SendMessage(msgType, message);
                        retryFlag = false;
                    }
                    catch (WebException wex)
                    {
                        //This case comes, if port is blocked or proxy is improperly configured
                        this.ErrMsg = "EXCEPTION :: Messenger.SendMessage :: " + wex.Message;
                        Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: {0}", wex.Message);
                        Fallback();
                        // Set after Fallback because SetCurChannel marks the new channel alive. A
                        // retry that then succeeds still leaves the channel marked dead, which
                        // makes the check below schedule the alive-check task.
                        this.IsChannelAlive = false;
                        retryFlag = !retryFlag;
                    }
                    catch (SocketException sex)
                    {
                        //this case comes, if port is blocked
                        this.ErrMsg = "EXCEPTION :: Messenger.SendMessage ::  " + sex.Message;
                        Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: {0}", sex.Message);
                        Fallback();
                        this.IsChannelAlive = false;
                        retryFlag = !retryFlag;
                    }
                    catch (Exception ex)
                    {
                        this.ErrMsg = "EXCEPTION :: Messenger.SendMessage :: " + ex.Message;
                        Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: Messenger.SendMessage ::  {0}", ex.Message);
                        this.IsChannelAlive = false;
                        retryFlag = false;
                    }
                } while (retryFlag);

                // The task is created only when none exists yet under that id. This stops repeated
                // failures from creating duplicate tasks.
                if (ScheduleManager.Instance.GetScheduleTaskState(global::Constants.SchedulerTaskId.FAP_SERVER_ALIVE_CHECK) == ScheduleTaskState.NONE
                    && (!this.isChannelAlive || this.curChannelType != this.prefChannelType)
                    )
                {
                    //Do not remove that ID , otherwise schedule task will not restore if it goes to down.
                    //It will evrytime create a new ID for retorting

                    ScheduleManager.Instance.CreateAndEnableScheduleTask(global::Constants.SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, 
                        "OutChannelAliveCheck",
                        1,
                        new FsAliveCheckTaskCb());
                }
            }
            else
            {
                this.ErrMsg = "EXCEPTION :: Messenger.SendMessage :: MessengerDataStore not initialized";
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: MessengerDataStore not initialized");
            }
            return recvMsg;
        }

        #endregion
        /// <summary>
        /// Probes HTTP with a new channel and the AGENT_SERVER_INFO type and a null body, which the
        /// channel sends as "{}". On any failure it calls FapDataStore.TryNext and logs what it
        /// returns.
        /// </summary>
        public bool IsHttpAlive
        {
            get
            {
                bool val = true;
                try
                {
                    this.GetMessengerChannel(MessengerChannelType.HTTP).SendMessage(AgentToServerMsgType.AGENT_SERVER_INFO, null);
                }
                catch (Exception)
                {
                    val = false;
                    string nextServer = FapDataStore.TryNext();
                    Logger.FileAnalysisAgent.InfoFormat("Trying Next: {0}", nextServer);
                }
                Logger.FileAnalysisAgent.InfoFormat(" @@ Messenger.IsHttpAlive Check :: Alive - '{0}'", val);
                return val;
            }
        }

        /// <summary>
        /// Same probe over HTTPS, including the FapDataStore.TryNext call on failure.
        /// </summary>
        public bool IsHttpsAlive
        {
            get
            {
                bool val = true;
                try
                {
                    this.GetMessengerChannel(MessengerChannelType.HTTPS).SendMessage(AgentToServerMsgType.AGENT_SERVER_INFO, null);
                }
                catch (Exception)
                {
                    val = false;
                    string nextServer = FapDataStore.TryNext();
                    Logger.FileAnalysisAgent.InfoFormat("Trying Next: {0}", nextServer);
                }
                Logger.FileAnalysisAgent.InfoFormat(" @@ Messenger.IsHttpsAlive Check :: Alive - '{0}'", val);
                return val;
            }
        }

        /// <summary>
        /// Same probe over RPC, but a failure does not call FapDataStore.TryNext.
        /// </summary>
        public bool IsRpcAlive
        {
            get
            {
                bool val = true;
                try
                {
                    this.GetMessengerChannel(MessengerChannelType.RPC).SendMessage(AgentToServerMsgType.AGENT_SERVER_INFO, null);
                }
                catch (Exception)
                {
                    val = false;
                }
                Logger.FileAnalysisAgent.InfoFormat(" @@ Messenger.IsRpcAlive Check :: Alive - '{0}'", val);
                return val;
            }
        }
    }
}
