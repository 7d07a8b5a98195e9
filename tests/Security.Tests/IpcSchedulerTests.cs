using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Constants;
using Scheduler;
using Utility.Ipc;
using Utility.Ipc.Messages;
using Utility.Ipc.Receivers;
using Xunit;

namespace Security.Tests
{
    public class IpcSchedulerTests
    {
        [Fact]
        public void MessageSentByNameArrivesInAnotherProcess()
        {
            string name = "Peer" + Guid.NewGuid().ToString("N");
            Process peer = Process.Start(new ProcessStartInfo("mono", "IpcPeer.exe receive " + name)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            Assert.Equal("ready", TestHost.ReadLine(peer));

            Assert.Equal(IPCDispatchResult.Success, TestHost.Send(name, "{\"SessionID\":1}", IpcNotifType.NEW_UI_PROCESS, IpcMessageType.AsyncStringMessage));
            Assert.Equal(IPCDispatchResult.Success, TestHost.Send(name, "", IpcNotifType.NOTIFY_CONF_CHNG, IpcMessageType.CONF));
            Assert.Equal(IPCDispatchResult.Success, TestHost.Send(name, "bye", IpcNotifType.USB_EVENT_INCIDENT, IpcMessageType.MESSAGE));

            Assert.True(peer.WaitForExit(10000));
            Assert.Equal((int)IpcNotifType.SESSION_ID_PROCESS_ID + "|", TestHost.ReadLine(peer).Substring(0, 3));
            Assert.Equal((int)IpcNotifType.NOTIFY_CONF_CHNG + "||", TestHost.ReadLine(peer).Split('|')[0] + "||");
            Assert.EndsWith("|bye", TestHost.ReadLine(peer));
        }

        [Fact]
        public void SendToAnAbsentReceiverFailsFast()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Assert.NotEqual(IPCDispatchResult.Success, TestHost.Send("Nobody" + Guid.NewGuid().ToString("N"), "{}", IpcNotifType.NOTIFY_CONF_CHNG, IpcMessageType.CONF));
            Assert.True(watch.ElapsedMilliseconds < 3000, "took " + watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void AThrowingHandlerDoesNotStopLaterMessages()
        {
            string name = "Receiver" + Guid.NewGuid().ToString("N");
            List<string> received = new List<string>();
            BaseReceiverImpl receiver = new BaseReceiverImpl(name);
            receiver.OnReceiveIPCMessage += (sender, e) =>
            {
                string text = ((AsyncStringMessage)e.Message).StrData;
                lock (received) { received.Add(text); }
                if (text == "first")
                {
                    throw new InvalidOperationException("handler fails");
                }
            };
            try
            {
                Assert.Equal(IPCDispatchResult.Success, TestHost.Send(name, "first", IpcNotifType.DB_ACTION, IpcMessageType.ASYNC));
                Assert.Equal(IPCDispatchResult.Success, TestHost.Send(name, "second", IpcNotifType.DB_ACTION, IpcMessageType.ASYNC));
                for (int i = 0; i < 50 && received.Count < 2; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal(new[] { "first", "second" }, received);
            }
            finally
            {
                receiver.Dispose();
            }
        }

        private class SelfDeletingTask : ScheduleTaskCallback
        {
            public int Runs;

            public void TaskToExecute(int taskId, string taskName, int interval)
            {
                Interlocked.Increment(ref Runs);
                ScheduleManager.Instance.DeleteScheduleTask(taskId);
                throw new InvalidOperationException("a failing callback is only logged");
            }
        }

        [Fact]
        public void ATaskThatDeletesItselfRunsOnceAndCanBeCreatedAgain()
        {
            SelfDeletingTask task = new SelfDeletingTask();
            ScheduleManager.Instance.CreateAndEnableScheduleTask(9103, "SelfDeleting", 1, task);
            Assert.Equal(ScheduleTaskState.Enabled, ScheduleManager.Instance.GetScheduleTaskState(9103));

            for (int i = 0; i < 80 && ScheduleManager.Instance.GetScheduleTaskState(9103) != ScheduleTaskState.NotCreated; i++)
            {
                Thread.Sleep(1000);
            }
            Thread.Sleep(2000);
            Assert.Equal(1, task.Runs);
            Assert.Equal(ScheduleTaskState.NotCreated, ScheduleManager.Instance.GetScheduleTaskState(9103));

            ScheduleManager.Instance.CreateAndEnableScheduleTask(9103, "SelfDeleting", 1, task);
            Assert.Equal(ScheduleTaskState.Enabled, ScheduleManager.Instance.GetScheduleTaskState(9103));
            ScheduleManager.Instance.DeleteScheduleTask(9103);
        }
    }
}
