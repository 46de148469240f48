/*
 * Runs callbacks on a fixed set of ten reusable threads. QueueUserWorkItem holds a lock on the
 * shared list for its whole run. It creates the list on first use, then gives the callback to the
 * first slot that has never had a thread or whose thread is suspended. If no slot is free it polls
 * every 500 ms until timeOut milliseconds have passed, then returns false. Each MyThread runs its
 * callback, logs any exception, suspends itself, and loops to the newly stored callback when
 * resumed.
 */
using System.Collections;
using System.Threading;

namespace TORREBEX.WPF.Update
{
    public class ThreadManager
    {
        static ArrayList threadList = new ArrayList();

        private ThreadManager() { }

        /// <summary>
        /// 从线程池中获取线程执行指定任务。<br/>
        /// 如果线程池中不存在可用的线程并且线程池尚未达到最大大小限制，则创建一个新线程。<br/>
        /// 如果线程池尚未达到达到最大限制，并且尚未达到最大超时时间，则等待线程的返回<br/>
        /// 如果线程池到了最大超时时间或者线程池中线程已经达到最大限制，则方法返回false
        /// </summary>
        /// <param name="waitCallback">用来执行的方法。</param>
        /// <param name="obj">会被用来执行上一个参数的参数。</param>
        /// <param name="timeOut">该方法的有超时时间，超过该时间直接返回false。</param>
        /// <returns>如果成功执行了上面两个参数的函数则返回true，失败则返回false。</returns>
        public static bool QueueUserWorkItem(WaitCallback waitCallback, object obj, int timeOut)
        {
            lock (threadList)
            {
                if (threadList.Count == 0)
                {
                    InitThreadList();
                }
                // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds. A timeOut of
                // 2000 allows about four polls.
                long startDate = System.DateTime.Now.Ticks;
                do
                {
                    foreach (MyThread mt in threadList)
                    {
                        if (mt.T == null)
                        {
                            mt.Start(waitCallback, obj, false);
                            return true;
                        }
                        else if ((mt.T.ThreadState & ThreadState.Suspended) == ThreadState.Suspended)
                        {
                            mt.Start(waitCallback, obj, true);
                            return true;
                        }
                    }
                    Monitor.PulseAll(threadList);
                    // The sleep happens inside the lock, so other callers block until this call
                    // finds a slot or times out.
                    Thread.Sleep(500);
                }
                while ((System.DateTime.Now.Ticks - startDate) / 10000 < timeOut);
            }

            return false;
        }

        private static void InitThreadList()
        {
            // The pool size is fixed at ten; the loop never adds more slots.
            for (int i = 0; i < 10; i++)
            {
                MyThread mt = new MyThread();
                threadList.Add(mt);
            }
        }
    }

    class MyThread
    {
        System.Threading.WaitCallback w;
        object o;

        public System.Threading.Thread T { get; private set; }

        public MyThread() { }

        public void Start(System.Threading.WaitCallback w, object o, bool isSuspend)
        {
            // The callback and argument are stored before Resume, so the resumed loop invokes the
            // new work, not the previous one.
            this.w = w;
            this.o = o;
            if (isSuspend)
            {
                this.T.Resume();
            }
            else
            {
                this.T = new System.Threading.Thread(new System.Threading.ThreadStart(this.ThreadProc));
                this.T.IsBackground = true;
                this.T.Start();
            }
        }

        void ThreadProc()
        {
            while (true)
            {
                try
                {
                    this.w(this.o);
                }
                catch (System.Exception ex)
                {
                    TORREBEX.Log.LogHelper.LogUpgrade.LogException(ex);
                }
                // The thread parks here after each callback. Resume continues at the top of the
                // while loop.
                this.T.Suspend();
            }

        }
    }
}
