/*
 * Wraps a T2 file updater so an application can check for pending updates, show a WPF update
 * dialog and then hand over to an external update-manager process before exiting. The public
 * constructor borrows an already connected handler; the internal one opens its own connection from
 * a config file and initialises the file updater itself. In both cases the updater's file-list
 * event fills updateFileList, which NeedUpdate reads, whereas Update decides from the updater's
 * last update and delete lists. Restart may refresh the manager tool from the download area, kills
 * matching instances of the main executable, launches the manager with space-escaped arguments and
 * terminates the current process. Dispose unhooks the event and disposes the connection only when
 * this instance created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

using TORREBEX.Tools;
using TORREBEX.Log;
using TORREBEX.Communication;
using TORREBEX.WPF.Update.Properties;

namespace TORREBEX.WPF.Update {
    public class Updater : IDisposable
    {
        #region private member
        /// <summary>
        /// Full path of the main executable. Restart derives the process name from it and compares
        /// it with each process's ExePath, so set it before calling Restart.
        /// </summary>
        private string appExepath;
        /// <summary>
        /// Prefix joined to method names to form the method tag passed to every log call.
        /// </summary>
        private string module = "TORREBEX.Update.";

        private IHsLogger log = LogHelper.LogUpgrade;
        /// <summary>
        /// Stays null until the first file-list event arrives; after that it holds each received
        /// item's Clone() result.
        /// </summary>
        private List<T2UpdateFileInfo> updateFileList = null;

        private IT2DataHandler t2 = null;
        private T2FileUpdater updater = null;
        /// <summary>
        /// True only when the internal constructor created the connection, so Dispose never
        /// disposes a handler supplied by the caller.
        /// </summary>
        private bool ownConn = false;
        #endregion

        #region Constructor and Disposer
        /// <summary>
        /// this.t2 is assigned before the check, and a null or disconnected handler raises
        /// UpgradeException with T2ConnectionError. The handler's existing FileUpdater is reused
        /// instead of calling InitT2Updater.
        /// </summary>
        public Updater(IT2DataHandler t2) {
            this.t2 = t2;
            if (t2 == null || !t2.Connected) {
                throw new UpgradeException((int)UpgradeExceptionType.T2ConnectionError, "T2 未初始化！");
            }
            this.updater = t2.FileUpdater;
            updater.OnReceiveFileList += new OnRecvFileListEventHandler(updater_OnReceiveFileList);
        }

        /// <summary>
        /// Opens a private connection with a 10000 timeout. A connection failure is logged and
        /// rethrown, and an InitT2Updater failure disposes the new connection before rethrowing.
        /// </summary>
        internal Updater(string configFile) {
            string method = module + "Updater.AutoUpdater(string)";
            string log_str = string.Empty;

            t2 = new T2DataHandler();
            ownConn = true;
            try {
                t2.Connect(configFile, 10000);
            } catch (T2CommunicationException e) {
                log_str = string.Format("初始化T2连接失败！({0})", e.ToShortString());
                log.LogError(log_str, method);
                throw e;
            }

            try {
                InitT2Updater();
            } catch {
                // The caller never receives an instance when the constructor throws, so Dispose
                // could not release this connection later.
                t2.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Unsubscribing with a new delegate instance works because delegates compare equal when
        /// target and method match.
        /// </summary>
        public void Dispose() {
            if (updater != null)
                updater.OnReceiveFileList -= new OnRecvFileListEventHandler(updater_OnReceiveFileList);
            if (updateFileList != null) {
                updateFileList.Clear();
                updateFileList = null;
            }
            if (ownConn) {
                t2.Dispose();
            }
        }
        #endregion

        #region public property
        public string AppExepath {
            get { return appExepath; }
            set { appExepath = value; }
        }

        public string ThemeName { get; set; }
        #endregion

        #region public method
        /// <summary>
        /// Reads only the cached list, so it returns false until OnReceiveFileList has delivered a
        /// non-empty list.
        /// </summary>
        public bool NeedUpdate() {
            string method = module + "Updater.NeedUpdate()";
            string log_str = string.Format("{0}...", Resources.logBeginCheckUpdate);
            log.LogInfo(log_str, method);
            try {
                if (updateFileList != null && updateFileList.Count > 0) {
                    log_str = string.Format("{0}", Resources.logHasUpdate);
                    log.LogInfo(log_str, method);
                    return true;
                }
                log_str = string.Format("{0}", Resources.logHasNoUpdate);
                log.LogInfo(log_str, method);
                return false;
            }
            catch (T2FileUpdateException e) {
                log_str = string.Format("{0}! ({1})", Resources.logCheckUpdateFail, e.ToShortString());
                log.LogError(log_str, method);
                throw e;
            }
        }

        /// <summary>
        /// 更新。
        /// 如果没有发现更新，或者取消更新，将引发异常 UpgradeException。
        /// </summary>
        /// <param name="language"></param>
        /// <exception cref="UpgradeException"></exception>
        public void Update(string language, bool forceUpdate = false) {
            string method = module + "Updater.Update()";
            string log_str = string.Format("{0}{1}...", Resources.logBegin, Resources.logUpdate);
            log.LogInfo(log_str, method);

            // The window title is looked up per language under the key "title_" + language, with a
            // fixed default.
            string title = AppconfigManager.GetAppSetting("title_" + language, "TORREBEX Auto Update");

            // Update uses the updater's own last lists, not updateFileList. For example, an empty
            // update list with two deletions still proceeds; NoUpdates is thrown only when both
            // lists are null or empty.
            if (((updater.LastUpdateFilelist == null || updater.LastUpdateFilelist.Count == 0) &&
               (updater.LastDeleteFilelist == null || updater.LastDeleteFilelist.Count == 0))) {
               log_str = string.Format("{0}", Resources.logHasNoUpdate);
               log.LogWarn(log_str, method);
               throw new UpgradeException((int)UpgradeExceptionType.NoUpdates, log_str);
            }

            bool dialogResult;
            UpdateWindow win = new UpdateWindow(updater);
            win.ForceUpdate = forceUpdate;
            try {
                if (!string.IsNullOrEmpty(title)) {
                    win.Title = title;
                }
                // Defaults when the settings are absent: 5 retries, a retry countdown of 10, a
                // restart countdown of 100, and no automatic start.
                win.RetryCount = AppconfigManager.GetAppSetting("retry_time", 5);
                win.RetryCountDown = AppconfigManager.GetAppSetting("retry_countdown", 10);
                win.RestartCountDown = AppconfigManager.GetAppSetting("restart_countdown", 100);
                win.AutoBegin = AppconfigManager.GetAppSetting("auto_begin", false);
                string strTopMost = AppconfigManager.GetAppSetting("topMost", "false");
                // Only the exact lowercase text "true" turns on TopMost, so "True" leaves it off.
                win.TopMost = strTopMost == "true";
                win.ThemeName = ThemeName;
                win.UpdateStatusNoticeFormat = AppconfigManager.GetAppSetting("update_status_notice_format_" + language, Resources.WebFileUpdater_Update_Status_Notice_Format);

                // ShowDialog returns a nullable bool, and both null and false count as not
                // completed.
                dialogResult = win.ShowDialog() == true;
            }
            catch (Exception ex) {
                log_str = string.Format("{0}{1}！({2})", Resources.logUpdate, Resources.logFail, ex.ToString());
                log.LogError(log_str, method);
                throw new UpgradeException((int)UpgradeExceptionType.Exception, log_str);
            }
            
            if (dialogResult) {
                log_str = string.Format("{0}{1}!", Resources.logUpdate, Resources.logDone);
                log.LogInfo(log_str, method);
                return;
            }
            {
                // dialogResult is always false at this point, so the logged text ends with the
                // type name Boolean and False.
                log_str = string.Format("{0}{1}！({2}.{3})", Resources.logCancel, Resources.logUpdate, dialogResult.GetType().Name, dialogResult);
                log.LogWarn(log_str, method);
                throw new UpgradeException((int)UpgradeExceptionType.UserCanceled, log_str);
            }
        }

        /// <summary>
        /// Reports whether a downloaded copy of the manager tool exists for this install. For
        /// example, with scanPath "C:\App\" and base directory "C:\App\bin\", relativePath becomes
        /// "bin\" and the file checked is savePath + filter dir + "\bin\" + umFilename. The method
        /// returns false, with an empty relativePath, when the base directory is not under
        /// scanPath.
        /// </summary>
        private bool NeedUpdateManagerTool(string umFilename, out string relativePath) {
            relativePath = string.Empty;

            string scanPath = this.updater.ScanPath;
            string savePath = this.updater.SavePath;
            string replacePath = t2.Configuration.UpdateFilterDir;
            string binPath = AppDomain.CurrentDomain.BaseDirectory;
            if (!binPath.StartsWith(scanPath))
                return false;

            // Replace removes every occurrence of scanPath, not just the leading one.
            relativePath = binPath.Replace(scanPath, "");
            if (!relativePath.EndsWith("\\") && !relativePath.EndsWith("/"))
                relativePath = relativePath+ "\\";

            string filepath = string.Format("{0}{1}\\{2}{3}", savePath, replacePath, relativePath, umFilename);
            if (File.Exists(filepath))
                return true;
            else
                return false;
        }

        /// <summary>
        /// 重启管理工具，进行升级操作
        /// 如果启动管理工具失败，将引发异常 UpgradeException！
        /// </summary>
        /// <exception cref="UpgradeException"></exception>
        /// <param name="language"></param>
        /// <param name="umFilename">升级管理工具文件名（不含路径）</param>
        /// <param name="appExecutablePath">更新完毕之主程序的完整文件名</param>
        /// <param name="logDir">管理工具运行日志保存路径</param>
        /// <param name="parameters">主程序的运行参数</param>
        public void Restart(string language, string umFilename, string appExecutablePath, string logDir, string parameters) {
            string log_str = string.Empty;
            string method = module + "Updater.Restart(string, string, string, string)";
            string relativeDir;
            // The manager is refreshed before it is launched, so the copy started below is the
            // downloaded one.
            if (NeedUpdateManagerTool(umFilename, out relativeDir))
                UpdateManagerTool(relativeDir, umFilename);
            // Directory of the executing assembly, given a trailing backslash so the file name can
            // be appended directly.
            string curAssemblyDir = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).Directory.FullName; //本程序运行目录
            if (!curAssemblyDir.EndsWith("\\")) curAssemblyDir += "\\";

            string savePath = updater.SavePath;
            string scanPath = updater.ScanPath;
            // The filter directory is read here through the config item. When it is non-empty it
            // is appended to savePath and the result is normalised by ConvertPath.
            string replacePath = t2.GetConfigItemString("fileupdate", "filterdir");
            if (replacePath.Length > 0) {
                savePath += replacePath;
                ConvertPath(ref savePath);
            }
            string mainExePath = appExecutablePath;

            // Spaces are replaced by T2Constants.SpaceChar so the space-separated argument line
            // keeps each path as a single positional field. The trailing parameters are not
            // escaped and follow the delimiter.
            savePath = savePath.Replace(" ", T2Constants.SpaceChar);
            scanPath = scanPath.Replace(" ", T2Constants.SpaceChar);
            mainExePath = mainExePath.Replace(" ", T2Constants.SpaceChar);
            logDir = logDir.Replace(" ", T2Constants.SpaceChar);
            // Positional order: language, save path, scan path, main executable, log directory,
            // delimiter, then the main program's parameters.
            string argument = string.Format("{0} {1} {2} {3} {4} {5} {6}", language, savePath, scanPath, mainExePath, logDir, T2Constants.Delimiter, parameters);

            // Processes are matched first by name and then by the full executable path from
            // ProcessHelper, so same-named programs from other folders keep running. Processes
            // with no info are skipped, and a failed Kill is logged while the loop goes on.
            string mainProcessName = System.IO.Path.GetFileNameWithoutExtension(AppExepath);
            Process[] mainProcesses = Process.GetProcessesByName(mainProcessName);
            if (mainProcesses.Length > 0) {
                List<UcfProcessInfo> ucfProcesslist = ProcessHelper.GetProcessInfos();
                foreach (Process process in mainProcesses) {
                    UcfProcessInfo upInfo = ProcessHelper.FindProcessInfo(ucfProcesslist, process.Id);
                    if (upInfo == null)
                        continue;
                    try {
                        string curProcessName = System.IO.Path.GetFileNameWithoutExtension(upInfo.ProcessName);
                        if (curProcessName == mainProcessName && upInfo.ExePath == AppExepath) {
                            process.Kill();
                        }
                    }
                    catch (Exception ex) {
                        log_str = string.Format("{0} {1}_{2} {3}!({4})", Resources.logKillMainProcess, mainProcessName, process.Id, Resources.logFail, ex.Message);
                        log.LogError(log_str, method);
                    }
                }
            }

            // The manager is started from the executing assembly's directory with the argument
            // line built above.
            string umFile = curAssemblyDir + umFilename;
            ProcessStartInfo startinfo = new ProcessStartInfo(umFile);
            startinfo.Arguments = argument;
            Process proc = new Process();
            proc.StartInfo = startinfo;

            try {
                bool b = proc.Start();
                if (!b) {
                    log_str = string.Format("{0} {1} {2}!", Resources.logStartMangager, umFilename, Resources.logFail);
                    log.LogError(log_str, method);
                    MsgBoxUtility.ShowError(null, log_str);
                    throw new UpgradeException((int)UpgradeExceptionType.StartManagerFail, log_str);
                }
            }
            catch (Exception e) {
                log_str = string.Format("{0} {1} {2}!({3})", Resources.logStartMangager, umFilename, Resources.logFail, e.ToString());
                log.LogError(log_str, method);
                MsgBoxUtility.ShowError(null, log_str);
                throw new UpgradeException((int)UpgradeExceptionType.StartManagerFail, log_str);
            }

            // Once the manager is running, the WPF application is shut down and the process exits
            // with code 0, so this method never returns after a successful start.
            Application.Current.Shutdown();
            Environment.Exit(0);
        }

        /// <summary>
        /// Replaces the manager executable and the zip library in the base directory with
        /// downloaded copies. A SavePath containing ":" is treated as absolute; otherwise it is
        /// joined to the base directory. Each replacement clears the file attributes, deletes the
        /// old file and moves the new one in place. A failure is logged and shown in a message box,
        /// but not thrown, so Restart continues.
        /// </summary>
        private void UpdateManagerTool(string relativeDir, string umFilename) {
            string log_str = string.Empty;
            string method = module + "Updater.UpdateManagerTool(string )";

            #region 更新更新管理工具
            string curAssemblyDir = AppDomain.CurrentDomain.BaseDirectory + "\\";
            string umuFile = string.Format("{0}{1}", curAssemblyDir, umFilename);
            string replacePath = t2.Configuration.UpdateFilterDir;
            string fromFile = string.Empty;
            if(updater.SavePath.Contains(":"))
                fromFile = string.Format("{0}{1}\\{2}{3}", updater.SavePath, replacePath, relativeDir, umFilename);
            else
                fromFile = string.Format("{0}{1}{2}\\{3}{4}", curAssemblyDir, updater.SavePath, replacePath, relativeDir, umFilename);
            if (File.Exists(fromFile)) {
                try {
                    AutoUpdater.SetNormalAttribute(umuFile);
                    File.Delete(umuFile);
                    File.Move(fromFile, umuFile);
                    log_str = string.Format("拷贝更新管理工具{0}成功！", umFilename);
                    log.LogInfo(log_str, method);
                }
                catch (Exception e) {
                    log_str = string.Format("拷贝更新管理工具{0}失败！({1})", umFilename, e.ToString());
                    log.LogError(log_str, method);
                    MsgBoxUtility.ShowError(null, log_str);
                }
            }
            #endregion

            #region 更新更新压缩解压缩动态库
            // Same steps as for the manager tool, applied to the zip library file.
            string slzdll = "ICSharpCode.SharpZipLib.dll";
            string slzdllFile = string.Format("{0}{1}", curAssemblyDir, slzdll);
            string fromFileSLZ = string.Empty;
            if (updater.SavePath.Contains(":"))
                fromFileSLZ = string.Format("{0}{1}\\{2}{3}", updater.SavePath, replacePath, relativeDir, slzdll);
            else
                fromFileSLZ = string.Format("{0}{1}{2}\\{3}{4}", curAssemblyDir, updater.SavePath, replacePath, relativeDir, slzdll);
            if (File.Exists(fromFileSLZ)) {
                try {
                    AutoUpdater.SetNormalAttribute(slzdllFile);
                    File.Delete(slzdllFile);
                    File.Move(fromFileSLZ, slzdllFile);
                    log_str = string.Format("拷贝压缩解压缩类库{0}成功！", slzdll);
                    log.LogInfo(log_str, method);
                }
                catch (Exception e) {
                    log_str = string.Format("拷贝压缩解压缩类库{0}失败！({1})", slzdll, e.ToString());
                    log.LogError(log_str, method);
                    MsgBoxUtility.ShowError(null, log_str);
                }
            }
            #endregion
        }
        #endregion

        #region private methods
        /// <summary>
        /// Creates the file updater with a 20000 timeout and subscribes to its file-list event. A
        /// T2FileUpdateException is logged and rethrown unchanged; any other exception becomes an
        /// UpgradeException of type SocketError.
        /// </summary>
        private void InitT2Updater() {
            string method = module + "Updater.InitUpdater()";
            string log_str = string.Empty;

            try {
                updater = t2.InitFileUpdater(20000);
                updater.OnReceiveFileList += new OnRecvFileListEventHandler(updater_OnReceiveFileList);
            }
            catch (T2FileUpdateException e) {
                log_str = string.Format("{0} T2 FileUpdater {1}！({2})", Resources.logInit, Resources.logFail, e.ToShortString());
                log.LogError(log_str, method);

                throw e;
            
            }
            catch (Exception e) {
                log_str = string.Format("{0} T2 FileUpdater {1}！({2})", Resources.logInit, Resources.logFail, e.ToString());
                log.LogError(log_str, method);

                throw new UpgradeException((int)UpgradeExceptionType.SocketError, log_str);
            }
        }

        private void ConvertPath(ref string path) {
            if (!string.IsNullOrEmpty(path)) {
                if (path.Contains("/"))
                    path = path.Replace('/', '\\');
                while (path.Contains("\\\\"))
                    path = path.Replace("\\\\", "\\");
    
                if (!path.EndsWith("\\"))
                    path = path + "\\";
            }
        }
        #endregion

        #region event processors
        /// <summary>
        /// Each event replaces the list's contents rather than appending, storing every item's
        /// Clone() result.
        /// </summary>
        void updater_OnReceiveFileList(object sender, List<T2UpdateFileInfo> filelist) {
            if (updateFileList == null)
                updateFileList = new List<T2UpdateFileInfo>();
            updateFileList.Clear();

            foreach (var i in filelist) {
                updateFileList.Add(i.Clone());
            }
        }
        #endregion
    }
}
