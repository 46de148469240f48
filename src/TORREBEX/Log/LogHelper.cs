/*
 * Provides one shared file logger for the upgrade log. Every call builds a line with a millisecond
 * timestamp, the level, the location and the message. It then appends the line under a lock to a
 * per-day file named from the logger name plus the current yyyyMMdd date, inside a Log folder
 * under the program directory.
 */
using System;
using System.IO;

namespace TORREBEX.Log
{
    /// <summary>
    /// 日志帮助类：日志写入程序目录下的 Log 文件夹
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// 自动更新日志
        /// </summary>
        public static readonly IHsLogger LogUpgrade = new FileLogger("Upgrade");

        /// <summary>
        /// Routes every IHsLogger method to Write; LogException logs the full ex.ToString(), using
        /// the failing method's name as the location.
        /// </summary>
        private class FileLogger : IHsLogger
        {
            /// <summary>
            /// The lock is static, so all FileLogger instances share it and appends from different
            /// threads in this process do not interleave.
            /// </summary>
            private static readonly object _sync = new object();
            private readonly string _name;

            public FileLogger(string name)
            {
                _name = name;
            }

            public void LogInfo(string msg, string location = null) => Write(HSLogLevel.Info, msg, location);

            public void LogWarn(string msg, string location = null) => Write(HSLogLevel.Warn, msg, location);

            public void LogError(string msg, string location = null) => Write(HSLogLevel.Error, msg, location);

            public void LogException(Exception ex) => Write(HSLogLevel.Error, ex.ToString(), ex.TargetSite?.Name);

            public void WriteLog(HSLogLevel level, string msg) => Write(level, msg, null);

            private void Write(HSLogLevel level, string msg, string location)
            {
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                // A null location formats as empty text, which leaves two spaces between the level
                // and the message.
                var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}{4}", DateTime.Now, level, location, msg, Environment.NewLine);
                lock (_sync)
                {
                    // An IOException, such as a locked file, is swallowed and the line is lost;
                    // other exceptions, such as UnauthorizedAccessException, still reach the
                    // caller.
                    try
                    {
                        Directory.CreateDirectory(dir);
                        File.AppendAllText(Path.Combine(dir, _name + DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }
}
