/*
 * Provides one process-wide sender, Messenger.Out, that forwards agent messages to the current
 * MessengerChannel and tracks which protocol is in use. SetChannel records the preferred protocol
 * and builds its channel. On a network failure, SendMessage falls back from HTTP or HTTPS to RPC,
 * marks the channel dead and retries once. It also schedules the alive-check task when the link is
 * down or off the preferred protocol. The HTTP, HTTPS and RPC probes use fresh channels, and the
 * HTTP ones rotate FapDataStore's preferred server address on failure.
 */
using System;

using Agent.Common;
using Newtonsoft.Json.Linq;

namespace Agent.Communication
{
    public sealed class Messenger
    {
        private Messenger()
        {
            this.canFallback = true;
            this.IsChannelAlive = true;
        }

        
        /// <summary>
        /// volatile so the double-checked lock in Out never gives another thread a reference before
        /// construction completes.
        /// </summary>
        private static volatile Messenger outInstance;
        private static object syncRoot = new Object();

        public static Messenger Out
        {
            get
            {
                // The outer check skips locking once the instance exists; the inner one stops two
                // threads that both saw null from each creating one.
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

        /// <summary>
        /// FapDataStore calls SetChannel whenever it finds a non-empty ServerName, the same
        /// condition SendMessage checks before using this field.
        /// </summary>
        private MessengerChannel outChannel;

        /// <summary>
        /// prefChannelType is what the configuration asked for, curChannelType what is in use; they
        /// differ only after Fallback.
        /// </summary>
        private Constants.MessengerChannelType prefChannelType;
        private Constants.MessengerChannelType curChannelType;
        private bool canFallback;
        /// <summary>
        /// Once false, SendMessage refuses to send and returns null until SetChannel, SetCurChannel
        /// or the public setter makes it true again.
        /// </summary>
        private volatile bool isChannelAlive;

        /// <summary>
        /// Cleared at the start of each send attempt; holds the last failure's text otherwise.
        /// </summary>
        public string ErrMsg { get; private set; }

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
        public Constants.MessengerChannelType PrefChannelType
        {
            get
            {
                return prefChannelType;
            }
        }
        /// <summary>
        /// HTTP and HTTPS both fall back to RPC; when RPC is already current nothing changes, so a
        /// retry reuses it.
        /// </summary>
        private void Fallback()
        {
            if (canFallback)
            {
                Agent.Log.Logger.Msgr.InfoFormat("Server communication protocol fallbacking...");// Lack Of Connectivity For This Protocol, Trying Other Protocols...

                if (curChannelType == Constants.MessengerChannelType.Http || curChannelType == Constants.MessengerChannelType.Https)
                {
                    SetCurChannel(Constants.MessengerChannelType.Rpc);
                }
            }
        }//End of Fallback
        private MessengerChannel GetMessengerChannel(Constants.MessengerChannelType channelType)
        {
            MessengerChannel channel = null;
            if (channelType == Constants.MessengerChannelType.Rpc)
            {
                channel = new RpcMessengerChannel();
            }
            else if (channelType == Constants.MessengerChannelType.Http)
            {
                channel = new HttpMessengerChannel();
            }
            else if (channelType == Constants.MessengerChannelType.Https)
            {
                channel = new HttpsMessengerChannel();
            }
            return channel;
        }

        /// <summary>
        /// Resets both preferred and current type, so any earlier fallback is undone and the
        /// channel is marked alive again.
        /// </summary>
        public void SetChannel(Constants.MessengerChannelType _outChannelType)
        {
            prefChannelType = _outChannelType;

            curChannelType = _outChannelType;
            outChannel = GetMessengerChannel(curChannelType);
            isChannelAlive = true;
            Agent.Log.Logger.Msgr.InfoFormat("Messenger.SetOutChannel :: Server communication protocol : {0}", outChannel.ProtocolName);
        }
        /// <summary>
        /// Unlike SetChannel, leaves prefChannelType alone, so the two types differing records that
        /// a fallback happened.
        /// </summary>
        private void SetCurChannel(Constants.MessengerChannelType _outChannelType)
        {
            curChannelType = _outChannelType;
            outChannel = GetMessengerChannel(curChannelType);
            IsChannelAlive = true;
            Agent.Log.Logger.Msgr.InfoFormat("Messenger.SetOutChannel :: Server communication protocol : {0}", outChannel.ProtocolName);
        }
        /// <summary>
        /// Returns the server's reply, or null when server info is missing, the channel is marked
        /// dead or every attempt failed.
        /// </summary>
        public string SendMessage(Constants.AgentToServerMsgType msgType, string message)
        {
            string respMessage = null;

            if (FapDataStore.IsServerInfoInitialized() && IsChannelAlive)
            {
                // goForNext toggles on each network exception: the first failure sets it true and
                // retries on the channel Fallback chose, the second sets it false and stops. E.g.
                // HTTP throws WebException, RPC is installed and retried; RPC throws a plain
                // Exception, and the loop ends with the channel dead.
                bool goForNext = false;
                do
                {
                    ErrMsg = null;
                    // Read fresh on each pass so the retry uses the channel Fallback just
                    // installed.
                    MessengerChannel chnl = this.outChannel;

                    try
                    {
                        respMessage = chnl.SendMessage(msgType, message);
                        goForNext = false;
                    }
                    catch (System.Net.WebException e1)
                    {
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage :: " + e1.Message;
                        Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: {0}", e1.Message);
                        Fallback();
                        // Must follow Fallback, because SetCurChannel sets IsChannelAlive back to
                        // true.
                        IsChannelAlive = false;
                        goForNext = !goForNext;
                    }
                    catch (System.Net.Sockets.SocketException e2)
                    {
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage ::  " + e2.Message;
                        Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: {0}", e2.Message);
                        Fallback();
                        IsChannelAlive = false;
                        goForNext = !goForNext;
                    }
                    catch (Exception e3)
                    {
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage :: " + e3.Message;
                        Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: Messenger.SendMessage ::  {0}", e3.Message);
                        // Non-network errors mark the channel dead with no fallback or retry.
                        IsChannelAlive = false;
                        goForNext = false;
                    }

                }
                while (goForNext);

                // Starts the periodic alive check, every minute, once, whenever the link is down or
                // running on a fallback protocol.
                if(Scheduler.ScheduleManager.Instance.GetScheduleTaskState(Constants.SchedulerTaskId.FAP_SERVER_ALIVE_CHECK) == Scheduler.ScheduleTaskState.NotCreated && (!isChannelAlive || curChannelType != prefChannelType))
                {
                    Scheduler.ScheduleManager.Instance.CreateAndEnableScheduleTask(Constants.SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "OutChannelAliveCheck", 1, new Schedule.FsAliveCheckTaskCb());// Periodic task isServerAlive
                }
            }
            else
            {
                ErrMsg = "EXCEPTION :: Messenger.SendMessage :: MessengerDataStore not initialized";
                Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: MessengerDataStore not initialized");

            }
            return respMessage;
        }// End of Communicator

        public bool IsHttpAlive
        {
            get
            {
                bool alive = true;
                try
                {
                    // Builds a separate channel for the probe, leaving outChannel and the current
                    // protocol untouched; the null body goes out as "{}" because IsAlive is not
                    // StartUp.
                    HttpMessengerChannel chnl = GetMessengerChannel(Constants.MessengerChannelType.Http) as HttpMessengerChannel;
                    chnl.SendMessage(Constants.AgentToServerMsgType.IsAlive, null);
                }
                catch (Exception)
                {
                    alive = false;
                    // A failed probe moves FapDataStore.preferredName to the next address key,
                    // e.g. ServerName to ServerFQDN.
                    string next = FapDataStore.TryNext();
                    Agent.Log.Logger.Msgr.InfoFormat("Trying Next: {0}", next);
                }
                Agent.Log.Logger.Msgr.InfoFormat(" @@ Messenger.IsHttpAlive Check :: Alive - '{0}'", alive);
                return alive;
            }
        }
        public bool IsHttpsAlive
        {
            get
            {
                bool alive = true;
                try
                {
                    HttpsMessengerChannel chnl = GetMessengerChannel(Constants.MessengerChannelType.Https) as HttpsMessengerChannel;
                    chnl.SendMessage(Constants.AgentToServerMsgType.IsAlive, null);
                   
                }
                catch (Exception )
                {
                    alive = false;
                    string next = FapDataStore.TryNext();
                    Agent.Log.Logger.Msgr.InfoFormat("Trying Next: {0}", next);
                }
                Agent.Log.Logger.Msgr.InfoFormat(" @@ Messenger.IsHttpsAlive Check :: Alive - '{0}'", alive);
                return alive;
            }
        }
        public bool IsRpcAlive
        {
            get
            {
                bool alive = true;
                try
                {
                    // Unlike the HTTP probes, an RPC failure does not rotate the server address.
                    RpcMessengerChannel chnl = GetMessengerChannel(Constants.MessengerChannelType.Rpc) as RpcMessengerChannel;
                    chnl.SendMessage(Constants.AgentToServerMsgType.IsAlive, null);
                }
                catch (Exception)
                {
                    alive = false;
                }
                Agent.Log.Logger.Msgr.InfoFormat(" @@ Messenger.IsRpcAlive Check :: Alive - '{0}'", alive);
                return alive;
            }
        }

       

    }// End of Messenger
}//End of MS namespace
