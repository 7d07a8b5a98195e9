/*
 * Keeps one process-wide messenger that forwards agent-to-server messages over the current
 * MessengerChannel, and switches from HTTP or HTTPS to RPC when a send fails with a network
 * exception. SetChannel must run before sending, because it installs the channel and records the
 * preferred protocol. SendMessage then uses whichever channel is current, tries again once after a
 * network exception, and marks the channel dead after any failure. The preferred and current types
 * are kept apart so that an out-channel alive-check task is scheduled while the messenger is dead
 * or running on a fallback protocol. The IsHttpAlive, IsHttpsAlive and IsRpcAlive probes test
 * reachability with a throwaway channel.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BravaTix.Common;

using BravaTix.Log;

using Scheduler;
using BravaTix.Schedule;


namespace BravaTix.Communication
{
    /// <summary>
    /// Singleton class
    /// Routes messages to the management server through the current channel
    /// </summary>
    public sealed class Messenger
    {
        /// <summary>
        /// Volatile so that the unlocked first check in Out reads a fully published instance
        /// written by another thread.
        /// </summary>
        private static volatile Messenger outInstance;
        /// <summary>
        /// Lock object that guards only the creation of outInstance in Out.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Null until SetChannel runs. It is replaced by a new instance whenever the channel type
        /// changes, which is why SendMessage copies it to a local before each attempt.
        /// </summary>
        private MessengerChannel outChannel; // MessengerChannel instance which provide communication method
        /// <summary>
        /// Set only by SetChannel and left alone by Fallback, so it records which protocol the
        /// messenger should get back to.
        /// </summary>
        private Constants.MessengerChannelType prefChannelType;
        /// <summary>
        /// Type of outChannel. It differs from prefChannelType once Fallback has switched to RPC.
        /// </summary>
        private Constants.MessengerChannelType curChannelType;

        /// <summary>
        /// Fallback switches channels only while this is true. The constructor sets it true.
        /// </summary>
        private bool canFallback;
        /// <summary>
        /// Read by SendMessage before any send. It is cleared after every failed attempt and set
        /// again whenever a channel is installed.
        /// </summary>
        private volatile bool isChannelAlive;

        /// <summary>
        /// Reset to null at the start of each send attempt and filled with the exception text on
        /// failure. After SendMessage returns null, a caller can read why here.
        /// </summary>
        public string ErrMsg { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        private Messenger()
        {
            // Both flags start true, but SetChannel must still be called before sending so that
            // outChannel exists.
            canFallback = true;
            IsChannelAlive = true;
        }

        /// <summary>
        /// Messenger direction
        /// </summary>
        public static Messenger Out
        {
            get
            {
                // Double-checked locking: the lock is taken only while no instance exists yet.
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again inside the lock, because another thread may have created
                        // the instance between the first check and acquiring the lock.
                        if (outInstance == null)
                            outInstance = new Messenger();
                    }
                }
                return outInstance;
            }
        }

        /// <summary>
        /// Status of Out-Channel, True : channel on, False : channel shutdown
        /// </summary>
        public bool IsChannelAlive
        {
            get { return isChannelAlive; }
            set { isChannelAlive = value; }
        }

        public Constants.MessengerChannelType PrefChannelType
        {
            get { return prefChannelType; }
        }

        /// <summary>
        /// fall back to allowed lower protocol
        /// </summary>
        private void Fallback()
        {
            // Only HTTP and HTTPS step down, and only to RPC. When the current channel is already
            // RPC, nothing changes.
            if (canFallback)
            {
                Logger.Endpoint.ErrorFormat("Server communication protocol fallbacking...");

                if (curChannelType == Constants.MessengerChannelType.Https ||
                    curChannelType == Constants.MessengerChannelType.Http)
                {
                    SetCurChannel(Constants.MessengerChannelType.Rpc);
                }
            }
        }


        /// <summary>
        /// get the messenger channle according protocol
        /// </summary>
        private MessengerChannel GetMessengerChannel(Constants.MessengerChannelType channelType)
        {
            // Returns null for any type other than Rpc, Http or Https. Each call builds a new
            // channel, so the channel reads the server settings from FapDataStore as they stand at
            // that moment.
            MessengerChannel messengerChannel = null;

            if (channelType == Constants.MessengerChannelType.Rpc)
            {
                messengerChannel = new RpcMessengerChannel();
            }
            else if (channelType == Constants.MessengerChannelType.Http)
            {
                messengerChannel = new HttpMessengerChannel();
            }
            else if (channelType == Constants.MessengerChannelType.Https)
            {
                messengerChannel = new HttpsMessengerChannel();
            }
            return messengerChannel;
        }


        /// <summary>
        /// set out-channel type
        /// </summary>
        public void SetChannel(Constants.MessengerChannelType _outChannelType)
        {
            // Setting both types here makes the current channel count as preferred, so no alive
            // check is scheduled just for running on a fallback.
            prefChannelType = _outChannelType;
            curChannelType = _outChannelType;
            outChannel = GetMessengerChannel(curChannelType);

            // Revives a messenger that an earlier failed send marked dead.
            isChannelAlive = true;

            Logger.Endpoint.InfoFormat("Messenger.SetOutChannel :: Server communication protocol : {0}",
                                           outChannel.ProtocolName);
        }

        /// <summary>
        /// Called only from Fallback. It changes the current channel but keeps prefChannelType, so
        /// SendMessage keeps seeing the mismatch and schedules the alive check.
        /// </summary>
        private void SetCurChannel(Constants.MessengerChannelType _outChannelType)
        {
            curChannelType = _outChannelType;
            outChannel = GetMessengerChannel(curChannelType);

            IsChannelAlive = true;

            Logger.Endpoint.InfoFormat("Messenger.SetOutChannel :: Server communication protocol : {0}",
                                           outChannel.ProtocolName);
        }
        /// <summary>
        /// Routed out-message to destination channel
        /// </summary>
        public string SendMessage(Constants.AgentToServerMsgType msgType, string message)
        {
            // Stays null when the send is skipped or every attempt throws.
            string response = null;

            // The send is attempted only when server info is initialised and the channel is not
            // marked dead. Otherwise the method just logs and returns null.
            if (FapDataStore.IsServerInfoInitialized() && IsChannelAlive)
            {
                

                MessengerChannel channel;
                bool retryFlag = false;
                // Trace: the first WebException flips retryFlag from false to true and falls back
                // to RPC, so the loop runs again. A second network exception flips it back to
                // false and ends the loop, so there are at most two attempts. A success sets it
                // false.
                do
                {
                    ErrMsg = null;
                    // Local copy, because Fallback inside the catch blocks replaces outChannel
                    // with a new channel.
                    channel = outChannel;
                    try
                    {
                        response = channel.SendMessage(msgType, message);
                        retryFlag = false;
                    }                    
                    catch (WebException we)
                    {
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage :: " + we.Message;
                        Logger.Endpoint.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: {0}", we.Message);                       
                        Fallback();

                        // Set after Fallback, which had just set it true through SetCurChannel.
                        // The channel therefore ends up marked dead even after switching, and
                        // later SendMessage calls are refused until something sets it true again.
                        IsChannelAlive = false;
                        retryFlag = !retryFlag;
                    }
                    catch (SocketException se)
                    {
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage ::  " + se.Message;
                        Logger.Endpoint.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: {0}", se.Message);
                        Fallback();

                        IsChannelAlive = false;
                        retryFlag = !retryFlag;
                    }
                    catch (Exception e)
                    {
                        // Any other exception ends the loop at once, without fallback or a second
                        // attempt.
                        ErrMsg = "EXCEPTION :: Messenger.SendMessage :: " + e.Message;
                        Logger.Endpoint.ErrorFormat("EXCEPTION :: Messenger.SendMessage ::  {0}", e.Message);

                        IsChannelAlive = false;
                        retryFlag = false;
                    }
                } while (retryFlag);

                //service alive check retry timer
                if (ScheduleManager.Instance.GetScheduleTaskState(BravaTix.Schedule.Constants.BackgroundTaskType.BackgroundTaskType_OutChannelAliveCheck)
                            == ScheduleTaskState.Undefined
                        && (!isChannelAlive || curChannelType != prefChannelType))
                {                   
                    // The task is created only when none exists yet (state Undefined), and only
                    // while the channel is dead or differs from the preferred one. The 1 and the
                    // FsAliveCheckTaskCb callback are passed as they stand.
                    ScheduleManager.Instance.CreateAndEnableScheduleTask(BravaTix.Schedule.Constants.BackgroundTaskType.BackgroundTaskType_OutChannelAliveCheck,
                                                                "OutChannelAliveCheck",
                                                                1,
                                                                new FsAliveCheckTaskCb());
                }
            }
            else
            {
                // No send is attempted and no alive-check task is created on this path.
                Logger.Endpoint.ErrorFormat("EXCEPTION :: Messenger.SendMessage :: MessengerDataStore not initialized");
            }

            return response;
        }

        /// <summary>
        /// check Server alive
        /// </summary>
        public bool IsHttpAlive
        {
            get
            {
                bool channelAlive = true;
                try
                {
                    // Uses a throwaway HTTP channel with a null body, so the probe never touches
                    // outChannel, curChannelType or IsChannelAlive.
                    GetMessengerChannel(Constants.MessengerChannelType.Http).SendMessage(Constants.AgentToServerMsgType.AgentServerInfo, null);
                }
                catch (Exception)
                {
                    channelAlive = false;
                    // On any failure, FapDataStore.TryNext is called and its returned string is
                    // logged.
                    string nameResult = FapDataStore.TryNext();
                    Logger.Endpoint.ErrorFormat("Trying Next: {0}",nameResult);
                }
                Logger.Endpoint.InfoFormat(" @@ Messenger.IsHttpAlive Check :: Alive - '{0}'", channelAlive);
                return channelAlive;
            }
        }

        public bool IsHttpsAlive
        {
            get
            {
                bool channelAlive = true;
                try
                {
                    // Same probe as IsHttpAlive but over HTTPS. A failure also calls
                    // FapDataStore.TryNext.
                    GetMessengerChannel(Constants.MessengerChannelType.Https).SendMessage(Constants.AgentToServerMsgType.AgentServerInfo, null);
                }
                catch (Exception)
                {
                    channelAlive = false;
                    string nameResult = FapDataStore.TryNext();
                    Logger.Endpoint.InfoFormat("Trying Next: {0}", nameResult);
                }
                Logger.Endpoint.InfoFormat(" @@ Messenger.IsHttpsAlive Check :: Alive - '{0}'", channelAlive);
                return channelAlive;
            }
        }

        public bool IsRpcAlive
        {
            get
            {
                bool channelAlive = true;
                try
                {
                    // Unlike the web probes, a failure here does not call FapDataStore.TryNext.
                    GetMessengerChannel(Constants.MessengerChannelType.Rpc).SendMessage(Constants.AgentToServerMsgType.AgentServerInfo, null);
                }
                catch (Exception)
                {
                    channelAlive = false;

                }
                Logger.Endpoint.InfoFormat(" @@ Messenger.IsRpcAlive Check :: Alive - '{0}'", channelAlive);
                return channelAlive;
            }
        }
    }
}
