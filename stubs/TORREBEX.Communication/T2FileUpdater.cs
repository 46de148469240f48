// Stand-in for the T2 file updater of TORREBEX.Communication. The served folder plays the T2
// server: files there that are missing or differ under ScanPath form LastUpdateFilelist, the
// names in its delete list file form LastDeleteFilelist, and UpdateFile copies files into
// SavePath + filterdir on a worker thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TORREBEX.Communication
{
    public delegate void OnRecvFileListEventHandler(object sender, List<T2UpdateFileInfo> filelist);

    public delegate void OnProgressChangeEventHandler(int oneFileProgress, int allFileProgress, string errorInfo);

    public delegate void OnCanceldEventHandler();

    public class T2UpdateFileInfo
    {
        public enum FileStatus { Normal, New }

        public int FileId { get; set; }
        public string FileName { get; set; }
        /// <summary>Folder relative to the working folder, as "bin\" or "".</summary>
        public string SubPath { get; set; }
        public long FileSize { get; set; }
        public FileStatus Status { get; set; }

        public T2UpdateFileInfo Clone()
        {
            return (T2UpdateFileInfo)MemberwiseClone();
        }
    }

    public class T2FileUpdater
    {
        private const int ErrorSourceMissing = -2;
        private const int ErrorCopyFailed = -3;
        private readonly string _serverPath;
        private readonly string _filterDir;

        public T2FileUpdater(string serverPath, string scanPath, string savePath, string filterDir, string deleteListName)
        {
            _serverPath = serverPath;
            _filterDir = filterDir ?? "";
            ScanPath = scanPath;
            SavePath = savePath;
            LastUpdateFilelist = new List<T2UpdateFileInfo>();
            LastDeleteFilelist = new List<T2UpdateFileInfo>();
            string deleteList = string.IsNullOrEmpty(deleteListName) ? null : Path.Combine(serverPath, deleteListName);
            foreach (var file in Directory.GetFiles(serverPath, "*", SearchOption.AllDirectories).OrderBy(f => f))
            {
                if (deleteList != null && Path.GetFullPath(file) == Path.GetFullPath(deleteList))
                    continue;
                string relative = file.Substring(serverPath.TrimEnd('/', '\\').Length + 1).Replace('/', '\\');
                string local = Path.Combine(ScanPath, relative);
                if (File.Exists(local) && File.ReadAllBytes(local).SequenceEqual(File.ReadAllBytes(file)))
                    continue;
                LastUpdateFilelist.Add(NewInfo(relative, new FileInfo(file).Length, File.Exists(local) ? T2UpdateFileInfo.FileStatus.Normal : T2UpdateFileInfo.FileStatus.New));
            }
            if (deleteList != null && File.Exists(deleteList))
            {
                foreach (var line in File.ReadAllLines(deleteList).Where(l => l.Trim().Length > 0))
                    LastDeleteFilelist.Add(NewInfo(line.Trim(), 0, T2UpdateFileInfo.FileStatus.Normal));
            }
        }

        public string ScanPath { get; }
        public string SavePath { get; }
        public List<T2UpdateFileInfo> LastUpdateFilelist { get; }
        public List<T2UpdateFileInfo> LastDeleteFilelist { get; }

        /// <summary>The server pushes the current list to each new subscriber.</summary>
        public event OnRecvFileListEventHandler OnReceiveFileList
        {
            add { value(this, LastUpdateFilelist); }
            remove { }
        }

        public event OnProgressChangeEventHandler OnProgressChange;

        public event OnCanceldEventHandler OnCanceld;

        /// <summary>Copies the files on a worker thread; overall progress is 100 only when every file was copied.</summary>
        public void UpdateFile(List<T2UpdateFileInfo> filelist)
        {
            if (filelist == null)
                throw new T2FileUpdateException(-1, "no file list");
            var files = filelist.Select(f => f.Clone()).ToList();
            new Thread(() =>
            {
                int copied = 0;
                foreach (var file in files)
                {
                    string source = Path.Combine(_serverPath, file.SubPath + file.FileName);
                    string target = Path.Combine(SavePath, _filterDir, file.SubPath + file.FileName);
                    if (!File.Exists(source))
                    {
                        OnProgressChange?.Invoke(ErrorSourceMissing, 100 * copied / files.Count, "");
                        continue;
                    }
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(source, target, true);
                        copied++;
                        OnProgressChange?.Invoke(100, 100 * copied / files.Count, "");
                    }
                    catch (Exception ex)
                    {
                        OnProgressChange?.Invoke(ErrorCopyFailed, 100 * copied / files.Count, ex.Message);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public string GetErrorInfo(int errorNo)
        {
            switch (errorNo)
            {
                case ErrorSourceMissing: return "服务器上没有该文件";
                case ErrorCopyFailed: return "文件复制失败";
                default: return "未知错误";
            }
        }

        private T2UpdateFileInfo NewInfo(string relative, long size, T2UpdateFileInfo.FileStatus status)
        {
            int slash = relative.LastIndexOf('\\');
            return new T2UpdateFileInfo
            {
                FileId = LastUpdateFilelist.Count + LastDeleteFilelist.Count,
                FileName = relative.Substring(slash + 1),
                SubPath = relative.Substring(0, slash + 1),
                FileSize = size,
                Status = status
            };
        }
    }
}
