using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Task helpers: work on single-threaded apartment threads, fire-and-forget, bounded parallelism.
    /// </summary>
    public static class TaskUtilities
    {
        /// <summary>
        /// Runs the function on a new STA thread.
        /// </summary>
        public static Task<T> StartSTAThreadTask<T>(Func<T> func) => WindowsUtilities.DoModelessAsync(func);

        /// <summary>
        /// Runs the action on a new STA thread.
        /// </summary>
        public static Task StartSTAThreadTask(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            return StartSTAThreadTask(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Runs the function at once on the calling thread if it is an STA thread, else on a new STA thread.
        /// </summary>
        public static Task<T> EnsureSTAThreadTask<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                return StartSTAThreadTask(func);

            try
            {
                return Task.FromResult(func());
            }
            catch (Exception e)
            {
                var tcs = new TaskCompletionSource<T>();
                tcs.SetException(e);
                return tcs.Task;
            }
        }

        /// <summary>
        /// Runs the action at once on the calling thread if it is an STA thread, else on a new STA thread.
        /// </summary>
        public static Task EnsureSTAThreadTask(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            return EnsureSTAThreadTask(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Lets the task run unobserved; its exceptions of the given types (or of any type when none is given) are observed and dropped.
        /// </summary>
        public static void Forget(this Task task, params Type[] ignoredExceptionTypes)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            task.ContinueWith(t =>
            {
                var exceptions = t.Exception.Flatten().InnerExceptions;
                if (ignoredExceptionTypes == null || ignoredExceptionTypes.Length == 0 ||
                    exceptions.All(e => ignoredExceptionTypes.Any(type => type.IsInstanceOfType(e))))
                    return;

                throw t.Exception;
            }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Runs the function for every item, with at most <paramref name="maximumParallelism"/> running at once (no limit when 0 or less).
        /// Completes when all have completed.
        /// </summary>
        public static async Task RunTasksInParallel<T>(this IEnumerable<T> items, Func<T, CancellationToken, Task> func, CancellationToken cancellationToken, int maximumParallelism)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            if (func == null)
                throw new ArgumentNullException(nameof(func));

            if (maximumParallelism <= 0)
            {
                await Task.WhenAll(items.Select(i => func(i, cancellationToken))).ConfigureAwait(false);
                return;
            }

            using (var semaphore = new SemaphoreSlim(maximumParallelism))
            {
                async Task RunAndRelease(T item)
                {
                    try
                    {
                        await func(item, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }

                var tasks = new List<Task>();
                foreach (var item in items)
                {
                    await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                    tasks.Add(RunAndRelease(item));
                }
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
        }
    }
}
