/*
 * Turns a server-side file list into a local update. It reads filelist.xml in one of several
 * shapes (a single list, a virtual sub-list, per-module or per-subsystem lists, or a chain of
 * version folders) and drops entries whose local copy already matches. It then deletes or
 * downloads the remaining entries into DownloadPath and hands off to an update manager process.
 * GetUpdateFileListAsyn fills the shared UpdateInfo and raises UpdateInfoReceived. Update opens a
 * window built around this instance, and SyncUpdateFiles, DownloadFailedFiles or SetMultUpFile
 * consume UpdateInfo.Files, reporting through ProgressChanged. ServerAddr, WorkingPath,
 * DownloadPath and FileVersion must be set first.
 */
using TORREBEX.Communication;
using TORREBEX.Log;
using TORREBEX.Tools;
using TORREBEX.WPF.Update.Properties;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Linq;
using System.Text.RegularExpressions;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    ///文件自动更新类.
    /// </summary>
    public class WebFileUpdater
    {
        #region 初始化更新

        /// <summary>
        ///     文件自动更新类.
        /// </summary>
        public WebFileUpdater()
        {
            // Starts with an empty WebUpdateInfo so UpdateInfo is never null before a list has
            // been fetched; the GetUpdateFileList variants later replace or fill it.
            UpdateInfo = new WebUpdateInfo();
        }

        /// <summary>
        ///     开始检查并下载文件.
        /// </summary>
        public void Update()
        {
            // Uses the current UI culture name as the language key, so under culture "zh-CN" the
            // window title is read from the appSettings key "title_zh-CN" before falling back to
            // the default.
            Update(Thread.CurrentThread.CurrentUICulture.Name);
        }

        /// <summary>
        ///     开始检查并下载文件.
        /// </summary>
        public void Update(string language,bool force = false)
        {
            string msg;
            string location = "Update()";
            // FileVersion must already be set here, because its UpdateMode picks the path. In the
            // 服务程序更新模式 mode no window is shown: SyncUpdateFiles runs through delegate BeginInvoke
            // while the calling thread blocks on the event, so Update returns only after that pass
            // ends. Its boolean result is ignored and no cancel exception is raised on this path.
            if (FileVersion.UpdateMode == FileUpdateMode.服务程序更新模式)
            {
                AutoResetEvent autoEvent = new AutoResetEvent(false);
                System.Action action = () =>
                {
                    SyncUpdateFiles();
                    autoEvent.Set();
                };
                action.BeginInvoke(null, null);
                autoEvent.WaitOne();
            }
            else
            {
                // The comparison is an exact, case-sensitive string match, so only the value
                // "true" selects UpdateWindowV2; "True" or any other value falls through to
                // UpdateWindow.
                var isMultThreadUpdate = AppconfigManager.GetAppSetting("IsMultThreadUpdate", "false");

                var isMuThread = isMultThreadUpdate == "true";
                if (isMuThread)
                {
                    // Every window setting comes from appSettings with a built-in default:
                    // retry_time 5, retry_countdown 10, restart_countdown 100 and auto_begin
                    // false. Title and notice format are looked up per language.
                    var updateWindow= new UpdateWindowV2(this){
                        Title = AppconfigManager.GetAppSetting("title_" + language, "TORREBEX Auto Update"),
                        UpdateStatusNoticeFormat = AppconfigManager.GetAppSetting("update_status_notice_format_" + language, Resources.WebFileUpdater_Update_Status_Notice_Format),
                        RetryCount = AppconfigManager.GetAppSetting("retry_time", 5),
                        RetryCountDown = AppconfigManager.GetAppSetting("retry_countdown", 10),
                        RestartCountDown = AppconfigManager.GetAppSetting("restart_countdown", 100),
                        AutoBegin = AppconfigManager.GetAppSetting("auto_begin", false),
                        ThemeName = ThemeName
                    };
                    // The window's retry values are copied into the fields read by
                    // DownloadFailedFiles. In the service mode these lines never run, so both
                    // fields stay 0 and a failed file is not retried there.
                    _retryCount = updateWindow.RetryCount;
                    _retryCountDown = updateWindow.RetryCountDown;
                    var topMost = AppconfigManager.GetAppSetting("topMost", "false");
                    updateWindow.TopMost = topMost=="true";
                    // Either the force argument or the 模块更新模式 mode turns on ForceUpdate.
                    // GetUpdateFileListByModuleListFile and GetUpdateFileListBySubSystemListFile
                    // set that mode whenever they find files to update.
                    if (force)
                        updateWindow.ForceUpdate = true;
                    if (FileVersion.UpdateMode == FileUpdateMode.模块更新模式)
                        updateWindow.ForceUpdate = true;
                    updateWindow.ShowDialog();
                    // A null DialogResult counts as false. Only a true result returns normally;
                    // every other outcome falls through to the cancel exception below.
                    var dialogResult = updateWindow.DialogResult ?? false;
                    if (dialogResult)
                        return;
                }
                else
                {
                    var updateWindow= new UpdateWindow(this){
                        Title = AppconfigManager.GetAppSetting("title_" + language, "TORREBEX Auto Update"),
                        UpdateStatusNoticeFormat = AppconfigManager.GetAppSetting("update_status_notice_format_" + language, Resources.WebFileUpdater_Update_Status_Notice_Format),
                        RetryCount = AppconfigManager.GetAppSetting("retry_time", 5),
                        RetryCountDown = AppconfigManager.GetAppSetting("retry_countdown", 10),
                        RestartCountDown = AppconfigManager.GetAppSetting("restart_countdown", 100),
                        AutoBegin = AppconfigManager.GetAppSetting("auto_begin", false),
                        ThemeName = ThemeName
                    };
                    _retryCount = updateWindow.RetryCount;
                    _retryCountDown = updateWindow.RetryCountDown;
                    var topMost = AppconfigManager.GetAppSetting("topMost", "false");
                    updateWindow.TopMost = topMost == "true";
                    if (force)
                        updateWindow.ForceUpdate = true;
                    if (FileVersion.UpdateMode == FileUpdateMode.模块更新模式)
                        updateWindow.ForceUpdate = true;
                    updateWindow.ShowDialog();
                    var dialogResult = updateWindow.DialogResult ?? false;
                    if (dialogResult)
                        return;
                }
                // Reaching here means the dialog did not end with true. The warning is logged,
                // then UpgradeException with ErrorCode.CancelUpdate is thrown, so callers of the
                // windowed path must catch it to tell a declined or closed update from success.
                msg = string.Format(Resources.WebFileUpdater_Update_CancelUpdate, typeof(bool).Name, false);
                Log.LogWarn(msg, location);
                throw new UpgradeException((int)ErrorCode.CancelUpdate, msg);
            }

        }
        #endregion

        #region 更新流程相关字段
        /// <summary>
        /// When true, a module's Path is used as the whole list address, and entries keep their own
        /// SubPath instead of being prefixed with the module path.
        /// </summary>
        public bool IsMergeFileList { get; set; } = false;
        /// <summary>
        /// Appended to both the download URL and the local download name of every compressed entry,
        /// so it has to match how the server names its archives.
        /// </summary>
        public string ZipFilePostfix = ".a5bd49ae.zip";
        /// <summary>
        /// 每个文件无论是否计算下载成功，失败后最高重试次数.
        /// </summary>
        private int _retryCount;
        /// <summary>
        ///     总重试次数.
        /// </summary>
        private int _retryCountDown;

        /// <summary>
        ///  更新过程中使用的临时ZIP文件后缀.
        /// </summary>
        private static string tempFileSuffix = "C#UCF_TEMP";

        /// <summary>
        /// Suffix for uncompressed downloads in quick-comparison mode: the file lands as name + "."
        /// + this suffix and is renamed into place by ChangeNoCompressedFileName.
        /// </summary>
        private static string tempNoCompressedFile = "C#UCF_NoCompressedFile";

        /// <summary>
        /// 日志信息.
        /// </summary>
        public static readonly IHsLogger Log = LogHelper.LogUpgrade;

        /// <summary>
        ///  是否取消更新.
        /// </summary>
        private bool _cancelUpdate;

        /// <summary>
        /// Entries whose deletion failed, or that SetMultUpFile skipped as removed; DeleteWaitFiles
        /// processes them during Restart, after the main app processes are ended.
        /// </summary>
        private List<WebUpdateFileInfo> WaitDeleteFiles = new List<WebUpdateFileInfo>();

        /// <summary>
        ///  更新文件名列表的地址.
        /// </summary>
        internal const string FileListConfAddr = @"/filelist.xml";
        /// <summary>
        ///  文件版本文件名.
        /// </summary>
        internal const string FileVersionConfAddr = @"/fileversion.xml";

        /// <summary>
        /// 更新的文件信息.
        /// </summary>
        public WebUpdateInfo UpdateInfo { get; set; }

        /// <summary>
        ///  文件版本.
        /// </summary>
        public FileVersion FileVersion { get; set; }

        /// <summary>
        ///     是否需要更新.
        /// </summary>
        public bool NeedUpdate => UpdateInfo.Files.Count != 0;

        /// <summary>
        ///  获取文件列表解析时，是否异常
        /// </summary>
        public bool HasFileListError { get; set; }
        /// <summary>
        ///  是否使用独立文件列表.
        /// </summary>
        public bool IsUseSeparateFile { get; set; } = false;

        /// <summary>
        /// 是否使用快速比较文件.
        /// </summary>
        public bool IsQuickComparison { get; set; }

        /// <summary>
        ///  是否使用私有编码.
        /// </summary>
        public bool IsUsePrivateCode { get; set; }

        /// <summary>
        /// 更新服务器地址.
        /// </summary>
        public string ServerAddr { get; set; }

        /// <summary>
        ///  是否为主程序更新.
        /// </summary>
        public bool IsMainUpdate { get; set; } = true;

        /// <summary>
        ///  需要更新的应用程序路径.
        /// </summary>
        public string AppExePath { get; set; }

        /// <summary>
        ///  应用工作路径.
        /// </summary>
        public string WorkingPath { get; set; }

        /// <summary>
        ///  文件下载目录.
        /// </summary>
        public string DownloadPath { get; set; }

        /// <summary>
        /// 真实版本文件目录.
        /// </summary>
        public string FileVersionPath { get; set; }

        /// <summary>
        ///  更新窗口皮肤模式.
        /// </summary>
        public string ThemeName { get; set; }

        /// <summary>
        /// 虚拟目录路径.
        /// </summary>
        public string VirtualPath { get; set; }
        #endregion
        #region 从更新服务器查询文件更新状态

        /// <summary>
        ///  更新文件更新列表.
        /// </summary>
        public WebUpdateInfo GetUpdateFileList()
        {
            try
            {
                WebClientEx webDownload = new WebClientEx();
                byte[] buff = webDownload.DownloadData(ServerAddr.TrimEnd('/') + FileListConfAddr);
                var fileList = Encoding.UTF8.GetString(buff);
                // GetUpdateInfo never throws on bad XML; it returns an empty WebUpdateInfo, so an
                // unreadable list leaves nothing to update rather than failing here.
                UpdateInfo = GetUpdateInfo(fileList);
                // The synchronous download has already finished, so the client is only cancelled
                // and disposed before the filter loop starts.
                webDownload.CancelAsync();
                webDownload.Dispose();
                //判断将要更新的文件列表
                for (int i = 0; i < UpdateInfo.Files.Count; i++)
                {
                    // Filters the list in place. After each RemoveAt the index is stepped back so
                    // the element that shifted into slot i is not skipped: with [a, b, c],
                    // removing a at i=0 sets i to -1, and the loop's increment brings it back to
                    // 0, which now holds b.
                    WebUpdateFileInfo item = UpdateInfo.Files[i];
                    // With private coding the listed FileName is decoded before building the local
                    // path; CombineUrl encodes it again for the request, so the in-memory list
                    // holds plain names from here on.
                    if (IsUsePrivateCode) item.FileName = UpdateCodeHelper.UnicodeToStr(item.FileName);
                    //获取文件完整路径
                    string filePath = Path.Combine(WorkingPath, item.FilePath, item.FileName);
                    //判断是删除文件还是需要下载文件
                    if (item.Status == FileStatus.Removed)
                    {
                        // A removed entry whose local file is already gone needs no work and is
                        // dropped; one that still exists stays so SyncUpdateFiles deletes it.
                        if (!File.Exists(filePath))
                        {
                            UpdateInfo.Files.RemoveAt(i);
                            i--;
                        }
                    }
                    else
                    {
                        //根据服务更新文件，清除无关文件
                        if (File.Exists(filePath))
                        {
                            // Full comparison hashes the local file with the list's
                            // DigestAlgorithm; a match means the file is current and the entry is
                            // dropped. A mismatch keeps it for download.
                            if (!IsQuickComparison)
                            {
                                //校验下载的文件
                                if (PublicM.CheckFileHash(filePath, item, UpdateInfo.DigestAlgorithm))
                                {
                                    UpdateInfo.Files.RemoveAt(i);
                                    i--;
                                }
                            }
                            else
                            {
                                // Quick comparison trusts the timestamp alone and needs an exact
                                // LastWriteTime match. SyncUpdateFiles stamps each downloaded file
                                // with the listed times, so a file written by an earlier update
                                // matches on the next check.
                                var fileInfo = new FileInfo(filePath);
                                if (item.LastWriteTime == fileInfo.LastWriteTime)
                                {
                                    UpdateInfo.Files.RemoveAt(i);
                                    i--;
                                }
                                else
                                {
                                    Log.WriteLog(HSLogLevel.Debug, "UpdateFile " + filePath);
                                }
                            }
                        }
                    }
                }
                // With a separate list, a non-main update discards whatever the root list left and
                // keeps only the virtual list's entries. The current count is passed on so the
                // virtual entries' FileId values come after any root entries that remain.
                if (IsUseSeparateFile)
                {
                    if (!IsMainUpdate&& UpdateInfo.Files.Count>0)
                    {
                        UpdateInfo.Files.Clear();
                    }
                    var serverAddr= ServerAddr.TrimEnd('/')+ "/virtual/"+VirtualPath+FileListConfAddr;
                    var info = GetUpdateFileList(serverAddr, IsQuickComparison, IsUsePrivateCode, IsUseSeparateFile, VirtualPath, UpdateInfo.Files.Count());

                    // The overload returns null when the virtual list cannot be read or parsed, in
                    // which case only the root entries are kept.
                    if(info!= null)
                    {
                        foreach(var file in info.Files)
                        {
                            UpdateInfo.Files.Add(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a network error or a missing WorkingPath, shows a message
                // box, logs, sets HasFileListError and returns null. UpdateInfo may by then hold a
                // partly filtered list, and GetUpdateFileListAsyn still reports that object.
                MessageBox.Show(Resources
                    .WebFileUpdater_GetUpdateFileListAsyn_GetUpdateFileListFail);
                
                string msg = $"{Strings.AutoUpdater_GetUpdateInfoFail} : {ex.Message}";
                Log.WriteLog(HSLogLevel.Error, msg);
                HasFileListError = true;
                return null;
            }
            return UpdateInfo;
        }

        /// <summary>
        /// Same download and filter as the parameterless overload, but on a local object:
        /// UpdateInfo and HasFileListError are left untouched. On failure it only logs and returns
        /// null, with no message box. Cnt offsets FileId only when isUseSeparateFile is set.
        /// </summary>
        public WebUpdateInfo GetUpdateFileList(string downloadPath, bool isQuickComparison = false, bool isUsePrivateCode = false,bool isUseSeparateFile = false,string virPath = null,int Cnt=0)
        {
           
            WebUpdateInfo updateInfo = null;
            try
            {
                string fileList;
                WebClientEx webDownload = new WebClientEx();
                byte[] buff = webDownload.DownloadData(downloadPath);
                fileList = Encoding.UTF8.GetString(buff);
                updateInfo = GetUpdateInfo(fileList);
                webDownload.CancelAsync();
                webDownload.Dispose();
                //判断将要更新的文件列表
                for (int i = 0; i < updateInfo.Files.Count; i++)
                {
                    WebUpdateFileInfo item = updateInfo.Files[i];

                    if (isUsePrivateCode) item.FileName = UpdateCodeHelper.UnicodeToStr(item.FileName);
                    //获取文件完整路径
                    string filePath = Path.Combine(WorkingPath, item.FilePath, item.FileName);
                    if (isUseSeparateFile)
                    {
                        // The pattern "." matches any character, so exactly the first character of
                        // SubPath is removed: ".\bin" becomes "\bin", then ".\virtual\v1\bin".
                        // FileId is shifted by Cnt, so with Cnt 3 a listed FileId 0 becomes 3. The
                        // local path check still uses FilePath, not the rewritten SubPath.
                        var reg = new Regex(@".");
                        string newstr = reg.Replace(item.SubPath, @"", 1);
                        item.SubPath = @".\virtual\"+virPath+newstr;
                        item.FileId = item.FileId + Cnt;
                    }
                    //判断是删除文件还是需要下载文件
                    if (item.Status == FileStatus.Removed)
                    {
                        if (!File.Exists(filePath))
                        {
                            updateInfo.Files.RemoveAt(i);
                            i--;
                        }
                    }
                    else
                    {
                        //根据服务更新文件，清除无关文件
                        if (File.Exists(filePath))
                        {
                            if (!isQuickComparison)
                            {
                                //校验下载的文件
                                if (PublicM.CheckFileHash(filePath, item, updateInfo.DigestAlgorithm))
                                {
                                    updateInfo.Files.RemoveAt(i);
                                    i--;
                                }
                            }
                            else
                            {
                                var fileInfo = new FileInfo(filePath);
                                if (item.LastWriteTime == fileInfo.LastWriteTime)
                                {
                                    updateInfo.Files.RemoveAt(i);
                                    i--;
                                }
                                else
                                {
                                    Log.WriteLog(HSLogLevel.Debug, "UpdateFile " + filePath);
                                }
                            }
                        }
                    }
                }
            }catch(Exception ex)
            {
                Log.WriteLog(HSLogLevel.Error, $"{Strings.AutoUpdater_GetUpdateInfoFail} : {downloadPath} {ex.Message}");
                return null;
            }
            return updateInfo;
        }

        public WebUpdateInfo GetUpdateFileListByVersionFile(UpdateVersions fileVersions)
        {
            try
            {
                // The local version file is read from FileVersionPath, not from WorkingPath or
                // DownloadPath.
                string fileVersionFilePath = Path.Combine(FileVersionPath, "fileversion.xml");
                var localVersion= GetLocalFileVersion(fileVersionFilePath);
                if (localVersion != null)
                {
                    // UpdateVersion is treated as an ordered chain. If the local CurrentVersion is
                    // present and valid, only the versions after it are merged: local version at
                    // index 2 means merging starts at index 3.
                    var currentVersion = fileVersions.UpdateVersion.FirstOrDefault(f => f.Version == localVersion.CurrentVersion);
                    if (currentVersion != null && currentVersion.IsVAlid)
                    {
                        var currentIndex = fileVersions.UpdateVersion.IndexOf(currentVersion);
                        AddUpdateFiles(fileVersions,currentIndex+1);

                    }
                    else
                    {
                        //增量包更新失败
                        //寻找上一个整包更新点
                        var startIndex = fileVersions.UpdateVersion.FindLastIndex(s => s.IsFullPackage&&s.IsVAlid == true);
                        // With no usable match the merge starts from the last valid full package,
                        // or from index 0 if none exists. For flags [full, inc, full, inc] it
                        // starts at index 2.
                        if (startIndex == -1)
                            startIndex = 0;
                        AddUpdateFiles(fileVersions,startIndex);

                    }
                }
                else
                {
                    var startIndex = fileVersions.UpdateVersion.FindLastIndex(s => s.IsFullPackage && s.IsVAlid == true);
                    if (startIndex == -1)
                        startIndex = 0;
                    AddUpdateFiles(fileVersions, startIndex);
                }
            }
            catch (Exception ex)
            {
                // AddUpdateFiles merges into the existing UpdateInfo without clearing it, and its
                // network errors land here; the handling matches GetUpdateFileList, including
                // HasFileListError.
                MessageBox.Show(Resources
                    .WebFileUpdater_GetUpdateFileListAsyn_GetUpdateFileListFail);

                string msg = $"{Strings.AutoUpdater_GetUpdateInfoFail} : {ex.Message}";
                Log.WriteLog(HSLogLevel.Error, msg);
                HasFileListError = true;
                return null;
            }
            return UpdateInfo;
        }
        
        /// <summary>
        /// 通过模块化文件列表 增量式更新文件
        /// </summary>
        /// <returns></returns>
        public WebUpdateInfo GetUpdateFileListByModuleListFile()
        {
            try
            {
                // A null module list returns null at once and leaves UpdateInfo as it was, so
                // GetUpdateFileListAsyn reports the previous object.
                var moduleList = AutoUpdater.IsHasFileModuleList(ServerAddr);
                if (moduleList == null)
                {
                    return null;
                }
                // UpdateInfo is replaced before merging, so module entries never mix with a list
                // fetched earlier.
                UpdateInfo = new WebUpdateInfo();
                for (int i = 0; i < moduleList.Modules.Count; i++)
                {
                    string fileList;
                    WebClientEx webClientEx = new WebClientEx();
                    try
                    {
                        // The module Path is trimmed of spaces, tabs and line breaks that may
                        // surround it in the module list. By default the address is
                        // ServerAddr/Path/filelist.xml; with IsMergeFileList, Path is itself the
                        // list's location under the server.
                        var  addr = ServerAddr.TrimEnd('/') + "/" + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t')+FileListConfAddr;
                        if (IsMergeFileList)
                            addr = ServerAddr.TrimEnd('/') + "/" + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t');
                        byte[] buff = webClientEx.DownloadData(addr);
                        fileList = Encoding.UTF8.GetString(buff);
                    }
                    catch(Exception ex)
                    {
                        // A module whose list cannot be downloaded is logged and skipped, and the
                        // remaining modules still merge; the finally block disposes the client on
                        // that path too.
                        Log.LogError("模块化更新列表存在空文件夹: " + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t')+@"/filelist.xml   " + ex, null);
                        continue;
                    }
                    finally
                    {
                        webClientEx.Dispose();
                    }
                  
                    // Entries are merged by FileName and FilePath. A later module replaces an
                    // earlier entry only when its LastWriteTime is newer, so the newest copy of a
                    // shared file wins regardless of module order, and the earlier entry keeps its
                    // FileId.
                    var updateFileInfo = GetUpdateInfo(fileList);
                    foreach (var f in updateFileInfo.Files)
                    {
                        var result = UpdateInfo.Files.FirstOrDefault(e => e.FileName == f.FileName && e.FilePath == f.FilePath);
                        if (result != null)
                        {
                            if (result.LastWriteTime < f.LastWriteTime)
                            {
                                result.FileMd5 = f.FileMd5;
                                result.FileSm3 = f.FileSm3;
                                result.FileName = f.FileName;
                                result.FilePath = f.FilePath;
                                result.FileSize = f.FileSize;
                                result.FileTime = f.FileTime;
                                result.FileVersion = f.FileVersion;
                                result.LastAccessTime = f.LastAccessTime;
                                result.LastWriteTime = f.LastWriteTime;
                                result.Status = f.Status;
                                result.Compressed = f.Compressed;
                                var reg = new Regex(@".");
                                string newstr = reg.Replace(f.SubPath, @"", 1);
                                // SubPath is re-rooted under the module folder: ".\lib" from
                                // module "m1" becomes ".\m1\lib" (first character removed as
                                // above). With IsMergeFileList only "\lib" is kept.
                                result.SubPath = @".\" + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t') + newstr;
                                if (IsMergeFileList)
                                    result.SubPath =  newstr;
                            }
                        }
                        else
                        {
                            var reg = new Regex(@".");
                            string newstr = reg.Replace(f.SubPath, @"", 1);
                            f.SubPath = @".\" + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t') + newstr;
                            if (IsMergeFileList)
                                f.SubPath = newstr;
                            // New entries get FileId equal to the current count, so ids run 0, 1,
                            // 2 in merge order regardless of what the module lists held.
                            f.FileId = UpdateInfo.Files.Count();
                            UpdateInfo.Files.Add(f);
                        }
                    }
                    // Notices of all successfully read modules are concatenated, each followed by
                    // a newline.
                    UpdateInfo.UpdateNotice = UpdateInfo.UpdateNotice + updateFileInfo.UpdateNotice + "\n";
                }

                //判断将要更新的文件列表
                for (int i = 0; i < UpdateInfo.Files.Count; i++)
                {
                    // This filter always uses the hash check, whatever IsQuickComparison says, and
                    // names are not decoded here even when IsUsePrivateCode is set.
                    WebUpdateFileInfo item = UpdateInfo.Files[i];
                    //获取文件完整路径
                    string filePath = Path.Combine(WorkingPath, item.FilePath, item.FileName);
                    //判断是删除文件还是需要下载文件
                    if (item.Status == FileStatus.Removed)
                    {
                        if (!File.Exists(filePath))
                        {
                            UpdateInfo.Files.RemoveAt(i);
                            i--;
                        }
                    }
                    else
                    {
                        //根据服务更新文件，清除无关文件
                        if (File.Exists(filePath))
                        {
                            //校验下载的文件
                            if (PublicM.CheckFileHash(filePath, item, UpdateInfo.DigestAlgorithm))
                            {
                                UpdateInfo.Files.RemoveAt(i);
                                i--;
                            }
                        }
                    }
                }   
                // A non-empty result replaces FileVersion with a new one in 模块更新模式 and
                // CurrentVersion "模块升级". That mode forces ForceUpdate in Update, and WriteFileText
                // serializes this object to fileversion.xml.
                if (UpdateInfo.Files.Count > 0)
                {
                    FileVersion = new FileVersion();
                    FileVersion.UpdateMode = FileUpdateMode.模块更新模式;
                    FileVersion.CurrentVersion = "模块升级";
                }
            }
            catch (Exception ex)
            {
                string msg = $"{Strings.AutoUpdater_GetUpdateInfoFail} : {ex.Message}";
                Log.WriteLog(HSLogLevel.Error, msg);
                return null;
            }

            return UpdateInfo;
        }
        private void AddUpdateFiles(UpdateVersions fileVersions,int start)
        {
            // Walks the version chain from start to the end, skipping invalid versions. Each list
            // is read from ServerAddr/Path//filelist.xml. A download failure throws straight out
            // to GetUpdateFileListByVersionFile, abandoning the remaining versions.
            for (int i = start; i < fileVersions.UpdateVersion.Count; i++)
            {
                var fileVersion = fileVersions.UpdateVersion[i];
                if (!fileVersion.IsVAlid)
                    continue;
                WebClientEx webDownload = new WebClientEx();
                byte[] buff = webDownload.DownloadData(ServerAddr.TrimEnd('/')+"/"+ fileVersions.UpdateVersion[i].Path + @"//filelist.xml");
                var fileList = Encoding.UTF8.GetString(buff);
                var itemUpdateInfo = GetUpdateInfo(fileList);
                webDownload.CancelAsync();
                webDownload.Dispose();
                foreach (var f in itemUpdateInfo.Files)
                {
                    // Unlike the module merge, a later version overwrites a matching entry
                    // unconditionally, so the metadata of the newest version in the chain wins
                    // while the entry keeps its first FileId.
                    var result = UpdateInfo.Files.FirstOrDefault(e => e.FileName == f.FileName && e.FilePath == f.FilePath);
                    if (result != null)
                    {
                        result.FileMd5 = f.FileMd5;
                        result.FileSm3 = f.FileSm3;
                        result.FileName = f.FileName;
                        result.FilePath = f.FilePath;
                        result.FileSize = f.FileSize;
                        result.FileTime = f.FileTime;
                        result.FileVersion = f.FileVersion;
                        result.LastAccessTime = f.LastAccessTime;
                        result.LastWriteTime = f.LastWriteTime;
                        result.Status = f.Status;
                        result.Compressed = f.Compressed;
                        var reg = new Regex(@".");
                        string newstr = reg.Replace(f.SubPath, @"", 1);
                        // SubPath is re-rooted under the version folder, so ".\lib" in version
                        // folder "v3" becomes ".\v3\lib" and downloads come from that version's
                        // folder.
                        result.SubPath = @".\" + fileVersion.Path + newstr;
                    }
                    else
                    {
                        var reg = new Regex(@".");
                        string newstr = reg.Replace(f.SubPath, @"", 1);
                        f.SubPath = @".\" + fileVersion.Path + newstr;
                        f.FileId = UpdateInfo.Files.Count();
                        UpdateInfo.Files.Add(f);
                    }
                }
            }
            //判断将要更新的文件列表
            for (int i = 0; i < UpdateInfo.Files.Count; i++)
            {
                // Same hash-based filter as the module path, applied once after all versions are
                // merged, so a file changed in several versions is checked only against its final
                // entry.
                WebUpdateFileInfo item = UpdateInfo.Files[i];
                //获取文件完整路径
                string filePath = Path.Combine(WorkingPath, item.FilePath, item.FileName);
                //判断是删除文件还是需要下载文件
                if (item.Status == FileStatus.Removed)
                {
                    if (!File.Exists(filePath))
                    {
                        UpdateInfo.Files.RemoveAt(i);
                        i--;
                    }
                }
                else
                {
                    //根据服务更新文件，清除无关文件
                    if (File.Exists(filePath))
                    {
                        //校验下载的文件
                        if (PublicM.CheckFileHash(filePath, item, UpdateInfo.DigestAlgorithm))
                        {
                            UpdateInfo.Files.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
        }




        public WebUpdateInfo GetUpdateFileListBySubSystemListFile()
        {
            try
            {
                // Same structure as the module variant, with two differences. The merge does not
                // copy FileName, which is already equal because it is part of the match key. The
                // filter compares LastWriteTime only, never hashes, and decodes private names.
                var moduleList = AutoUpdater.IsHasSubSystemListFile(ServerAddr);
                if (moduleList == null)
                {
                    return null;
                }
                UpdateInfo = new WebUpdateInfo();
                for (int i = 0; i < moduleList.Modules.Count; i++)
                {
                    string fileList;
                    WebClientEx webClientEx = new WebClientEx();
                    try
                    {
                        var addr = ServerAddr.TrimEnd('/') + "/" + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t') + FileListConfAddr;
                        if (IsMergeFileList)
                            addr = ServerAddr.TrimEnd('/') + "/" + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t');
                        byte[] buff = webClientEx.DownloadData(addr);
                        fileList = Encoding.UTF8.GetString(buff);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError("模块化更新列表存在空文件夹: " + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t') + @"/filelist.xml   " + ex, null);
                        continue;
                    }
                    finally
                    {
                        webClientEx.Dispose();
                    }

                    var updateFileInfo = GetUpdateInfo(fileList);
                    foreach (var f in updateFileInfo.Files)
                    {
                        var result = UpdateInfo.Files.FirstOrDefault(e => e.FileName == f.FileName && e.FilePath == f.FilePath);
                        if (result != null)
                        {
                            // As in the module merge, a duplicate is overwritten only when the
                            // later list's LastWriteTime is newer.
                            if (result.LastWriteTime < f.LastWriteTime)
                            {
                                result.FileMd5 = f.FileMd5;
                                result.FileSm3 = f.FileSm3;
                                result.FilePath = f.FilePath;
                                result.FileSize = f.FileSize;
                                result.FileTime = f.FileTime;
                                result.FileVersion = f.FileVersion;
                                result.LastAccessTime = f.LastAccessTime;
                                result.LastWriteTime = f.LastWriteTime;
                                result.Status = f.Status;
                                result.Compressed = f.Compressed;
                                var reg = new Regex(@".");
                                string newstr = reg.Replace(f.SubPath, @"", 1);
                                result.SubPath = @".\" + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t') + newstr;
                                if (IsMergeFileList)
                                    result.SubPath = newstr;
                            }
                        }
                        else
                        {
                            var reg = new Regex(@".");
                            string newstr = reg.Replace(f.SubPath, @"", 1);
                            f.SubPath = @".\" + moduleList.Modules[i].Path.Trim(' ', '\n', '\r', '\t') + newstr;
                            if (IsMergeFileList)
                                f.SubPath = newstr;
                            f.FileId = UpdateInfo.Files.Count();
                            UpdateInfo.Files.Add(f);
                        }
                    }
                    UpdateInfo.UpdateNotice = UpdateInfo.UpdateNotice + updateFileInfo.UpdateNotice + "\n";
                }

                //判断将要更新的文件列表
                for (int i = 0; i < UpdateInfo.Files.Count; i++)
                {
                    WebUpdateFileInfo item = UpdateInfo.Files[i];
                    // Private names are decoded only after merging, so the merge keys compare the
                    // encoded names as they arrive from the server.
                    if (IsUsePrivateCode) item.FileName = UpdateCodeHelper.UnicodeToStr(item.FileName);
                    //获取文件完整路径
                    string filePath = Path.Combine(WorkingPath, item.FilePath, item.FileName);
                    //判断是删除文件还是需要下载文件
                    if (item.Status == FileStatus.Removed)
                    {
                        if (!File.Exists(filePath))
                        {
                            UpdateInfo.Files.RemoveAt(i);
                            i--;
                        }
                    }
                    else
                    {
                        //根据服务更新文件，清除无关文件
                        if (File.Exists(filePath))
                        {
                            // Timestamp-only check: an exact LastWriteTime match drops the entry,
                            // any difference keeps it and logs the path at debug level.
                            var fileInfo = new FileInfo(filePath);
                            if (item.LastWriteTime == fileInfo.LastWriteTime)
                            {
                                UpdateInfo.Files.RemoveAt(i);
                                i--;
                            }
                            else
                            {
                                Log.WriteLog(HSLogLevel.Debug, "UpdateFile " + filePath);
                            }
                        }
                    }
                } 
                if (UpdateInfo.Files.Count > 0)
                {
                    FileVersion = new FileVersion();
                    FileVersion.UpdateMode = FileUpdateMode.模块更新模式;
                    FileVersion.CurrentVersion = "模块升级";
                }
            }
            catch (Exception ex)
            {
                string msg = $"{Strings.AutoUpdater_GetUpdateInfoFail} : {ex.Message}";
                Log.WriteLog(HSLogLevel.Error, msg);
                return null;
            }

            return UpdateInfo;
        }
        /// <summary>
        ///     异步检查更新文件.
        /// </summary>
        public void GetUpdateFileListAsyn()
        {
            // Runs through delegate BeginInvoke, so the lookup and the UpdateInfoReceived event
            // both happen on a pool thread, and handlers that touch the UI must marshal back
            // themselves.
            var location = "GetUpdateFileListAsyn()";
            Action action = () =>
            {
                try
                {
                    // Setting this static callback affects every later HTTPS request in the
                    // process, not just the updater's own.
                    ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
                    var moduleList = AutoUpdater.IsHasFileModuleList(ServerAddr);
                    if (moduleList == null)
                    {
                        if (IsMergeFileList && IsQuickComparison)
                        {
                            // Selection order: a module list on the server wins; otherwise
                            // IsMergeFileList together with IsQuickComparison picks the subsystem
                            // list; everything else uses the plain root filelist.xml.
                            GetUpdateFileListBySubSystemListFile();
                        }
                        else
                            GetUpdateFileList();
                    }
                    else
                        GetUpdateFileListByModuleListFile();
                }
                catch (Exception ex)
                {
                    Log.LogError(ex.Message, location);
                    Log.LogError(Resources
                   .WebFileUpdater_GetUpdateFileListAsyn_GetUpdateFileListFail, location);
                }
                finally
                {
                    // Raised even after a failure, with whatever UpdateInfo holds at that moment.
                    // The list methods signal failure only by returning null, which is discarded
                    // here, so handlers read HasFileListError or the list itself.
                    OnUpdateInfoReceived(new UpdateInfoReceivedEventArgs(UpdateInfo));
                }
            };
            action.BeginInvoke(null, null);
        }

        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors.None is reported; a name mismatch
        /// or a broken chain rejects the connection.
        /// </summary>
        public static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        ///     取消更新.
        /// </summary>
        public void CancelUpdate()
        {
            // SyncUpdateFiles checks this flag only between files, so a download already running
            // continues until it completes or times out.
            _cancelUpdate = true;
        }

        /// <summary>
        ///  是否在下载完成后再删除文件.
        /// </summary>
        private bool DeletefileAfterDownload
        {
            get
            {
                // Read from appSettings on every access rather than cached, so a change takes
                // effect immediately; only the exact string "true" enables deferred deletion.
                var deleteFile = AppconfigManager.GetAppSetting("deletefile_after_download", "false");
                return deleteFile == "true";
            }
        }
        private void SaveLaterDelete(List<WebUpdateFileInfo> filelist,string filename)
        {
            // A null or empty list does nothing and leaves any earlier list file in place.
            if (filelist == null || !(filelist.Count > 0)) return;
            // The relative file name resolves against the current directory. Any existing file is
            // cleared of attributes and deleted, so the list is rebuilt rather than appended to.
            if (File.Exists(filename))
            {
                AutoUpdater.SetNormalAttribute(filename);
                File.Delete(filename);
            }
            foreach(var item in filelist)
            {
                // Each line is SubPath, a backslash and the name: SubPath ".\lib" with FileName
                // "a.dll" is written as ".\lib\a.dll".
                File.AppendAllText(filename,item.SubPath+"\\"+item.FileName+"\n");
            }
            // The list file is marked hidden, and the source list is cleared so a second call
            // cannot write the same entries again.
            if (File.Exists(filename)) File.SetAttributes(filename, FileAttributes.Hidden);
            filelist.Clear();
         }
        /// <summary>
        ///     同步更新文件.
        /// </summary>
        public bool SyncUpdateFiles()
        {
            // 增加默认的http并发连接数512，C#默认为2
            ServicePointManager.DefaultConnectionLimit = 512;
            // Processes UpdateInfo.Files one at a time in list order. Removed entries are deleted
            // or deferred; others are downloaded into DownloadPath and the thread waits for each
            // download. Progress is counted in bytes against the list total. Failed indexes go to
            // DownloadFailedFiles, and true is returned only when overall progress reached exactly
            // 100.
            string location = "UpdateFiles()";
            //创建下载目录
            if (!Directory.Exists(DownloadPath))
            {
                Directory.CreateDirectory(DownloadPath);
            }
            // Holds indexes into UpdateInfo.Files, not FileId values, so the retry pass must see
            // the same list.
            List<int> failedFileIndexs = new List<int>();
            long allFileSize = 0;
            long allFileDownSize = 0;
            long allFileProgress = 0;
            // Removed entries count too, and their FileSize is added back when they are handled,
            // so deletions move the overall bar like downloads.
            Array.ForEach(UpdateInfo.Files.ToArray(), file => allFileSize += file.FileSize);
            // A list of only removed or empty files has no size, so its progress counts files.
           
            List<WebUpdateFileInfo> laterDeleteFiles = new List<WebUpdateFileInfo>();
            // Parent folders of deleted files, cleared by DeleteDir once progress reaches 100 so
            // only folders left empty are removed.
            var deleteDirs = new List<string>();
            for (int i = 0; i < UpdateInfo.Files.Count; i++)
            {
                // On cancel ProcessCanceled is raised and the loop stops. Progress is normally
                // below 100 then, so the retry pass below still runs for files that had already
                // failed.
                if (_cancelUpdate)
                {
                    OnProcessCanceled(EventArgs.Empty);
                    break;
                }
                var file = UpdateInfo.Files[i];
                // Entries whose combined path leaves DownloadPath or WorkingPath are logged and
                // skipped. Their size still counts in allFileSize, so such a list cannot reach 100
                // and the method returns false.
                if (!IsInsideFolder(DownloadPath, file) || !IsInsideFolder(WorkingPath, file))
                {
                    Log.LogError("file path out of update folder: " + file.FilePath + "\\" + file.FileName, location);
                    continue;
                }
                //获取需要下载文件的完整路径
                string filePath = Path.Combine(DownloadPath, file.FilePath, file.FileName);
                // A removed entry deletes the file in WorkingPath, not in DownloadPath. Its
                // attributes are cleared first, so hidden or read-only files can be deleted.
                if (file.Status == FileStatus.Removed)
                {
                    string destFilePath = Path.Combine(WorkingPath, file.FilePath, file.FileName);
                    try
                    {
                        if (File.Exists(destFilePath))
                        {
                            AutoUpdater.SetNormalAttribute(destFilePath);
                            // When deferred, the entry is only recorded; SaveLaterDelete writes it
                            // out after the loop and the file itself is left in place.
                            if (DeletefileAfterDownload)
                            {
                                laterDeleteFiles.Add(file);
                            }
                            else
                            {
                                File.Delete(destFilePath);
                                if (!deleteDirs.Contains(Path.Combine(WorkingPath, file.FilePath)))
                                    deleteDirs.Add(Path.Combine(WorkingPath, file.FilePath));
                            }
                           
                        }
                        allFileDownSize += file.FileSize;
                        // With sizes totalling 1000 and a removed 200-byte file handled first,
                        // progress is 100*200/1000 = 20. With a total of 0 it counts files
                        // instead: 2 of 4 handled gives 50.
                        allFileProgress = allFileSize == 0 ? 100L * (i + 1) / UpdateInfo.Files.Count : 100L * allFileDownSize / allFileSize;
                        // Empty folders are removed only when the last entry brings progress to
                        // 100, and never while deletion is deferred.
                        if (allFileProgress == 100L)
                        {
                            if (!DeletefileAfterDownload)
                            {
                                DeleteDir(deleteDirs);
                            }
                        }
                        // WriteFileText acts only when given 100, so this call writes the local
                        // list and version files only for the final entry.
                        WriteFileText(allFileProgress);
                        OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 100, allFileProgress, ""));
                    }
                    catch (Exception)
                    {
                        // If deletion fails, the file is renamed with the C#UCF_TEMP suffix so a
                        // new copy can take its name. If that also fails it joins WaitDeleteFiles.
                        // Either way the entry counts as done for progress.
                        Log.LogWarn(String.Format(Resources
                            .WebFileUpdater_UpdateFiles_deleteFileFail
                            , file.FileName), location);
                        //同个文件占用时，重命名文件
                        try
                        {
                            File.Move(destFilePath, destFilePath + "." + tempFileSuffix);
                            allFileDownSize += file.FileSize;
                            allFileProgress = allFileSize == 0 ? 100L * (i + 1) / UpdateInfo.Files.Count : 100L * allFileDownSize / allFileSize;
                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 100, allFileProgress, ""));
                        }
                        catch (Exception)
                        {
                            Log.LogWarn(string.Format("尝试重命名失败，文件名为{0},已加入到待删除列表"
                                , file.FileName), location);
                            WaitDeleteFiles.Add(file);
                            allFileDownSize += file.FileSize;
                            allFileProgress = allFileSize == 0 ? 100L * (i + 1) / UpdateInfo.Files.Count : 100L * allFileDownSize / allFileSize;
                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 100, allFileProgress, ""));
                        }
                    }
                }
                else
                {
                    try
                    {
                        Exception lastException = null;
                        //创建目录
                        string dirp = filePath.Substring(0, filePath.LastIndexOf('\\'));
                        if (!Directory.Exists(dirp))
                        {
                            Directory.CreateDirectory(dirp);
                        }
                        //下载具体文件
                        WebClientEx webDownload = new WebClientEx();
                        // The event is released by whichever comes first: the download completing
                        // or the inactivity timeout below.
                        AutoResetEvent autoEvent = new AutoResetEvent(false);
                        // Each download also gets a no-cache policy, so every file comes from the
                        // server rather than a local HTTP cache.
                        ServicePointManager.MaxServicePoints = 100;
                        webDownload.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                        bool finished = false;
                        // compE.Error is null on success, so lastException stays null unless the
                        // download failed or was cancelled.
                        webDownload.DownloadFileCompleted += (compS, compE) =>
                        {
                            lastException = compE.Error;
                            autoEvent.Set();
                        };
                        // Progress events may arrive on other threads, so they update shared
                        // progress under lock(this). Each event restarts UpdateDetectionTimer,
                        // pushing back the timeout; the event where received equals total stops
                        // it, and later events are ignored.
                        webDownload.DownloadProgressChanged += (changeS, changeE) =>
                        {
                            lock (this)
                            {
                                if (finished)
                                {
                                    return;
                                }
                                if (changeE.BytesReceived == changeE.TotalBytesToReceive)
                                {
                                    finished = true;
                                    UpdateDetectionTimer.Stop();
                                }
                                else
                                {
                                    UpdateDetectionTimer.Restart();
                                    // Overall progress adds the bytes so far: 400 bytes done
                                    // earlier plus 150 of this file, out of 1000, gives 55. It is
                                    // capped at 99 so 100 is reported only after the file is fully
                                    // processed below.
                                    allFileProgress = 100L * (allFileDownSize + changeE.BytesReceived) / allFileSize;
                                    if (allFileProgress >= 100)
                                    {
                                        Log.LogInfo("file download allFileProgress:" + allFileProgress + " allFileDownSize:" + allFileDownSize + " BytesReceived:" + changeE.BytesReceived + " allFileSize:" + allFileSize,null);
                                        Log.LogInfo("file download BytesReceived:" + changeE.BytesReceived + " TotalBytesToReceive:" + changeE.TotalBytesToReceive, null);
                                        allFileProgress = 99;
                                    }

                                    OnProcessChanged(new ProgressChangedEventArgs(file.FileId, changeE.ProgressPercentage, allFileProgress));
                                }
                            }
                        };
                        //到服务器连接下载文件
                        var uri = CombineUrl(file);
                        // Compressed entries land as name + ZipFilePostfix; uncompressed ones land
                        // under the temporary suffix in quick mode, otherwise directly under the
                        // final name.
                        if (file.Compressed)
                        {
                            webDownload.DownloadFileAsync(uri, filePath + ZipFilePostfix);
                        }
                        else
                        { 
                            if (IsQuickComparison)
                                webDownload.DownloadFileAsync(uri, filePath + "." + tempNoCompressedFile);
                            else
                                webDownload.DownloadFileAsync(uri, filePath);
                        }
                        // If UpdateDetectionTimer raises DetectionTimeout before completion, the
                        // wait ends with a timeout error. The handler is detached after the wait
                        // so it cannot fire for a later file.
                        Action timeout = () =>
                        {
                            lastException = new Exception("更新下载进度超时");
                            autoEvent.Set();
                        };
                        UpdateDetectionTimer.DetectionTimeout += timeout;

                        autoEvent.WaitOne();
                        UpdateDetectionTimer.DetectionTimeout -= timeout;
                        // After a timeout the transfer may still be running; it is cancelled
                        // before disposing the client.
                        webDownload.CancelAsync();
                        webDownload.Dispose();
                        UpdateDetectionTimer.Stop();
                        //是否下载成功
                        if (lastException != null)
                        {
                            // The inner exception is logged, and rethrowing sends the file to the
                            // catch below, which records its index for the retry pass.
                            Log.LogError("Uri:"+uri.AbsoluteUri+ " Error info:" + lastException.InnerException, null);
                            throw lastException;
                        }
                        //解压下载文件
                        if (IsQuickComparison)
                        {
                            //重命名
                            var tempFileName = ChangeFileName(file);
                            // In quick mode ChangeFileName has just moved the current file in
                            // WorkingPath aside to the C#UCF_TEMP name, killing the main app once
                            // if the move fails, so the new copy can take its place; RestoreFiles
                            // can later roll that back.
                            if (file.Compressed)
                            {
                                //解压到临时文件
                                FastZip fz = new FastZip();
                                if (File.Exists(filePath + ZipFilePostfix))
                                {
                                    // Extracts into the file's folder, overwriting existing files
                                    // without asking and restoring the stored entry times; the
                                    // archive is then deleted.
                                    fz.ExtractZip(filePath + ZipFilePostfix, dirp, FastZip.Overwrite.Always, null, "", "", true);
                                    File.Delete(filePath + ZipFilePostfix);
                                }
                            }
                            else
                            {
                                //直接重命名下载的文件
                                ChangeNoCompressedFileName(file);
                            }
                            //修改时间
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                //修改下载文件时间
                                if (File.Exists(filePath))
                                {
                                    // Stamps the listed times on the file through the UI
                                    // dispatcher, without waiting. The quick-comparison check
                                    // relies on these times matching on the next run.
                                    File.SetCreationTime(filePath, file.CreationTime);
                                    File.SetLastAccessTime(filePath, file.LastAccessTime);
                                    File.SetLastWriteTime(filePath, file.LastWriteTime);
                                }
                            }));
                        }
                        else
                        {
                            // Normal mode extracts the archive the same way. An uncompressed file
                            // is already at its final path and needs no step.
                            if (file.Compressed)
                            {
                                //解压下载文件
                                FastZip fz = new FastZip();
                                fz.ExtractZip(filePath + ZipFilePostfix, dirp, FastZip.Overwrite.Always, null, "", "", true);
                                File.Delete(filePath + ZipFilePostfix);
                            }
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                //修改下载文件时间
                                if (File.Exists(filePath))
                                {
                                    File.SetCreationTime(filePath, file.CreationTime);
                                    File.SetLastAccessTime(filePath, file.LastAccessTime);
                                    File.SetLastWriteTime(filePath, file.LastWriteTime);
                                }
                            }));
                            // Passes the progress from before this file is added, so a write
                            // happens here only when progress had already reached 100.
                            WriteFileText(allFileProgress);
                        }
                        allFileDownSize += file.FileSize;
                        // Adds the whole listed size of the file, replacing the partial byte count
                        // used while it downloaded.
                        allFileProgress = allFileSize == 0 ? 100L * (i + 1) / UpdateInfo.Files.Count : 100L * allFileDownSize / allFileSize;
                        // Quick mode skips the local list and version files entirely in this
                        // method.
                        if (allFileProgress== 100 && !IsQuickComparison)
                        {
                            WriteFileText(allFileProgress);
                        }
                        lock (this)
                        {
                            if (allFileProgress == 100L)
                            {
                                // Done under the same lock as progress events so cleanup does not
                                // interleave with a late event.
                                DeleteDir(deleteDirs);
                            }
                            
                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 100, allFileProgress));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed file keeps overall progress where it was and reports 0 with
                        // "下载失败". Its index goes to the retry list, and the timer is stopped so no
                        // timeout fires during the next file.
                        Log.LogException(ex);
                        Log.LogError("file download fail"+file.FileName, location);
                        //清除超时检测
                        UpdateDetectionTimer.Stop();
                        failedFileIndexs.Add(i);
                        lock (this)
                        {
                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 0, allFileProgress, "下载失败"));
                        }
                        //拉下的文件没有下载成功
                        Log.LogError("file download fail" + file.FileName, location);
                    }
                    finally
                    {
                        //修改下载文件时间
                        if (!IsQuickComparison)
                        {
                            // Normal mode also stamps times here, after success or failure; a file
                            // left by an earlier run keeps the listed times.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (File.Exists(filePath))
                                {
                                    File.SetCreationTime(filePath, file.CreationTime);
                                    File.SetLastAccessTime(filePath, file.LastAccessTime);
                                    File.SetLastWriteTime(filePath, file.LastWriteTime);
                                }
                            }));
                        }
                    }
                }
            }
            // The deferred list is written even after a cancel; a failure to write it is only
            // logged.
            if (DeletefileAfterDownload)
            {
                try
                {
                    SaveLaterDelete(laterDeleteFiles, "UCF_LaterDeleteFilelist.dat");
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                }
            }
            // Anything short of 100 starts the retry pass with the running totals. False is
            // returned even if every retry then succeeds, so callers learn the outcome from
            // ProgressChanged or UpdateErrored.
            if (allFileProgress != 100L)
            {
                //重试下载
                DownloadFailedFiles(failedFileIndexs, allFileSize, allFileDownSize);
                return false;
            }
            return true;
        }
        #region 拼接下载地址
        public Uri CombineUrl(WebUpdateFileInfo file)
        {
            Uri uri;
            string url = ServerAddr.TrimEnd('/') + @"/";
            string subAddr;
            // Only the exact SubPath ".\" means the server root; any other value, including "."
            // alone, is used as a folder.
            if (file.SubPath == ".\\")
            {
                subAddr = "";
            }
            else
            {
                if (IsUsePrivateCode)
                {
                    // With private coding both the folder and the name are encoded with
                    // StrToUnicode before escaping, the reverse of the decoding done when the list
                    // was read.
                    subAddr = UpdateCodeHelper.StrToUnicode(file.SubPath) + @"/";
                }
                else
                {
                    subAddr = file.SubPath + @"/";

                }
            }
            string fileName = file.FileName;
            if (IsUsePrivateCode)
            {
                fileName = UpdateCodeHelper.StrToUnicode(file.FileName);
            }
            if (file.Compressed)
            {
                fileName = fileName + ZipFilePostfix;
            }
            uri = new Uri(url + Uri.EscapeDataString(subAddr + fileName));
            return uri;
        }
        #endregion
        #region 多线程下载文件列表
        /// <summary>
        /// Builds the job list for the multi-threaded path instead of downloading here.
        /// Out-of-folder entries are skipped, and removed entries report 100 for the file and 0
        /// overall. Extraction and time stamping are not done here.
        /// </summary>
        public DownLoadFile SetMultUpFile()
        {
            DownLoadFile df = new DownLoadFile();
            for (int i = 0; i < UpdateInfo.Files.Count; i++)
            {
                var file = UpdateInfo.Files[i];
                if (!IsInsideFolder(DownloadPath, file) || !IsInsideFolder(WorkingPath, file))
                {
                    Log.LogError("file path out of update folder: " + file.FilePath + "\\" + file.FileName, null);
                    continue;
                }
                if (file.Status == FileStatus.Removed)
                {
                    // 删除的文件不下载：主程序结束后由 Restart 经 DeleteWaitFiles 删除
                    WaitDeleteFiles.Add(file);
                    OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 100, 0));
                    continue;
                }
                string filePath = Path.Combine(DownloadPath, file.FilePath, file.FileName);
                string uri = CombineUrl(file).AbsoluteUri;
                string dirp = filePath.Substring(0, filePath.LastIndexOf('\\'));
                if (!Directory.Exists(dirp))
                {
                    Directory.CreateDirectory(dirp);
                }
                // Each job gets the URL, the target folder, the FileId used in progress events and
                // the local name, with ZipFilePostfix for compressed entries so the name matches
                // the URL.
                df.AddDown(uri, dirp, file.FileId, file.Compressed ? file.FileName + ZipFilePostfix : file.FileName);
            }
            return df;
        }
        #endregion
        /// <summary>
        /// The caller's list is reversed in place, so folders are visited newest first. Only
        /// folders with no files or subfolders are deleted; a folder with contents is left alone.
        /// </summary>
        private void DeleteDir(List<string> deletedirs)
        {
            if (deletedirs != null && deletedirs.Count > 0)
            {

                deletedirs.Reverse();
                
                foreach(var item in deletedirs)
                {
                    if (Directory.Exists(item))
                    {
                        DirectoryInfo dir = new DirectoryInfo(item);
                        if (dir != null && dir.GetFileSystemInfos().Length == 0)
                            dir.Delete();
                    }
                }
            }
        }
        /// <summary>
        /// Does nothing below 100. At 100 it runs ClearUnnecessaryFiles, rewrites filelist.xml in
        /// DownloadPath from UpdateInfo and rewrites fileversion.xml from FileVersion. On the first
        /// call per instance, any existing fileversion.xml is copied to fileversion_old.xml
        /// beforehand. Errors are logged and rethrown.
        /// </summary>
        internal void WriteFileText(long allFileProgress = 0)
        {
            if (allFileProgress == 100)
            {
                AutoUpdater.ClearUnnecessaryFiles(UpdateInfo, DownloadPath, IsQuickComparison);
                var filelist = Path.Combine(DownloadPath, "filelist.xml");
                var fileVersionPath = Path.Combine(DownloadPath, "fileversion.xml");
                try
                {
                    if (!Directory.Exists(DownloadPath))
                        Directory.CreateDirectory(DownloadPath);

                    File.Delete(filelist);
                    File.WriteAllText(filelist, UpdateInfo.Serialize(), Encoding.UTF8);
                    if(!IsWriteOldFileVersion)
                    {
                        var fileOldVersionPath = Path.Combine(DownloadPath, "fileversion_old.xml");
                        if(File.Exists(fileVersionPath))
                            File.Copy(fileVersionPath, fileOldVersionPath);
                        IsWriteOldFileVersion = true;
                    }
                    File.Delete(fileVersionPath);
                    File.WriteAllText(fileVersionPath, FileVersion.Serialize(), Encoding.UTF8);
                }
                catch (Exception e)//退出更新
                {
                    Log.LogError("write file conf to local fail: " + filelist, null);
                    throw e;
                }
            }
        }
        /// <summary>
        /// Makes sure the old version file is copied only once per instance, before the first
        /// rewrite of fileversion.xml.
        /// </summary>
        private bool IsWriteOldFileVersion = false;
        /// <summary>
        ///下载失败文件重试.
        /// </summary>
        public void DownloadFailedFiles(List<int> fileIndexs, long allFileSize, long allFileDownSize)
        {
            long allFileProgress = 0;
            int currentRetry = 0; //当前重试次数
            for (int i = 0; i < fileIndexs.Count; i++)
            {
                // The indexes must still point into the current UpdateInfo.Files, which is why the
                // list must not change between the main pass and this one.
                var file = UpdateInfo.Files[fileIndexs[i]];
                if (!IsInsideFolder(DownloadPath, file) || !IsInsideFolder(WorkingPath, file))
                {
                    Log.LogError("file path out of update folder: " + file.FilePath + "\\" + file.FileName, null);
                    continue;
                }
                //获取需要下载文件的完整路径
                string filePath = Path.Combine(DownloadPath, file.FilePath, file.FileName);
                try
                {
                    Exception lastException = null;
                    //如果文件存在就先删除
                    if (!IsQuickComparison)
                    {
                        // A leftover file that already matches the hash counts as done with a
                        // "file exists" message; a mismatching one is deleted before downloading
                        // again.
                        if (File.Exists(filePath))
                        {
                            //校验下载的文件
                            if (PublicM.CheckFileHash(filePath, file, UpdateInfo.DigestAlgorithm))
                            {
                                allFileDownSize += file.FileSize;
                                // Progress starts from the bytes carried over from the main pass.
                                // With a total of 0 it counts among the retried files only: 1 of 2
                                // gives 50.
                                allFileProgress = allFileSize == 0 ? 100L * (i + 1) / fileIndexs.Count : 100L * allFileDownSize / allFileSize;
                                OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 100, allFileProgress, Resources
                                    .WebFileUpdater_UpdateFiles_fileExist));
                                continue;
                            }

                            AutoUpdater.SetNormalAttribute(filePath);
                            File.Delete(filePath);
                        }
                    }

                    //创建目录
                    string dirp = filePath.Substring(0, filePath.LastIndexOf('\\'));
                    if (!Directory.Exists(dirp))
                    {
                        Directory.CreateDirectory(dirp);
                    }

                    //下载具体文件
                    WebClientEx webDownload = new WebClientEx();
                    AutoResetEvent autoEvent = new AutoResetEvent(false);

                    ServicePointManager.MaxServicePoints = 100;
                    webDownload.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    bool finished = false;

                    webDownload.DownloadFileCompleted += (compS, compE) =>
                    {
                        lastException = compE.Error;
                        autoEvent.Set();
                    };

                    // Unlike the main pass, no inactivity timer is attached, so a stalled retry
                    // waits until WebClient itself reports completion or an error.
                    webDownload.DownloadProgressChanged += (changeS, changeE) =>
                    {
                        lock (this)
                        {
                            if (finished)
                            {
                                return;
                            }
                            if (changeE.BytesReceived == changeE.TotalBytesToReceive)
                            {
                                finished = true;
                            }
                            else
                            {
                                allFileProgress = 100L * (allFileDownSize + changeE.BytesReceived) / allFileSize;
                                if (allFileProgress >= 100)
                                {
                                    allFileProgress = 99;
                                }

                                OnProcessChanged(new ProgressChangedEventArgs(file.FileId, changeE.ProgressPercentage, allFileProgress));
                            }
                        }
                    };
                    //到服务器连接下载文件
                    Uri uri = CombineUrl(file);
                    if (file.Compressed)
                    {
                        webDownload.DownloadFileAsync(uri, filePath + ZipFilePostfix);
                    }
                    else
                    {
                        if (IsQuickComparison)
                            webDownload.DownloadFileAsync(uri, filePath + "." + tempNoCompressedFile);
                        else
                            webDownload.DownloadFileAsync(uri, filePath);
                    }

                    // Blocks until the completed handler fires; its error, if any, goes to the
                    // retry logic through the throw below.
                    autoEvent.WaitOne();
                    webDownload.CancelAsync();
                    webDownload.Dispose();
                    //是否下载成功
                    if (lastException != null)
                    {
                        throw lastException;
                    }

                    //解压下载文件
                    if (IsQuickComparison)
                    {
                        //重命名
                        var tempFileName = ChangeFileName(file);
                        if (file.Compressed)
                        {
                            //解压到临时文件
                            FastZip fz = new FastZip();
                            if (File.Exists(filePath + ZipFilePostfix))
                            {
                                fz.ExtractZip(filePath + ZipFilePostfix, dirp, FastZip.Overwrite.Always, null, "", "", true);
                                File.Delete(filePath + ZipFilePostfix);
                            }
                        }
                        else
                        {
                            //直接重命名下载的文件
                            ChangeNoCompressedFileName(file);
                        }
                        //修改时间
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            //修改下载文件时间
                            if (File.Exists(filePath))
                            {
                                File.SetCreationTime(filePath, file.CreationTime);
                                File.SetLastAccessTime(filePath, file.LastAccessTime);
                                File.SetLastWriteTime(filePath, file.LastWriteTime);
                            }
                        }));
                    }
                    else
                    {
                        if (file.Compressed)
                        {
                            //解压下载文件
                            FastZip fz = new FastZip();
                            fz.ExtractZip(filePath + ZipFilePostfix, dirp, FastZip.Overwrite.Always, null, "", "", true);
                        }
                    }

                    allFileDownSize += file.FileSize;
                    allFileProgress = allFileSize == 0 ? 100L * (i + 1) / fileIndexs.Count : 100L * allFileDownSize / allFileSize;
                    // As in the main pass, local list and version files are written only in normal
                    // mode and only once progress reaches 100.
                    if (allFileProgress == 100 && !IsQuickComparison)
                    {
                        WriteFileText(allFileProgress);
                    }
                    lock (this)
                    {
                        OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 100, allFileProgress));
                    }

                    // The counter is shared across files, so resetting it on success gives every
                    // file the full number of retries.
                    currentRetry = 0;
                }
                catch (Exception)
                {
                    //重试
                    if (currentRetry >= _retryCount)
                    {
                        OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 0, allFileProgress, Resources
                            .WebFileUpdater_UpdateFiles_DownLoadFailPleaseRetry));

                        //拉下的文件没有下载成功
                        Log.LogError("file download fail" + file.FileName, null);
                        OnUpdateErrored(EventArgs.Empty);
                        return;
                    }

                    currentRetry++;
                    i--;
                    // Shows a per-second countdown: with retry_countdown 10 the messages count 10
                    // down to 1, sleeping one second each, then clear the message before retrying.
                    for (int j = 0; j < _retryCountDown; j++)
                    {
                        OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 0, allFileProgress, string.Format(Resources
                            .WebFileUpdater_UpdateFiles_DownLoadFail_SecondsRetry, (_retryCountDown - j))));
                        Thread.Sleep(1000);
                    }
                    OnProcessChanged(new ProgressChangedEventArgs(file.FileId, 0, allFileProgress, ""));
                }
                finally
                {
                    //修改下载文件时间
                    if (!IsQuickComparison)
                    {
                        // Unlike the main pass, times are set synchronously here rather than
                        // through the UI dispatcher.
                        if (File.Exists(filePath))
                        {
                            File.SetCreationTime(filePath, file.CreationTime);
                            File.SetLastAccessTime(filePath, file.LastAccessTime);
                            File.SetLastWriteTime(filePath, file.LastWriteTime);
                        }
                    }
                }
            }
        }
        #endregion

        #region 更新文件
        /// <summary>
        ///     更新文件.
        /// </summary>
        public void UpdateFiles()
        {
            // Runs SyncUpdateFiles through delegate BeginInvoke and returns at once. The boolean
            // result is dropped and only the elapsed milliseconds are logged, so callers follow
            // the update through events.
            Action action = () =>
            {
                Stopwatch updateTime = new Stopwatch();
                updateTime.Start();
                SyncUpdateFiles();
                updateTime.Stop();
                Log.LogInfo("下载文件耗时:" + updateTime.ElapsedMilliseconds, null);
            };
            action.BeginInvoke(null, null);
        }
        private static bool IsInsideFolder(string basePath, WebUpdateFileInfo file)
        {
            // The root is normalised to end in exactly one separator, and an empty base means the
            // current directory. With base "C:\app", "..\x.dll" resolves to "C:\x.dll", which does
            // not start with "C:\app\", so the entry is rejected; the trailing separator also
            // stops "C:\app2" from passing.
            var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(root, file.FilePath, file.FileName));
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves the current file in WorkingPath to name.C#UCF_TEMP. It returns an empty string
        /// when the entry is outside WorkingPath or has no local file. Otherwise the temp path is
        /// recorded in ChangeNameFlies and returned.
        /// </summary>
        private string ChangeFileName(WebUpdateFileInfo file, bool retry = true)
        {
            if (!IsInsideFolder(WorkingPath, file))
                return string.Empty;
            var filePath = Path.Combine(WorkingPath, file.FilePath, file.FileName);
            if (!File.Exists(filePath))
                return string.Empty;
            var tempfilePath = filePath + "." + tempFileSuffix;
            try
            {
                try
                {
                    // A leftover temp file from an earlier run is removed first, because File.Move
                    // fails when the target name already exists.
                    if (File.Exists(tempfilePath))
                        File.Delete(tempfilePath);
                }
                catch(Exception e)
                {
                    Log.LogError("ChangeFileName  fail"+file.FileName+"Error info:"+ e+"----执行将被占用文件改名操作", null);
                    Random ran = new Random();
                    // Random.Next(10000, 100000) gives 10000 to 99999, so an undeletable temp file
                    // is moved to its name plus five digits. Up to two numbers are tried.
                    var randomString = tempfilePath + ran.Next(10000, 100000).ToString();
                    if (!File.Exists(randomString))
                    {
                        File.SetAttributes(tempfilePath, FileAttributes.Normal);
                        File.Move(tempfilePath, randomString);
                    }
                    else
                    {
                        randomString = tempfilePath + ran.Next(10000, 100000).ToString();
                        if (!File.Exists(randomString))
                        {
                            File.SetAttributes(tempfilePath, FileAttributes.Normal);
                            File.Move(tempfilePath, randomString);
                        }
                    }
                }
                try
                {
                    // Attribute errors are ignored; the move below is what decides success.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                }
                catch (Exception) { }
                File.Move(filePath, tempfilePath);
            }
            catch (Exception e)
            {
                // The first failure kills every process named like AppExePath, waits 100 ms and
                // tries once more with retry off; a second failure is only logged.
                if (retry)
                {
                    KillMainApp();
                    Thread.Sleep(100);
                    return ChangeFileName(file, false);
                }
                Log.LogError("ChangeFileName  fail"+ file.FileName + "Error info:" + e, null);
            }
            ChangeNameFlies.Add(tempfilePath);
            return tempfilePath;
        }

        /// <summary>
        /// Stops the download loop, then undoes the quick-mode swap for each entry inside
        /// WorkingPath. Where both the new file and the C#UCF_TEMP copy exist, the new file is
        /// moved to .C#rollback_temp and the old one restored. Leftover archives and temporary
        /// downloads are moved to that name as well.
        /// </summary>
        public void RestoreFiles()
        {
            //停止更新
            _cancelUpdate = true;
            foreach (var file in UpdateInfo.Files)
            {
                try
                {
                    if (!IsInsideFolder(WorkingPath, file))
                        continue;
                    var filePath = Path.Combine(WorkingPath, file.FilePath, file.FileName);
                    var tempfilePath = filePath + "." + tempFileSuffix;
                    if (File.Exists(filePath) && File.Exists(tempfilePath))
                    {
                        File.Move(filePath, filePath + ".C#rollback_temp");
                        File.Move(tempfilePath, filePath);
                    }

                    if (File.Exists(filePath + ZipFilePostfix))
                    {
                        File.Move(filePath + ZipFilePostfix, filePath + ".C#rollback_temp");
                    }
                    if (File.Exists(filePath + "." + tempNoCompressedFile))
                    {
                        File.Move(filePath + "." + tempNoCompressedFile, filePath + ".C#rollback_temp");
                    }
                }
                catch (Exception)//此处异常直接忽略
                {
                }
            }
        }

        /// <summary>
        /// 删除待删除的文件.
        /// </summary>
        public void DeleteWaitFiles()
        {
            Log.LogWarn(string.Format("开始删除待删除的文件"), "DeleteWaitFiles");
            foreach (var file in WaitDeleteFiles)
            {
                var filePath = Path.Combine(WorkingPath, file.FilePath, file.FileName);
                try
                {
                    // In the 服务程序更新模式 mode the files are left in place; otherwise attributes are
                    // cleared and each file deleted. A failed deletion falls back to renaming with
                    // the C#UCF_TEMP suffix, and a failed rename is only logged.
                    if (File.Exists(filePath) && FileVersion.UpdateMode != FileUpdateMode.服务程序更新模式)
                    {
                        AutoUpdater.SetNormalAttribute(filePath);
                        File.Delete(filePath);
                    }
                }
                catch (Exception)
                {
                    Log.LogWarn(string.Format("kill主程序后删除失败尝试重命名", file.FileName), "DeleteWaitFiles");
                    try
                    {
                        File.Move(filePath, filePath + "." + tempFileSuffix);
                    }
                    catch (Exception)
                    {
                        Log.LogWarn(string.Format("kill主程序后重命名失败不做处理", file.FileName), "DeleteWaitFiles");
                    }
                }
            }
        }

        /// <summary>
        /// 已重命名的文件列表
        /// </summary>
        private List<string> ChangeNameFlies = new List<string>(); 
        private void KillMainApp()
        {
            // Matches processes by the exe name without extension alone, so every process with
            // that name is killed whatever folder it runs from.
            var  name= Path.GetFileNameWithoutExtension(AppExePath);
            var processes = Process.GetProcessesByName(name);
            if (processes != null && processes.Length > 0)
            {
                for(int i = 0; i < processes.Length; i++)
                {
                    processes[i].Kill();
                }
            }
        }

        /// <summary>
        ///  需要更新未压缩文件
        /// </summary>
        /// <param name="file"></param>
        /// <param name="retry"></param>
        /// <returns></returns>
        private string ChangeNoCompressedFileName(WebUpdateFileInfo file, bool retry = true)
        {
            // Moves name.C#UCF_NoCompressedFile in WorkingPath onto the final name. It returns an
            // empty string when the entry is outside WorkingPath or no temp file exists. The
            // failure branch below decides whether to retry, tolerate or throw.
            if (!IsInsideFolder(WorkingPath, file))
                return string.Empty;
            var tempfilePath = Path.Combine(WorkingPath, file.FilePath, file.FileName) + "." + tempNoCompressedFile;
            if (!File.Exists(tempfilePath))
                return string.Empty;
            var filePath = Path.Combine(WorkingPath, file.FilePath, file.FileName);
            try
            {

                File.SetAttributes(tempfilePath, FileAttributes.Normal);
                File.Move(tempfilePath, filePath);
            }
            catch (Exception e)
            {
                Log.LogError("ChangeNoCompressedFileName  fail" + file.FileName + "Error info:" + e, null);
                // In quick mode a failed rename is tolerated for a path containing "Cef" that ends
                // in pak, bin or dat, such as "...\Cef\locales.pak". Only the existing file's
                // LastWriteTime is set, so the next quick check sees it as current.
                if (IsQuickComparison && filePath.Contains("Cef") &&
                     (filePath.EndsWith("pak") || filePath.EndsWith("bin") || filePath.EndsWith("dat")))
                {
                    Log.LogError("ChangeNoCompressedFileName  fail对cef文件夹下的文件进行修改修改时间操作,此文件名为" + file.FileName + "该操作不影响自动更新程序的使用", null);
                    File.SetLastWriteTime(filePath, file.LastWriteTime);
                }
                else
                {
                    // Any other failure kills the main app once and retries after 100 ms; the
                    // second failure is rethrown to the caller.
                    if (retry)
                    {
                        KillMainApp();
                        Thread.Sleep(100);
                        return ChangeNoCompressedFileName(file, false);
                    }
                    else
                        throw e;
                }
                return filePath;
            }
            return filePath;
        }
        #endregion

        #region 重启客户端
        /// <summary>
        /// 重启客户端
        /// </summary>
        /// <param name="appExecutablePath"></param>
        public void Restart(string language, string appExecutablePath, string logDir, string fileVerPath, string parameters)
        {
            string msg;
            string location = "public void Restart()";
            //更新更新程序
            var umFileName = AppconfigManager.GetAppSetting("manager", "TORREBEX.UpdateManager.exe");
            // The update manager and the zip library are replaced from DownloadPath first, so the
            // copy started below is the newest one available.
            UpdateManagerTool(umFileName);
            //启动更新管理程序
            string updateFilePath = DownloadPath;
            string workingPath = WorkingPath;
            string appPath = appExecutablePath;
            // The arguments are joined with spaces, so spaces inside each value become "?" to keep
            // exactly nine tokens. "C:\Program Files\app" is sent as "C:\Program?Files\app".
            // BackUpHelper.BackUpPath is passed as it is.
            updateFilePath = updateFilePath.Replace(" ", "?");
            workingPath = workingPath.Replace(" ", "?");
            appPath = appPath.Replace(" ", "?");
            logDir = logDir.Replace(" ", "?");
            fileVerPath = fileVerPath.Replace(" ", "?");
            parameters = parameters.Replace(" ", "?");
            string arguments =
                string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8}", language, updateFilePath, workingPath, appPath, logDir, fileVerPath, IsQuickComparison ? "true" : "false", parameters, BackUpHelper.BackUpPath);
#region 结束当前主程序进程
            try
            {
                string appName = Path.GetFileNameWithoutExtension(AppExePath);
                Process[] Procs = Process.GetProcessesByName(appName);
                if (Procs.Length > 0)
                {
                    // Only processes whose recorded ExePath equals AppExePath are killed, so a
                    // same-named program run from another folder is left alone. A failed kill is
                    // logged and the loop continues.
                    List<UcfProcessInfo> list = ProcessHelper.GetProcessInfos();
                    foreach (Process proc in Procs)
                    {
                        UcfProcessInfo info = ProcessHelper.FindProcessInfo(list, proc.Id);
                        if (info == null)
                        {
                            continue;
                        }
                        try
                        {
                            string processName = Path.GetFileNameWithoutExtension(info.ProcessName);
                            if (processName == appName && info.ExePath == AppExePath)
                            {
                                proc.Kill();
                            }
                        }
                        catch (Exception e)
                        {
                            msg = string.Format("{0} {1}_{2} {3}!({4})", Resources.logKillMainProcess, appName, proc.Id, Resources.logFail, e.Message);
                            Log.LogError(msg, location);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while enumerating processes aborts the restart with
                // StartUpdateManagerFail before the manager is started.
                msg = string.Format(Resources.WebFileUpdater_Restart_startUpdateManagerFailWithException, umFileName, e);
                Log.LogError(msg, location);
                throw new UpgradeException((int)ErrorCode.StartUpdateManagerFail, msg);
            }
#endregion
            // Pending deletions run only after the main app processes have been ended.
            DeleteWaitFiles();
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,umFileName),
                Arguments = arguments,
                UseShellExecute = false
            };
            #region 启动更新程序
            var process = new Process
            {
                StartInfo = startInfo
            };
            try
            {
                // A false result throws inside the try, so the catch below wraps it again with the
                // exception text; either way the caller gets StartUpdateManagerFail.
                if (!process.Start())
                {
                    msg = string.Format(Resources.WebFileUpdater_Restart_startUpdateManagerFail, umFileName);
                    Log.LogError(msg, location);
                    throw new UpgradeException((int)ErrorCode.StartUpdateManagerFail, msg);
                }
            }
            catch (Exception e)
            {
                msg = string.Format(Resources.WebFileUpdater_Restart_startUpdateManagerFailWithException, umFileName, e);
                Log.LogError(msg, location);
                throw new UpgradeException((int)ErrorCode.StartUpdateManagerFail, msg);
            }
#endregion
            // After a successful start the WPF application is shut down and the process exits with
            // code 0, so this method does not return normally.
            System.Windows.Application.Current.Shutdown();
            Environment.Exit(0);
        }

        public int Restart(string parameters)
        {
            #region 结束当前主程序进程
            try
            {
                // Same targeted kill as the other overload, but every error is ignored so the
                // relaunch below always runs.
                string appName = Path.GetFileNameWithoutExtension(AppExePath);
                Process[] Procs = Process.GetProcessesByName(appName);
                if (Procs.Length > 0)
                {
                    List<UcfProcessInfo> list = ProcessHelper.GetProcessInfos();
                    foreach (Process proc in Procs)
                    {
                        UcfProcessInfo info = ProcessHelper.FindProcessInfo(list, proc.Id);
                        if (info == null)
                        {
                            continue;
                        }
                        try
                        {
                            string processName = Path.GetFileNameWithoutExtension(info.ProcessName);
                            if (processName == appName && info.ExePath == AppExePath)
                            {
                                proc.Kill();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            #endregion
            RefreshDesktop();
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(AppExePath);
                // Parameters are passed only when non-empty and not the literal string "null".
                if (!string.IsNullOrEmpty(parameters) && parameters != "null")
                    startInfo.Arguments = parameters;
                Process restartApp = new Process();
                restartApp.StartInfo = startInfo;
                restartApp.Start();
            }
            catch (Exception ex)
            {
                // A launch failure is only logged; the updater still shuts down, so the return
                // value is never reached.
                Log.LogError("start main app fail: " + AppExePath + " " + ex, null);
            }
            System.Windows.Application.Current.Shutdown();
            Environment.Exit(0);
            return 0;
        }
        private static void RefreshDesktop()
        {
            // Calls the shell change-notification API with fixed event and flag values and no item
            // pointers.
            SHChangeNotify(0x8000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
        }
        [DllImport("Shell32.dll")]
        internal static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// 更新更新管理程序
        /// </summary>
        private void UpdateManagerTool(string umFileName)
        {
            string msg;
            string location = "private void UpdateManagerTool(string umFileName)";
            //用新的替换旧的
            var updateManagerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, umFileName);
            var tempUpdateMangerPath = Path.Combine(DownloadPath, umFileName);
            if (File.Exists(tempUpdateMangerPath))
            {
                try
                {
                    // Each tool is swapped by deleting the current copy in the base directory and
                    // moving the downloaded one in. A failure is shown in an error box and logged
                    // but not thrown, so Restart goes on with whatever copy remains.
                    AutoUpdater.SetNormalAttribute(updateManagerPath);
                    File.Delete(updateManagerPath);
                    File.Move(tempUpdateMangerPath, updateManagerPath);
                }
                catch (Exception ex)
                {
                    msg = string.Format(Resources.WebFileUpdater_UpdateManagerTool_CopyUodateManagerFail, updateManagerPath, ex);
                    Log.LogError(msg, location);
                    MsgBoxUtility.ShowError(null, msg, null, false);
                }
            }
            // The zip library is swapped the same way, independently of the manager, so one can
            // succeed while the other fails.
            var zipDllName = "ICSharpCode.SharpZipLib.dll";
            var zipDllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, zipDllName);
            var tempZipDlladPath = Path.Combine(DownloadPath, zipDllName);
            if (File.Exists(tempZipDlladPath))
            {
                try
                {
                    AutoUpdater.SetNormalAttribute(zipDllPath);
                    File.Delete(zipDllPath);
                    File.Move(tempZipDlladPath, zipDllPath);
                }
                catch (Exception ex)
                {
                    msg = string.Format(Resources.WebFileUpdater_UpdateManagerTool_CopyZipDllFail, zipDllName, ex);
                    Log.LogError(msg, location);
                    MsgBoxUtility.ShowError(null, msg, null, false);
                }
            }
        }
        #endregion

        #region 获取更新文件列表、版本文件列表
        /// <summary>
        ///  获取服务器端文件最新版本.
        /// </summary>
        public FileVersion GetUpdateFileVersion()
        {
            // Network errors propagate to the caller. The FileVersion property takes the
            // deserialized value even when it is null, while the caller then receives a new empty
            // FileVersion.
            WebClientEx webDownload = new WebClientEx();
            //读取资源
            string fileList = webDownload.DownloadString(ServerAddr.TrimEnd('/') + FileVersionConfAddr);
            webDownload.CancelAsync();
            webDownload.Dispose();
            FileVersion = FileVersion.Deserialize(fileList);
            return FileVersion ?? new FileVersion();
        }

        public FileVersion GetUpdateFileVersionByPath(string updatePath)
        {
            WebClientEx webDownload = new WebClientEx();
            try
            {
                // Reads fileversion.xml from a sub-folder of the server. It never throws for
                // download or parse failures and always returns an object, an empty FileVersion on
                // failure, without setting the FileVersion property.
                string updateVerInfo = webDownload.DownloadString(ServerAddr.TrimEnd('/') + "/" + updatePath + @"//fileversion.xml");
                FileVersion fileversion = FileVersion.Deserialize(updateVerInfo);
                webDownload.CancelAsync();
                webDownload.Dispose();

                if (fileversion == null)
                {
                    Log.LogError("read server fileversion file fail: null",null);
                    return new FileVersion();//解析版本文件失败
                }
                return fileversion; 
            }
            catch (Exception ex)
            {
                Log.LogError("read server fileversion file fail:"+ex, null);
                return new FileVersion();//版本文件访问失败
            }
        }
        /// <summary>
        ///     获取本地文件版本.
        /// </summary>
        public FileVersion GetLocalFileVersion(string path)
        {
            try
            {
                // The local file is passed through DESCryptoService.Decode before deserializing.
                // Any read, decode or parse failure is logged and yields null, which
                // GetUpdateFileListByVersionFile treats as having no local version.
                var localFileData = DESCryptoService.Decode(File.ReadAllText(path, Encoding.UTF8));
                FileVersion fileVersion = FileVersion.Deserialize(localFileData);
                return fileVersion;
            }
            catch (Exception ex)
            {
                Log.LogError("read local fileversion file fail:"+ex, null);
                return null;//版本文件访问失败
            }
        }
        #endregion

        #region XML文档解析
        /// <summary>
        ///  编码Xml文件.
        /// </summary>
        /// <param name="info">Xml文件对象.</param>
        /// <returns>Xml文档字符串.</returns>
        public static string EncodeFlieList(WebUpdateInfo info)
        {
            string buf;
            using (MemoryStream stream = new MemoryStream())
            {
                // Serializes into memory and decodes the bytes as UTF-8, returning the whole
                // document as one string.
                XmlSerializer serializer = new XmlSerializer(typeof(WebUpdateInfo));
                serializer.Serialize(stream, info);
                buf = Encoding.UTF8.GetString(stream.ToArray());
            }
            return buf;
        }

        /// <summary>
        /// 解析更新文件内容.
        /// </summary>
        /// <param name="xml">文件内容字符串.</param>
        /// <returns>Web更新文件信息.</returns>
        public WebUpdateInfo GetUpdateInfo(string xml)
        {
            string location = "GetUpdateInfo(string xml)";
            var info = new WebUpdateInfo();
            try
            {
                // A parse failure is logged and the empty object created above is returned, so
                // callers never need to handle an exception or a null from a bad document.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(WebUpdateInfo));
                    info = serializer.Deserialize(stream) as WebUpdateInfo;
                }
            }
            catch
            {
                Log.LogWarn(Resources.WebFileUpdater_GetUpdateInfo_ParseUpdateFileInfoFail, location);
            }

            return info;
        }

        #endregion

        #region 更新事件处理
        /// <summary>
        ///  收到Web端更新文件集事件.
        /// </summary>
        public event EventHandler<UpdateInfoReceivedEventArgs> UpdateInfoReceived;

        /// <summary>
        ///  ProgressChanged事件.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        ///  ProcessCanceled事件.
        /// </summary>
        public event EventHandler ProcessCanceled;

        /// <summary>
        ///     触发UpdateInfoReceived事件.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnUpdateInfoReceived(UpdateInfoReceivedEventArgs e)
        {
            // May be raised on a pool thread, since GetUpdateFileListAsyn calls it from its
            // background delegate.
            UpdateInfoReceived?.Invoke(this, e);
        }

        /// <summary>
        ///     触发ProgressChanged事件.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnProcessChanged(ProgressChangedEventArgs e)
        {
            try
            {
                // Exceptions from handlers are swallowed, so a failing progress listener cannot
                // abort a download loop.
                ProgressChanged?.Invoke(this, e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     触发ProcessCanceled事件.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnProcessCanceled(EventArgs e)
        {
            // Raised from SyncUpdateFiles when it notices the cancel flag, on whatever thread runs
            // that loop.
            ProcessCanceled?.Invoke(this, e);
        }

        /// <summary>
        ///     触发UpdateErrored事件.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnUpdateErrored(EventArgs e)
        {
            // Raised when DownloadFailedFiles gives up on a file after its last retry.
            UpdateErrored?.Invoke(this, e);
        }

        /// <summary>
        ///     更新过程发生未知错误.
        /// </summary>
        public event EventHandler UpdateErrored;
        #endregion
    }
}
