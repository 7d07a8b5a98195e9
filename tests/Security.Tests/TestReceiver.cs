using System;
using System.Collections.Generic;
using Utility.Ipc.Messages;
using Utility.Ipc.Receivers;

namespace Security.Tests
{
    /// <summary>
    /// Stands where a program's IPC receiver would and keeps what arrives.
    /// </summary>
    public class TestReceiver : IDisposable
    {
        private readonly BaseReceiverImpl receiver;
        public readonly List<AsyncStringMessage> Messages = new List<AsyncStringMessage>();

        public TestReceiver(string name)
        {
            receiver = new BaseReceiverImpl(name);
            receiver.OnReceiveIPCMessage += (sender, e) =>
            {
                lock (Messages)
                {
                    Messages.Add((AsyncStringMessage)e.Message);
                }
            };
        }

        public void Dispose()
        {
            receiver.Dispose();
        }
    }
}
