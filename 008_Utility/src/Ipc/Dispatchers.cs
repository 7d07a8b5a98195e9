using System;
using System.IO.Pipes;
using Newtonsoft.Json.Linq;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;
using Utility.Log;

namespace Utility.Ipc.Dispatchers
{
    /// <summary>
    /// Sends messages to one receiver. A receiver that does not answer within a second fails the
    /// send.
    /// </summary>
    public class BaseDispatcherImpl : IDisposable
    {
        private const int ConnectTimeoutMs = 1000;
        private readonly ReceiverGuid receiver;

        public BaseDispatcherImpl(ReceiverGuid receiver)
        {
            this.receiver = receiver;
        }

        public IPCDispatchResult Dispatch(IMessage message)
        {
            JObject frame = new JObject();
            frame["cls"] = message.MessageType;
            frame["sender"] = message.SenderID.Value;
            StringMessage stringMessage = message as StringMessage;
            if (stringMessage == null)
            {
                return IPCDispatchResult.Error_OperationFailed;
            }
            frame["notif"] = (int)stringMessage.NotificationID;
            frame["data"] = stringMessage.StrData;
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", Pipe.Name(receiver.Value), PipeDirection.InOut))
                {
                    client.Connect(ConnectTimeoutMs);
                    Pipe.WriteFrame(client, frame);
                    return client.ReadByte() == (int)IPCDispatchResult.Success ? IPCDispatchResult.Success : IPCDispatchResult.SendFailure;
                }
            }
            catch (Exception e)
            {
                Logger.Common.InfoFormat("IPC send to {0} failed : {1}", receiver.Value, e.Message);
                return IPCDispatchResult.SendFailure;
            }
        }

        public void Dispose()
        {
        }
    }
}
