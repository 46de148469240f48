/*
 * Runs one update pass at startup and then shuts down. It reads the language and the main
 * program's parameters from the command line and resolves paths from the app settings. It uses the
 * T2 updater when T2ConfigFile is set, and the web file updater otherwise. The web path blocks
 * until UpdateInfoReceived fires, and only then checks NeedUpdate. Any exception is written to the
 * upgrade log, and Shutdown follows either path.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using TORREBEX.Log;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// 启动：第一个参数为语言，其余为主程序的运行参数。
    /// 配置了 T2ConfigFile 时经 T2 更新，否则从 Web 服务器更新。
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string language = e.Args.Length > 0 ? e.Args[0] : Thread.CurrentThread.CurrentUICulture.Name;
            // With only the language argument, or none, the parameters become the literal text
            // "null"; for example, arguments zh-CN a b give language zh-CN and parameters "a b".
            string parameters = e.Args.Length > 1 ? string.Join(" ", e.Args.Skip(1)) : "null";
            string appExePath = FullPath(AppconfigManager.GetAppSetting("AppExePath", ""));
            string logDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            try
            {
                string configFile = AppconfigManager.GetAppSetting("T2ConfigFile", "");
                if (configFile.Length > 0)
                {
                    // The using block disposes the updater when it ends, including when Update or
                    // Restart throws.
                    using (var updater = new Updater(configFile) { AppExepath = appExePath })
                    {
                        updater.Update(language);
                        updater.Restart(language, AppconfigManager.GetAppSetting("manager", "TORREBEX.UpdateManager.exe"), appExePath, logDir, parameters);
                    }
                }
                else
                {
                    var updater = new WebFileUpdater
                    {
                        ServerAddr = AppconfigManager.GetAppSetting("ServerAddr", ""),
                        WorkingPath = FullPath(AppconfigManager.GetAppSetting("WorkingPath", "")),
                        DownloadPath = FullPath(AppconfigManager.GetAppSetting("DownloadPath", "")),
                        AppExePath = appExePath,
                        FileVersionPath = FullPath(AppconfigManager.GetAppSetting("FileVersionPath", "")),
                        IsQuickComparison = AppconfigManager.GetAppSetting("IsQuickComparison", false),
                        IsUsePrivateCode = AppconfigManager.GetAppSetting("IsUsePrivateCode", false),
                        IsUseSeparateFile = AppconfigManager.GetAppSetting("IsUseSeparateFile", false),
                        VirtualPath = AppconfigManager.GetAppSetting("VirtualPath", ""),
                        IsMergeFileList = AppconfigManager.GetAppSetting("IsMergeFileList", false)
                    };
                    updater.FileVersion = updater.GetUpdateFileVersion();
                    // The handler is attached before GetUpdateFileListAsyn starts, so an event
                    // raised at once is not missed. WaitOne then blocks the startup thread, with
                    // no timeout, until the event fires.
                    var received = new ManualResetEvent(false);
                    updater.UpdateInfoReceived += (s, args) => received.Set();
                    updater.GetUpdateFileListAsyn();
                    received.WaitOne();
                    // When no update is needed or the file list had an error, nothing is updated
                    // or restarted, and the app just shuts down.
                    if (updater.NeedUpdate && !updater.HasFileListError)
                    {
                        updater.Update(language);
                        updater.Restart(language, appExePath, logDir, updater.FileVersionPath, parameters);
                    }
                }
            }
            catch (Exception ex)
            {
                // After logging, execution falls through to Shutdown like a normal run.
                LogHelper.LogUpgrade.LogException(ex);
            }
            Shutdown();
        }

        /// <summary>相对路径从本程序所在目录算起，完整路径不变。</summary>
        private static string FullPath(string path)
        {
            // Path.Combine returns a rooted path unchanged, so absolute settings pass through; an
            // empty setting yields the base directory itself.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }
}
