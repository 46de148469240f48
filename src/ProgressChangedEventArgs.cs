/*
 * Carries a download progress snapshot from the updater to its subscribers: which file is being
 * downloaded, a byte figure for that file and one for the whole file list, plus an optional error
 * text. The constructor only copies its four arguments into settable properties and checks none of
 * them.
 */
using System;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// 下载进度数据改变事件相关参数
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(int currentFileId, long oneFileProcess, long allFileProcess, string errorInfo = null)
        {
            CurrentFileId   = currentFileId;
            OneFileProcess  = oneFileProcess;
            AllFileProcess  = allFileProcess;
            // errorInfo defaults to null, so ordinary progress reports carry no error text and
            // only failed file writes need to pass one.
            ErrorInfo       = errorInfo;
        }

        /// <summary>
        /// 当前正在下载的文件编号
        /// </summary>
        public int CurrentFileId { get; set; }

        /// <summary>
        /// 当前下载的文件一共有多少字节
        /// </summary>
        public long OneFileProcess { get; set; }

        /// <summary>
        /// 下载的文件列表一共有多少字节
        /// </summary>
        public long AllFileProcess { get; set; }

        /// <summary>
        /// 文件写入异常错误信息 - 异常发生时附带文件写入失败异常信息
        /// </summary>
        public string ErrorInfo { get; set; }
    }
}
