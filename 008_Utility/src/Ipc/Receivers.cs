using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using Constants;
using Newtonsoft.Json.Linq;
using Utility.Ipc.Guids;
using Utility.Ipc.Messages;
using Utility.Log;

namespace Utility.Ipc.Receivers
{
    public delegate void ReceiveIPCMessageEventHandler(object sender, ReceiveMessageEventArgs e);

    public class ReceiveMessageEventArgs : EventArgs
    {
        public ReceiveMessageEventArgs(IMessage message)
        {
            Message = message;
        }

        public IMessage Message { get; private set; }
    }

    /// <summary>
    /// Receives the messages sent to its name from any process. A foreground thread listens and
    /// another hands the messages to OnReceiveIPCMessage one at a time in arrival order, so the
    /// receiver keeps its process alive until it is disposed.
    /// </summary>
    public class BaseReceiverImpl : IDisposable
    {
        private static string ownName;
        private readonly string name;
        private readonly BlockingCollection<IMessage> queue = new BlockingCollection<IMessage>();
        private NamedPipeServerStream server;
        private volatile bool disposed;

        public event ReceiveIPCMessageEventHandler OnReceiveIPCMessage;

        /// <summary>
        /// The sender id of this process: its first receiver's name, else its name and id.
        /// </summary>
        internal static string OwnName
        {
            get
            {
                if (ownName != null)
                {
                    return ownName;
                }
                Process process = Process.GetCurrentProcess();
                return process.ProcessName + process.Id;
            }
        }

        public BaseReceiverImpl(string name)
        {
            this.name = name;
            if (ownName == null)
            {
                ownName = name;
            }
            // The name listens before the constructor returns, so a reply to a message sent right
            // after it is not refused.
            server = NewServer();
            new Thread(Listen) { Name = "IpcListener." + name, IsBackground = false }.Start();
            new Thread(Handle) { Name = "IpcHandler." + name, IsBackground = false }.Start();
        }

        private NamedPipeServerStream NewServer()
        {
            return new NamedPipeServerStream(Pipe.Name(name), PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        private void Listen()
        {
            while (!disposed)
            {
                try
                {
                    server.WaitForConnection();
                    // The next instance listens before this one closes, so senders are never refused.
                    NamedPipeServerStream current = server;
                    server = NewServer();
                    using (current)
                    {
                        if (disposed)
                        {
                            break;
                        }
                        JObject frame = Pipe.ReadFrame(current);
                        Type type = typeof(IMessage).Assembly.GetType("Utility.Ipc.Messages." + (string)frame["cls"]);
                        IMessage message = (IMessage)Activator.CreateInstance(type, new ReceiverGuid(name), (string)frame["data"], (IpcNotifType)(int)frame["notif"]);
                        ((StringMessage)message).SenderID = new ReceiverGuid((string)frame["sender"]);
                        queue.Add(message);
                        current.WriteByte((byte)IPCDispatchResult.Success);
                        current.Flush();
                    }
                }
                catch (Exception e)
                {
                    Logger.Common.ErrorFormat("IPC receiver {0} : {1}", name, e);
                }
            }
            server.Dispose();
        }

        private void Handle()
        {
            foreach (IMessage message in queue.GetConsumingEnumerable())
            {
                try
                {
                    ReceiveIPCMessageEventHandler handler = OnReceiveIPCMessage;
                    if (handler != null)
                    {
                        handler(this, new ReceiveMessageEventArgs(message));
                    }
                }
                catch (Exception e)
                {
                    Logger.Common.ErrorFormat("IPC handler of {0} : {1}", name, e);
                }
            }
        }

        /// <summary>
        /// Stops listening; messages already queued are still handled.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            queue.CompleteAdding();
            try
            {
                using (NamedPipeClientStream wake = new NamedPipeClientStream(".", Pipe.Name(name), PipeDirection.InOut))
                {
                    wake.Connect(1000);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
