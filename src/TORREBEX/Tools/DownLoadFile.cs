/*
 * Downloads queued files with resumable HTTP requests on a few worker threads and reports progress
 * through doSendMsg. Callers queue items with AddDown and then call StartDown, and each worker
 * drains the shared queue until it is empty. A file is written to a .download file beside its
 * target. A partial download resumes with a Range request, and the target is replaced only after
 * the whole body was read. Each message carries the item id, the stage and a percentage, and is
 * raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using TORREBEX.WPF.Update;

namespace TORREBEX.Tools
{
    public enum DownStatus
    {
        Start,
        GetLength,
        DownLoad,
        End,
        Error
    }

    /// <summary>
    /// 下载消息
    /// </summary>
    public class DownMsg
    {
        public int Id { get; set; }

        public DownStatus Tag { get; set; }

        /// <summary>
        /// 进度（百分比）
        /// </summary>
        public double Progress { get; set; }
    }

    /// <summary>
    /// 断点续传的后台下载：先写到文件旁的临时文件，未下完的临时文件用HTTP Range续传，下完后替换原文件
    /// </summary>
    public class DownLoadFile
    {
        public delegate void dlgSendMsg(DownMsg msg);

        public event dlgSendMsg doSendMsg;

        private const string TempPostfix = ".download";

        /// <summary>
        /// The queue is shared by all workers, and every access locks on the queue itself.
        /// </summary>
        private readonly Queue<DownItem> _items = new Queue<DownItem>();

        private class DownItem
        {
            public string Url;
            public string Folder;
            public int Id;
            public string FileName;
        }

        public void AddDown(string url, string folder, int id, string fileName)
        {
            lock (_items)
            {
                _items.Enqueue(new DownItem { Url = url, Folder = folder, Id = id, FileName = fileName });
            }
        }

        /// <summary>
        /// 同时下载 threadCount 个文件
        /// </summary>
        public void StartDown(int threadCount)
        {
            for (int i = 0; i < threadCount; i++)
            {
                // Each work item runs DownNext, so threadCount is the number of concurrent
                // downloads. Items added after the workers have drained the queue are not fetched
                // until StartDown is called again.
                ThreadManager.QueueUserWorkItem(o => DownNext(), null, 2000);
            }
        }

        private void DownNext()
        {
            while (true)
            {
                DownItem item;
                // Only the dequeue is inside the lock; the download itself runs outside it, so
                // workers fetch in parallel.
                lock (_items)
                {
                    if (_items.Count == 0)
                        return;
                    item = _items.Dequeue();
                }
                Down(item);
            }
        }

        private void Down(DownItem item)
        {
            SendMsg(item.Id, DownStatus.Start, 0);
            var path = Path.Combine(item.Folder, item.FileName);
            var tempPath = path + TempPostfix;
            try
            {
                // The length of a leftover temp file is the resume offset; for example, 4000 bytes
                // on disk requests the range from byte 4000 onward.
                long received = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;
                var request = (HttpWebRequest)WebRequest.Create(item.Url);
                if (received > 0)
                    request.AddRange(received);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // A server that ignores the range answers with the full body, so the offset
                    // drops to 0 and the temp file is recreated instead of appended to.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                        received = 0;
                    // A partial response's ContentLength is the remaining bytes, so total is the
                    // full size; 4000 + 6000 gives 10000, and the first message reports 40.
                    // Math.Max avoids dividing by zero on an empty file.
                    long total = received + response.ContentLength;
                    SendMsg(item.Id, DownStatus.GetLength, 100.0 * received / Math.Max(total, 1));
                    using (var input = response.GetResponseStream())
                    using (var output = new FileStream(tempPath, received > 0 ? FileMode.Append : FileMode.Create))
                    {
                        var buffer = new byte[8192];
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, count);
                            received += count;
                            SendMsg(item.Id, DownStatus.DownLoad, 100.0 * received / Math.Max(total, 1));
                        }
                    }
                }
                // The target is deleted first because File.Move does not overwrite; deleting a
                // missing target does nothing.
                File.Delete(path);
                File.Move(tempPath, path);
                SendMsg(item.Id, DownStatus.End, 100);
            }
            catch (Exception)
            {
                SendMsg(item.Id, DownStatus.Error, 0);
            }
        }

        private void SendMsg(int id, DownStatus tag, double progress)
        {
            // Handlers run on the download thread, and with no subscriber the message is dropped.
            doSendMsg?.Invoke(new DownMsg { Id = id, Tag = tag, Progress = progress });
        }
    }
}
