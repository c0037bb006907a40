/*
 * Blocks the caller until an async delegate finishes and returns its result, if it has one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RogerClient.Agent.Mac.Helpers
{
    public static class AsyncUtil
    {
        /// <summary>
        /// StartNew on TaskScheduler.Default runs the delegate on the thread pool, away from the
        /// caller's synchronization context, so its awaits do not need the blocked thread.
        /// GetResult rethrows the task's own exception rather than an AggregateException.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new TaskFactory(CancellationToken.None,
            TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);
        
        public static void RunSync(Func<Task> task) => _taskFactory
            .StartNew(task)
            .Unwrap()
            .GetAwaiter()
            .GetResult();

        public static TResult RunSync<TResult>(Func<Task<TResult>> task)
            => _taskFactory
                .StartNew(task)
                .Unwrap()
                .GetAwaiter()
                .GetResult();
    }
}
