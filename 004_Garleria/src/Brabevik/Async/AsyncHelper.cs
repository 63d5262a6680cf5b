using System;
using System.Threading.Tasks;

namespace Brabevik.Async
{
    public static class AsyncHelper
    {
        public static IAsyncResult BeginExecute(Action action)
        {
            // No callback, and a pool thread rather than a thread of its own.
            return BeginExecute(action, null, false);
        }

        /// <summary>
        /// Runs the action on a pool thread, or on a thread of its own when longRunning, then
        /// calls the callback with the result that EndExecute takes.
        /// </summary>
        public static IAsyncResult BeginExecute(Action action, AsyncCallback callback, bool longRunning)
        {
            // LongRunning asks for a dedicated thread rather than a pool thread.
            var task = Task.Factory.StartNew(action, longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.None);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        /// <summary>
        /// Waits for the action and rethrows its exception.
        /// </summary>
        public static void EndExecute(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }
    }
}
