using System;
using System.Collections.Generic;
using System.Threading;
using Utility.Log;

namespace Scheduler
{
    public interface ScheduleTaskCallback
    {
        void TaskToExecute(int taskId, string taskName, int interval);
    }

    public enum ScheduleTaskState
    {
        // The task does not exist: never created, or deleted.
        NotCreated = 0,
        Undefined = NotCreated,
        INVALID_TASK = NotCreated,
        NONE = NotCreated,
        Enabled = 1,
        Running = 2
    }

    /// <summary>
    /// Runs each task every interval minutes, the first time one interval after it is created. A
    /// foreground thread keeps time, so tasks run whether or not Start was called and keep the
    /// process alive; each run happens on a pool thread, and a task's runs never overlap. A
    /// callback may create or delete tasks, its own included; one that throws is logged and keeps
    /// its schedule.
    /// </summary>
    public class ScheduleManager
    {
        private class ScheduledTask
        {
            public int Id;
            public string Name;
            public int Interval;
            public ScheduleTaskCallback Callback;
            public DateTime NextRun;
            public bool Running;
        }

        private static readonly ScheduleManager instance = new ScheduleManager();
        private readonly Dictionary<int, ScheduledTask> tasks = new Dictionary<int, ScheduledTask>();
        private Thread timer;

        public static ScheduleManager Instance
        {
            get { return instance; }
        }

        public void Start()
        {
            lock (tasks)
            {
                if (timer == null)
                {
                    timer = new Thread(Tick) { Name = "ScheduleManager", IsBackground = false };
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Creates the task, replacing one with the same id.
        /// </summary>
        public bool CreateAndEnableScheduleTask(int taskId, string taskName, int intervalMinutes, ScheduleTaskCallback callback)
        {
            lock (tasks)
            {
                tasks[taskId] = new ScheduledTask { Id = taskId, Name = taskName, Interval = intervalMinutes, Callback = callback, NextRun = DateTime.UtcNow.AddMinutes(intervalMinutes) };
            }
            Logger.Common.InfoFormat("Schedule task {0} '{1}' created, every {2} mins", taskId, taskName, intervalMinutes);
            Start();
            return true;
        }

        public void DeleteScheduleTask(int taskId)
        {
            lock (tasks)
            {
                tasks.Remove(taskId);
            }
        }

        public ScheduleTaskState GetScheduleTaskState(int taskId)
        {
            lock (tasks)
            {
                ScheduledTask task;
                if (!tasks.TryGetValue(taskId, out task))
                {
                    return ScheduleTaskState.NotCreated;
                }
                return task.Running ? ScheduleTaskState.Running : ScheduleTaskState.Enabled;
            }
        }

        private void Tick()
        {
            while (true)
            {
                Thread.Sleep(1000);
                List<ScheduledTask> due = new List<ScheduledTask>();
                lock (tasks)
                {
                    foreach (ScheduledTask task in tasks.Values)
                    {
                        if (!task.Running && DateTime.UtcNow >= task.NextRun)
                        {
                            task.Running = true;
                            due.Add(task);
                        }
                    }
                }
                foreach (ScheduledTask task in due)
                {
                    ThreadPool.QueueUserWorkItem(Run, task);
                }
            }
        }

        private void Run(object state)
        {
            ScheduledTask task = (ScheduledTask)state;
            try
            {
                task.Callback.TaskToExecute(task.Id, task.Name, task.Interval);
            }
            catch (Exception e)
            {
                Logger.Common.ErrorFormat("Schedule task {0} '{1}' failed : {2}", task.Id, task.Name, e);
            }
            finally
            {
                lock (tasks)
                {
                    task.NextRun = DateTime.UtcNow.AddMinutes(task.Interval);
                    task.Running = false;
                }
            }
        }
    }
}
