/*
 * Defines the log levels and the logging contract of the updater; location is an optional tag
 * written beside the message.
 */
using System;

namespace TORREBEX.Log
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public enum HSLogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// 日志接口
    /// </summary>
    public interface IHsLogger
    {
        void LogInfo(string msg, string location = null);

        void LogWarn(string msg, string location = null);

        void LogError(string msg, string location = null);

        void LogException(Exception ex);

        void WriteLog(HSLogLevel level, string msg);
    }
}
