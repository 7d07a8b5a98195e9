using System;
using Constants;
using Utility.Ipc;
using Utility.Ipc.Dispatchers;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;
using Utility.Ipc.Receivers;

namespace IpcPeer
{
    /// <summary>
    /// A second process for the IPC tests and for trying IPC from the shell:
    ///   IpcPeer receive NAME            prints "notif|sender|text" per message; "bye" ends it
    ///   IpcPeer send NAME NOTIF TEXT    sends TEXT as an ASYNC message and prints the result
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args[0] == "send")
            {
                using (BaseDispatcherImpl dispatcher = new BaseDispatcherImpl(new ReceiverGuid(args[1])))
                {
                    IPCDispatchResult result = dispatcher.Dispatch(new ASYNC(new ReceiverGuid(args[1]), args[3], (IpcNotifType)int.Parse(args[2])));
                    Console.WriteLine(result);
                    return result == IPCDispatchResult.Success ? 0 : 1;
                }
            }
            BaseReceiverImpl receiver = new BaseReceiverImpl(args[1]);
            receiver.OnReceiveIPCMessage += (sender, e) =>
            {
                AsyncStringMessage message = (AsyncStringMessage)e.Message;
                Console.WriteLine((int)message.NotificationID + "|" + message.SenderID.Value + "|" + message.StrData);
                Console.Out.Flush();
                if (message.StrData == "bye")
                {
                    receiver.Dispose();
                }
            };
            Console.WriteLine("ready");
            Console.Out.Flush();
            return 0;
        }
    }
}
