/*
 * Thin static wrappers over the .NET thread pool: one caps worker and I/O completion-port threads
 * (defaults 1000 and 8), the other queues an object-taking delegate with its state.
 */
using System;
using System.Threading;

namespace TORREBEX.WPF.Update
{
    public class ThreadPoolHelper
    {
        public static bool SetMaxThreads(int workerThreads = 1000, int completionPortThreads = 8)
        {
            return ThreadPool.SetMaxThreads(workerThreads, completionPortThreads);
        }
        #region 线程池
        /// <summary>
        /// 线程池
        /// </summary>
        public static void QueueUserWorkItem(Action<object> action, object state)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(action.Invoke), state);
        }
        #endregion
    }
}
