/*
 * Backs up the application's working folder before an update, on a background thread. BackUp
 * stores the updater and reads the mode and target from the update manager's config file. It
 * builds a target folder named by version and time, then runs either a recursive full copy with
 * name filters or a copy of only the files listed in the update info. All state is static and
 * shared across calls and threads: the updater, the settings, the target path, the file counter
 * and the finished flag. GetBackResult polls that flag, and the worker raises BackEndEvent when it
 * is done.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;
using TORREBEX.Tools;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// 用于备份程序
    /// </summary>
    public class BackUpHelper
    {
        /// <summary>
        /// 更新器
        /// </summary>
        private static WebFileUpdater webFileUpdater
        {
            get;
            set;
        }

        /// <summary>
        /// Joined into the full-backup file regex, so any file whose name contains a dot followed
        /// by this text is left out.
        /// </summary>
        private static string tempFileSuffix = "C#UCF_TEMP";

        /// <summary>
        /// 备份配置信息
        /// </summary>
        private static BackUpInfo BackUpInfo { get; set; }

        /// <summary>
        /// 备份地址
        /// </summary>
        public static string BackUpPath { get; set; }

        /// <summary>
        /// 进度完成
        /// </summary>
        public static event EventHandler<EventArgs> BackEndEvent;

        /// <summary>
        /// 备份文件计数
        /// </summary>
        private static int BackCount = 0;

        /// <summary>
        /// 是否备份结束
        /// </summary>
        private static bool IsBackUpOver = true;

        /// <summary>
        /// 开始备份操作
        /// </summary>
        public static void BackUp(WebFileUpdater _webFileUpdater)
        {
            // Must be assigned first, because GetBackPath and the worker both read the updater's
            // paths.
            webFileUpdater = _webFileUpdater;

            // GetAppSet returns defaults when the config cannot be read, and the default mode is
            // None. In that case no worker starts, IsBackUpOver stays true and BackEndEvent is not
            // raised.
            BackUpInfo = GetAppSet();
            if (BackUpInfo.BackupMode == BackupMode.None)
                return;

            BackUpPath = GetBackPath();
            // Cleared before the worker starts, so GetBackResult reports the backup as running as
            // soon as BackUp returns.
            IsBackUpOver = false;
                // Full and Increment are checked separately, so a mode that matches neither copies
                // nothing but still finishes normally.
                Thread thread = new Thread(new ThreadStart(() =>
                    {
                        // 用于统计完整备份时间
                        Stopwatch sw = new Stopwatch();
                        sw.Start();

                        // 全部 备份
                        if (BackUpInfo.BackupMode == BackupMode.Full)
                        {
                            StartFullBackUp(webFileUpdater.WorkingPath);
                        }
                        // 增量 备份
                        if (BackUpInfo.BackupMode == BackupMode.Increment)
                        {
                            StartIncrementBackUp(webFileUpdater.UpdateInfo);
                        }

                        // Set before the event is raised, so handlers that call GetBackResult
                        // already see the backup as finished.
                        IsBackUpOver = true;
                        sw.Stop();
                        WebFileUpdater.Log.LogInfo("备份文件耗时:" + sw.ElapsedMilliseconds.ToString());
                        // Raised on the worker thread, so handlers that touch WPF elements must
                        // marshal to the dispatcher.
                        BackEndEvent.Invoke(new object(), new EventArgs());
                    }));
                // A background thread does not keep the process alive, so exiting during a backup
                // stops the copy partway.
                thread.IsBackground = true;
                thread.Start();
        }

        /// <summary>
        /// 获取备份是否结束
        /// </summary>
        public static bool GetBackResult()
        {
            // Reports finished when no backup was ever started. Outside quick-comparison mode it
            // reports finished without looking at the flag.
            if (webFileUpdater == null)
                return true;
            if (!webFileUpdater.IsQuickComparison)
                return true;
            return IsBackUpOver;
        }

        /// <summary>
        /// 完全备份程序
        /// </summary>
        /// <param name="sourcePath">工作区源路径 <see cref="WebFileUpdater.WorkingPath"/></param>
        private static void StartFullBackUp(string sourcePath)
        {
            try
            {
                // Regex.IsMatch is unanchored, so any substring match skips a file. For example,
                // "app-1.log" and "x.pdb" are skipped, but "app-12.log" is copied because "-\d\."
                // needs exactly one digit before ".log".
                string fileFilter =  @"-\d\.log|GlobalMapEx\.dat|\.pdb|\." + tempFileSuffix+BackUpInfo.BackupFilter;
                var di = new DirectoryInfo(webFileUpdater.DownloadPath);
                var dic = new DirectoryInfo(BackUpInfo.BackupPath);
                
                string directoryFilter = string.Format( @"-Log|{0}|{1}", dic.Name, di.Name);
                directoryFilter = directoryFilter.Replace(@"\", @"\\");
                // Errors are logged here. The worker still marks the backup over and raises the
                // event.
                CopyDir(sourcePath, BackUpPath, fileFilter, directoryFilter);
            }
            catch (Exception ex)
            {
                WebFileUpdater.Log.LogException(ex);
            }
        }

        /// <summary>
        /// 增量备份
        /// </summary>
        /// <param name="webUpdateInfo"></param>
        private static void StartIncrementBackUp(WebUpdateInfo webUpdateInfo)
        {
            // BackCount is static, so it is reset for each run.
            BackCount = 0;
            for (int i = 0; i < webUpdateInfo.Files.Count; i++)
            {
                WebUpdateFileInfo file = webUpdateInfo.Files[i];

                IncrementInfo info = new IncrementInfo()
                {
                    FileName = file.FileName,
                    FilePath = file.FilePath
                };

                // For example, WorkingPath C:\App, FilePath "plugins" and FileName "a.dll" copy
                // C:\App\plugins\a.dll to <BackUpPath>\plugins\a.dll.
                string sourceFullPath = Path.Combine(webFileUpdater.WorkingPath, info.FilePath, info.FileName);
                string aimDirectory = Path.Combine(BackUpPath, info.FilePath);
                // The target subfolder is created even when the source file turns out not to
                // exist.
                if (!Directory.Exists(Path.Combine(BackUpPath, info.FilePath)))
                    Directory.CreateDirectory(aimDirectory);

                string aimFullPath = Path.Combine(aimDirectory, info.FileName);

                // A file not present in the working folder has nothing to back up but still counts
                // toward the total. A file that cannot be copied is logged and also counts.
                try
                {
                    if (File.Exists(sourceFullPath))
                        File.Copy(sourceFullPath, aimFullPath, true);
                }
                catch (Exception ex)
                {
                    WebFileUpdater.Log.LogException(ex);
                }
                BackCount++;



                // The parameter is the same UpdateInfo, so the count reaches the total after the
                // last entry; this return coincides with the loop's normal end. An empty list
                // skips the loop, and the worker sets the flag anyway.
                if (BackCount == webFileUpdater.UpdateInfo.Files.Count())
                {
                    IsBackUpOver = true;

                    return;
                }


            }
        }

        /// <summary>
        /// 从配置文件中读取备份信息
        /// </summary>
        /// <returns></returns>
        private static BackUpInfo GetAppSet()
        {
            BackUpInfo backupinfo = new BackUpInfo();
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;

                // Reads one fixed config file from the base directory, not the executing
                // assembly's own config as AppconfigManager.GetConfig does.
                xmldoc.Load(AppDomain.CurrentDomain.BaseDirectory + "TORREBEX.WPF.UpdateManager.exe.config");
                XmlElement xn = xmldoc.DocumentElement;
                foreach (XmlNode xe1 in xn)
                {
                    if (xe1.Name.Equals("appSettings"))
                    {
                        foreach (XmlNode xe2 in xe1.ChildNodes)
                        {
                            // This depends on attribute order: the first attribute is taken as the
                            // key and the second as the value, as in <add key="backupMode"
                            // value="2"/>. Comment nodes are named "#comment", so the Name check
                            // passes them over.
                            if (xe2.Name.Equals("add") && xe2.Attributes[0].Value.Equals("backupMode"))
                            {
                                // A non-integer value, or an add element without attributes,
                                // throws and reaches the catch. Settings read before the failure
                                // are kept.
                                backupinfo.BackupMode = (BackupMode)int.Parse(xe2.Attributes[1].Value);
                            }

                            if (xe2.Name.Equals("add") && xe2.Attributes[0].Value.Equals("backupPath"))
                            {
                                backupinfo.BackupPath = xe2.Attributes[1].Value;
                            }
                        }
                        // Only the first appSettings element is examined.
                        break;
                    }
                }

                return backupinfo;
            }
            catch (Exception)
            {
                return backupinfo;
            }
        }

        /// <summary>
        /// 获取备份文件夹
        /// </summary>
        /// <returns></returns>
        private static string GetBackPath()
        {
            string backPath = BackUpInfo.BackupPath;

            if (!backPath.Contains(":"))
                backPath = AppDomain.CurrentDomain.BaseDirectory + @"\" + backPath;   

            var di = new DirectoryInfo(backPath);
            backPath = di.FullName;

            // 获取当前更新以前的运行文件的版本号
            string ver = GetMainAppVersion(webFileUpdater.AppExePath);
            DateTime dt = DateTime.Now;
       
            string newPath = String.Format(@"{0}\{1}_{2}", backPath, ver, dt.ToString("yyyy-MM-dd_HHmmss"));

            var newdi = new DirectoryInfo(newPath);

            return newdi.FullName;

        }

        /// <summary>
        /// 获取程序版本
        /// </summary>
        /// <param name="appFilename"></param>
        /// <returns></returns>
        private static string GetMainAppVersion(string appFilename)
        {
            // Used when the executable is missing or has no FileVersion resource.
            string appVer = "1.0.0.0";
            if (File.Exists(appFilename))
            {
                var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(appFilename);
                if (!string.IsNullOrEmpty(fileVersionInfo.FileVersion))
                    appVer = fileVersionInfo.FileVersion;
            }
            return appVer;
        }

        /// <summary>
        /// 拷贝文件
        /// </summary>
        /// <param name="srcPath"></param>
        /// <param name="aimPath"></param>
        /// <param name="fileFilter">文件过滤正则表达式</param>
        /// <param name="directoryFilter">文件夹过正则表达式</param>
        private static void CopyDir(string srcPath, string aimPath, string fileFilter = "", string directoryFilter = "")
        {
            // Recurses depth-first. It creates each target folder, then either descends into each
            // subfolder whose name is not a substring of directoryFilter, or copies each file that
            // neither matches fileFilter as a regex nor appears as a substring of its text.
            try
            {
                // 检查目标目录是否以目录分割字符结束如果不是则添加之
                if (aimPath[aimPath.Length - 1] != Path.DirectorySeparatorChar)
                    aimPath += Path.DirectorySeparatorChar;
                // 判断目标目录是否存在如果不存在则新建之
                if (!Directory.Exists(aimPath))
                {
                    Directory.CreateDirectory(aimPath);
                }

                //操作文件夹的获取
                string[] fileList = Directory.GetFileSystemEntries(srcPath);
                foreach (string file in fileList)
                {
                    //先当作目录处理如果存在这个目录就递归Copy该目录下面的文件
                    if (Directory.Exists(file))
                    {
                        var di = new DirectoryInfo(file);
                        // Substring test, so a folder named "L" or "og" is also skipped under the
                        // full-backup filter.
                        if (directoryFilter.Contains(di.Name))
                            continue;
                        CopyDir(file, aimPath + Path.GetFileName(file), fileFilter, directoryFilter);
                    }
                    //否则直接Copy文件
                    else
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        if (Regex.IsMatch(fileInfo.Name, fileFilter))
                            continue;
                        // A second test against the raw pattern text: a file named "pdb" or "log"
                        // is skipped here even when the regex did not match it.
                        if (fileFilter.Contains(fileInfo.Name))
                            continue;

                        // Overwrites existing files, so a rerun into the same target folder
                        // replaces earlier copies.
                        File.Copy(file, aimPath + Path.GetFileName(file), true);
                    }
                }
            }
            catch (Exception)
            {
                // The first failure aborts every level of the recursion and leaves a partial copy
                // behind.
                throw;
            }
        }

        /// <summary>
        /// Compares volume roots, for example "C:\" against "D:\". An invalid or empty path throws
        /// inside and yields false.
        /// </summary>
        private static bool GetIsSameRoot(string backpath, string downloadpath)
        {
            try
            {
                string backroot = Directory.GetDirectoryRoot(backpath);
                string downloadroot = Directory.GetDirectoryRoot(downloadpath);
                if (backroot == downloadroot)
                    return true;
            }
            catch (Exception)
            {

            }
            return false;
        }
    }

}
