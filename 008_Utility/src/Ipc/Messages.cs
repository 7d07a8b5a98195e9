using Constants;
using Utility.Ipc.Guids;

namespace Utility.Ipc
{
    /// <summary>
    /// Outcome of a dispatch; every value but Success is a failure.
    /// </summary>
    public enum IPCDispatchResult
    {
        Success = 0,
        // The receiver is absent or the message could not be delivered.
        SendFailure = 1,
        // The message could not be built.
        Error_OperationFailed = 2,
        Undefined = 3,
        Error = Error_OperationFailed,
        UNKNOWN_ERROR = Undefined,
        FailedUnknown = Undefined
    }
}

namespace Utility.Ipc.Guids
{
    /// <summary>
    /// Names a receiver; one receiver per name.
    /// </summary>
    public class ReceiverGuid
    {
        public ReceiverGuid(string receiverName)
        {
            Value = receiverName;
        }

        public string Value { get; private set; }
    }
}

namespace Utility.Ipc.Messages
{
    public interface IMessage
    {
        string MessageType { get; }
        ReceiverGuid SenderID { get; }
    }

    /// <summary>
    /// A notification id with a text payload; the sender picks the class by name.
    /// </summary>
    public abstract class StringMessage : IMessage
    {
        protected StringMessage(ReceiverGuid receiver, string strData, IpcNotifType notificationID)
        {
            ReceiverID = receiver;
            StrData = strData;
            NotificationID = notificationID;
            SenderID = new ReceiverGuid(Receivers.BaseReceiverImpl.OwnName);
        }

        public ReceiverGuid ReceiverID { get; private set; }
        public ReceiverGuid SenderID { get; internal set; }
        public IpcNotifType NotificationID { get; private set; }
        public string StrData { get; private set; }

        public string MessageType
        {
            get { return GetType().Name; }
        }
    }

    public class AsyncStringMessage : StringMessage
    {
        public AsyncStringMessage(ReceiverGuid receiver, string strData, IpcNotifType notificationID) : base(receiver, strData, notificationID) { }
    }

    public class SyncStringMessage : StringMessage
    {
        public SyncStringMessage(ReceiverGuid receiver, string strData, IpcNotifType notificationID) : base(receiver, strData, notificationID) { }
    }

    public class ASYNC : AsyncStringMessage
    {
        public ASYNC(ReceiverGuid receiver, string strData, IpcNotifType notificationID) : base(receiver, strData, notificationID) { }
    }

    public class REQUEST : AsyncStringMessage
    {
        public REQUEST(ReceiverGuid receiver, string strData, IpcNotifType notificationID) : base(receiver, strData, notificationID) { }
    }

    public class MESSAGE : AsyncStringMessage
    {
        public MESSAGE(ReceiverGuid receiver, string strData, IpcNotifType notificationID) : base(receiver, strData, notificationID) { }
    }

    public class CONF : AsyncStringMessage
    {
        public CONF(ReceiverGuid receiver, string strData, IpcNotifType notificationID) : base(receiver, strData, notificationID) { }
    }
}
