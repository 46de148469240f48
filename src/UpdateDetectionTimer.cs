/*
 * Provides one process-wide watchdog: callers keep calling Restart while data arrives, and if ten
 * seconds pass without one, DetectionTimeout is raised once. All state is static and guarded by
 * one lock, so Restart, Stop and the timeout handler never run their bodies at the same time.
 */
using System;
using System.Timers;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// 断线重连定时器 - 持续读取数据超时，首次读取数据超时，断线重连，读取超时
    /// </summary>
    public class UpdateDetectionTimer
    {
        private static readonly object _sync;
        private static readonly Timer ReadDataTimer;

        static UpdateDetectionTimer()
        {
            _sync = new object();
            // The interval is 10000 ms, and AutoReset false makes each Start fire Elapsed at most
            // once instead of repeating.
            ReadDataTimer = new Timer(10000) { AutoReset = false };
            ReadDataTimer.Elapsed += OnDetectionTimeout;
        }

        public static bool IsStart
        {
            get; set;
        }
 
        public static event Action DetectionTimeout;

        public static event Action NetworkReconnection;

        public static void Restart()
        {
            lock (_sync)
            {
                // Stopping then starting again resets the countdown, so each call pushes the
                // timeout a full ten seconds later.
                if (IsStart)
                {
                    ReadDataTimer.Stop();
                    ReadDataTimer.Start();

                    return;
                }

                IsStart = true;
                ReadDataTimer.Start();
            }
        }

        /// <summary>
        /// IsStart is left true here, so the next Restart takes the stop-and-start path; both paths
        /// leave the timer running.
        /// </summary>
        public static void Stop()
        {
            lock (_sync)
            {
                ReadDataTimer.Stop();
            }
        }

        public static void OnDetectionTimeout(object source, ElapsedEventArgs e)
        {
            lock (_sync)
            {
                ReadDataTimer.Stop();
                var handler = DetectionTimeout;
                if (handler != null)
                {
                    // Subscribers run on the timer's callback thread while the lock is held, so
                    // Restart and Stop calls from other threads wait until they return.
                    handler();
                }
            }
        }
    }
}
