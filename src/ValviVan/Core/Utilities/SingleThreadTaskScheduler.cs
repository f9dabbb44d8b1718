using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Runs its tasks one at a time, in queue order, on one dedicated background thread.
    /// </summary>
    public class SingleThreadTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        private readonly Thread _thread;

        public SingleThreadTaskScheduler(string threadName = null)
        {
            _thread = new Thread(Run) { IsBackground = true, Name = threadName };
            _thread.Start();
        }

        public override int MaximumConcurrencyLevel => 1;

        private void Run()
        {
            foreach (var task in _tasks.GetConsumingEnumerable())
            {
                TryExecuteTask(task);
            }
        }

        protected override void QueueTask(Task task) => _tasks.Add(task);

        // Inlining would break the queue order.
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

        protected override IEnumerable<Task> GetScheduledTasks() => _tasks.ToArray();

        /// <summary>
        /// Lets the queued tasks finish, then ends the thread.
        /// </summary>
        public void Dispose()
        {
            if (_tasks.IsAddingCompleted)
                return;

            _tasks.CompleteAdding();
            if (Thread.CurrentThread != _thread)
            {
                _thread.Join();
                _tasks.Dispose();
            }
        }
    }
}
