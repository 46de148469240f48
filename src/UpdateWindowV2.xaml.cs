/*
 * WPF window that shows and drives a file update: the updater-taking constructor subscribes to the
 * updater's events and fills the Files grid, one row per file in UpdateInfo.Files, matched later
 * by FileId. The download starts from btnUpdate_Click, either clicked or triggered one second
 * after Loaded when AutoBegin or ForceUpdate is set. Messages from the downloader reach
 * SendMsgHander and the updater's own ProgressChanged events reach WebUpdater_ProgressChanged.
 * Both marshal row changes to the dispatcher, raise the shared counters _successFileCount and
 * CurrentFileIndex, and call UpdateDone once every file is counted. UpdateDone flashes the window,
 * optionally asks to restart, and closes with a DialogResult; extracted archives are checked
 * against path escape first.
 */
using TORREBEX.Communication;
using TORREBEX.Log;
using TORREBEX.Tools;
using TORREBEX.WPF.Controls;
using TORREBEX.WPF.Update.Properties;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;


namespace TORREBEX.WPF.Update
{
    public partial class UpdateWindowV2 : HsWindow
    {
        #region WIN32 API 闪烁
        /// <summary>
        /// 窗口静止几秒后再闪，bInvert许窗口标题栏和任务栏按钮均闪烁
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FlashWindow")]
        public static extern bool FlashWindow(IntPtr hWnd, bool bInvert);
        /// <summary>
        /// Frees the GDI bitmap handle that GetHbitmap creates in InitAppIcon; without it each
        /// window leaks one GDI object.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
        #endregion

        /// <summary>
        /// Created in SetNotifyIcon during construction, before InitAppIcon assigns its icon, and
        /// disposed when the window closes.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Reset to 0 when the download starts and raised by WebUpdater_ProgressChanged for each
        /// finished or already-present file; reaching _totalFileCount forces completion.
        /// </summary>
        public int CurrentFileIndex { get; set; } // 当前更新文件的索引
        /// <summary>
        /// Together with ForceUpdate, makes the Loaded handler start the download by itself after
        /// one second.
        /// </summary>
        public bool AutoBegin
        {
            get;
            internal set;
        }

        /// <summary>
        /// When true, both buttons stay hidden, cancel never appears during download, and BackClose
        /// skips the restart confirmation.
        /// </summary>
        public bool ForceUpdate
        {
            get;internal set;
        }

        /// <summary>
        /// When set, OnApplyTemplate loads ThemeName + "ForUpdate.xaml" instead of the "theme" app
        /// setting.
        /// </summary>
        public string ThemeName { get; set; }
        /// <summary>
        /// -1 makes BackClose close at once; any other value is handed to the restart confirmation
        /// dialog.
        /// </summary>
        public int RestartCountDown
        {
            get; internal set;
        }

        public int RetryCount
        {
            get; internal set;
        }

        public int RetryCountDown
        {
            get;  internal set;
        }
        /// <summary>
        /// Exposes the window's Topmost with an internal setter so only this assembly can change
        /// it.
        /// </summary>
        public bool TopMost
        {
            get { return Topmost; } internal set { Topmost = value; }
        }

        /// <summary>
        /// Composite format where {0} is the total file count and {1} the number of files counted
        /// as done.
        /// </summary>
        private string _updateStatusNoticeFormat = "";
        /// <summary>
        /// Raised both by SendMsgHander (End messages) and by UpdateData (Success states); compared
        /// with _totalFileCount to detect completion.
        /// </summary>
        private int _successFileCount = 0;
        /// <summary>
        /// Fixed once in SetUpdateFiles from the number of rows.
        /// </summary>
        private int _totalFileCount = 0;

        IHsLogger log = LogHelper.LogUpgrade;

        public string UpdateStatusNoticeFormat
        {
            get
            {
                return _updateStatusNoticeFormat;
            }

            set
            {
                _updateStatusNoticeFormat = value;
                // The notice is rebuilt at once with the current counts; a format string that does
                // not match the two arguments is logged instead of breaking the window.
                try
                {
                    TbUpdateStatusNotice.Text = string.Format(UpdateStatusNoticeFormat, _totalFileCount, _successFileCount);
                }
                catch (Exception ex)
                {
                    log.LogException(new Exception("set update status notice fail！", ex));
                }
            }
        }

        public string UpdateNotice
        {
            get
            {
                return TbUpdateNotice.Text;
            }

            set
            {
                // A non-blank notice shows its panel and grows the window by 50 pixels, from 406
                // to 456; a blank one collapses the panel and shrinks it back.
                if (!String.IsNullOrWhiteSpace(value))
                {
                    TbUpdateNotice.Text = value;
                    UpdateNoticePanel.Visibility = Visibility.Visible;
                    this.Height = 456;
                }
                else
                {
                    TbUpdateNotice.Text = value;
                    UpdateNoticePanel.Visibility = Visibility.Collapsed;
                    this.Height = 406;
                }
            }
        }
        /// <summary>
        /// Only moved forward by WebUpdater_ProgressChanged, except when it is forced to 100 at
        /// completion.
        /// </summary>
        public int AllFileProgress
        {
            get { return _allFileProgress; }
            set
            {
                if (_allFileProgress != value)
                {
                    _allFileProgress = value;
                }
            }
        }
        private int _allFileProgress = 0;
        /// <summary>
        /// Assigned by the updater-taking constructor; the download handlers read its UpdateInfo,
        /// DownloadPath and ZipFilePostfix.
        /// </summary>
        public WebFileUpdater WebUpdater { get; set; }
        public ObservableCollection<UpdateInfoModel> Files { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateWindowV2"/> class.
        /// </summary>
        public UpdateWindowV2()
        {
            // SetNotifyIcon must run before InitAppIcon, which assigns _notifyIcon.Icon and would
            // otherwise hit a null field.
            InitializeComponent();
            SetNotifyIcon();
            InitAppIcon();
            Loaded += UpdateWindowV2_Loaded;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateWindowV2"/> class.
        /// </summary>
        /// <param name="updater">The updater.</param>
        public UpdateWindowV2(WebFileUpdater updater)
            : this()
        {
            // this() has already run InitializeComponent, so SetUpdateFiles can bind FileInfoGrid
            // and set the notice text.
            WebUpdater = updater;
            WebUpdater.ProgressChanged += WebUpdater_ProgressChanged;
            WebUpdater.UpdateErrored += WebUpdater_UpdateErrored;
            SetUpdateFiles(updater);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // An explicit ThemeName wins, e.g. "Dark" gives "DarkForUpdate.xaml"; otherwise the
            // "theme" app setting is used, and an empty result loads no theme.
            string themeConfigString = String.IsNullOrEmpty(ThemeName)?  AppconfigManager.GetAppSetting("theme", ""): ThemeName+ "ForUpdate.xaml";
            if (!String.IsNullOrEmpty(themeConfigString))
            {

                // 动态加载当前程序目录bin下的皮肤（.xaml文件）的方式实现换肤    
                try
                {
                    // 要加载的皮肤文件路径  

                    string themePath = System.AppDomain.CurrentDomain.BaseDirectory;
                    // A colon is taken as a drive-qualified absolute path; anything else is
                    // resolved relative to the application base directory.
                    if (themeConfigString.Contains(':'))
                    {
                        themePath = themeConfigString;
                    }
                    else
                    {
                        themePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(themePath, themeConfigString));
                    }
                    // 根据路径名新建一个XML文本读取器  
                    object resdict;
                    using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(themePath))
                    {
                        // With no resolver the reader does not fetch external DTDs or entities
                        // referenced by the theme file.
                        reader.XmlResolver = null;
                        // 读取读取数据载入到ResourceDictionary（资源字典）对象中  
                        resdict = System.Windows.Markup.XamlReader.Load(reader);
                    }
                    // 将载入的资源字典添加到应用程序的资源中（即添加了数据资源，这时在窗体中如果引用了这些数据，它们立即会获取新的资源）  
                    if (!Application.Current.Resources.MergedDictionaries.Contains(resdict))
                    {
                        Application.Current.Resources.MergedDictionaries.Add(resdict as System.Windows.ResourceDictionary);
                    }
                }
                catch (Exception ex)
                {
                    // A missing or malformed theme file is only logged; the window keeps its
                    // default styles.
                    log.LogException(new Exception("读取皮肤文件出现异常！", ex));
                }
            }
        }

        private void UpdateWindowV2_Loaded(object sender, RoutedEventArgs e)
        {
            // Without ForceUpdate the update button stays visible; cancel only appears once the
            // download has started.
            if (ForceUpdate)
            {
                btnUpdate.Visibility = Visibility.Collapsed;
                btnCancel.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnCancel.Visibility = Visibility.Collapsed;
            }

            if (AutoBegin || ForceUpdate)
            {
                // The background thread waits one second so the window can render first, then runs
                // the click handler on the UI thread with null sender and args, which the handler
                // ignores.
                new Thread(() =>
                {
                    Thread.Sleep(1000);
                    if (!this.Dispatcher.CheckAccess())
                    {
                        this.Dispatcher.Invoke(new Action<object, RoutedEventArgs>(btnUpdate_Click), new object[] { null, null });
                    }
                    else
                    {
                        this.btnUpdate_Click(null, null);
                    }
                }).Start();
            }
        }

        /// <summary>
        /// Handles the Click event of the btnHide control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnHide_Click(object sender, RoutedEventArgs e)
        {
            // The window leaves the taskbar and is restored only through a left click on the tray
            // icon; the balloon shows for 2000 ms.
            this.WindowState = WindowState.Minimized;
            this.ShowInTaskbar = false;
            _notifyIcon.ShowBalloonTip(2000);
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Hiding and disabling the button keeps a second click from starting another download.
            btnUpdate.Visibility = Visibility.Collapsed;
            if (!ForceUpdate)
            {
                btnCancel.Visibility = Visibility.Visible;
            }
            btnUpdate.IsEnabled = false;

            CurrentFileIndex = 0;  // 在加入队列前设置当前文件的索引
            // Subscribing before StartDown ensures no status message from the downloader is
            // missed.
            var m = WebUpdater.SetMultUpFile();
            m.doSendMsg += new DownLoadFile.dlgSendMsg(SendMsgHander);
            m.StartDown(3);
        }

        /// <summary>
        /// 断点续传的后台下载功能的消息接收方法体
        /// </summary>
        /// <param name="msg">下载文件信息</param>
        private void SendMsgHander(DownMsg msg)
        {
            // Messages can arrive off the UI thread, so every row and text change below is
            // marshalled to the dispatcher.
            var updateFile = Files.FirstOrDefault(m => m.FileId == msg.Id);

            #region
            // Invoke blocks until the row is scrolled into view, then the status change is queued
            // with BeginInvoke behind it.
            Application.Current.Dispatcher.Invoke(new Action(() => FileInfoGrid.ScrollIntoView(updateFile)));
            switch (msg.Tag)
            {
                case DownStatus.Start:
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        updateFile.Comment = Properties.Resources.stateWaitDownload;
                        updateFile.FileStatus = UpdateState.Wait;
                    }));
                    break;
                case DownStatus.GetLength:
                    break;
                // A finished file is counted first, then placed, extracted and stamped; only the
                // last counted file triggers completion.
                case DownStatus.End:
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        updateFile.Comment = Properties.Resources.stateDownloadDone;
                        updateFile.FileStatus = UpdateState.Success;
                        updateFile.Progress = 100;
                        _successFileCount++;

                        try
                        {
                            TbUpdateStatusNotice.Text = string.Format(UpdateStatusNoticeFormat, _totalFileCount, _successFileCount);
                        }
                        catch (Exception ex)
                        {
                            log.LogException(new Exception("set update status notice fail！", ex));
                        }
                        #region 解压操作
                        // First throws if the message id has no entry in UpdateInfo.Files.
                        var info = WebUpdater.UpdateInfo.Files.First(f => f.FileId == msg.Id);
                        // E.g. DownloadPath "C:\app", FilePath "bin" and FileName "a.dll" give
                        // "C:\app\bin\a.dll".
                        var filePath = Path.Combine(WebUpdater.DownloadPath, info.FilePath, info.FileName);
                        // A path that resolves outside the download folder is logged and skipped;
                        // the file stays counted.
                        if (!IsInsideFolder(WebUpdater.DownloadPath, filePath))
                        {
                            log.LogException(new Exception("update file path is outside the download folder: " + filePath));
                        }
                        else
                        {
                            // The folder part is cut at the last backslash, so the path must use
                            // Windows separators.
                            var fileDir = filePath.Substring(0, filePath.LastIndexOf('\\'));
                            if (!Directory.Exists(fileDir))
                            {
                                Directory.CreateDirectory(fileDir);
                            }
                            if (info.Compressed)
                            {
                                // The archive sits next to the target as filePath + ZipFilePostfix
                                // and is unpacked into the same folder.
                                var zipPath = filePath + WebUpdater.ZipFilePostfix;
                                try
                                {
                                    // Every entry is checked first so that no entry name such as
                                    // "..\x.dll" can write outside fileDir.
                                    if (ZipEntriesInsideFolder(zipPath, fileDir))
                                    {
                                        FastZip fz = new FastZip();
                                        // Existing files are always overwritten, there is no
                                        // confirm callback, the empty filters take every file and
                                        // folder, and true restores entry timestamps.
                                        fz.ExtractZip(zipPath, fileDir, FastZip.Overwrite.Always, null, "", "", true);
                                    }
                                    else
                                    {
                                        log.LogException(new Exception("zip entry path is outside the target folder: " + zipPath));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A missing or broken archive marks the file failed; it does not
                                    // count as finished.
                                    log.LogException(new Exception("extract zip fail: " + zipPath, ex));
                                    updateFile.Comment = Properties.Resources.stateDownloadFail;
                                    updateFile.FileStatus = UpdateState.Failed;
                                    // Undoes the increment made above; returning skips the
                                    // timestamps and the completion check.
                                    _successFileCount--;
                                    return;
                                }
                            }
                            // Copies the times recorded in the update info onto the placed file,
                            // only when it exists.
                            if (File.Exists(filePath))
                            {
                                File.SetCreationTime(filePath, info.CreationTime);
                                File.SetLastAccessTime(filePath, info.LastAccessTime);
                                File.SetLastWriteTime(filePath, info.LastWriteTime);
                            }
                        }
                        #endregion 解压操作
                        // WriteFileText(100) runs before UpdateDone, which then closes the window.
                        if (_totalFileCount == _successFileCount)
                        {
                            WebUpdater.WriteFileText(100);
                            this.UpdateDone(true);
                        }
                    }));

                    break;
                case DownStatus.DownLoad:
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The cast truncates and the clamp caps it, e.g. 99.9 gives 99 and 130
                        // gives 100.
                        var v = (int)msg.Progress;
                        if (v > 100) v = 100;

                        updateFile.Progress = v;
                        if (msg.Tag == DownStatus.DownLoad)
                        {
                            updateFile.Comment = Properties.Resources.stateUpdating;
                            updateFile.FileStatus = UpdateState.Updating;
                        }
                    }));
                    break;
                // A failed file is only marked; the counters are not changed.
                case DownStatus.Error:
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        updateFile.Comment = Properties.Resources.stateDownloadFail;
                        updateFile.FileStatus = UpdateState.Failed;
                    }));
                    break;
            }
            #endregion 更新界面效果
        }

        /// <summary>
        /// Handles the Click event of the Cancel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Files the updater replaced are restored before the window closes.
            if (WebUpdater != null)
                WebUpdater.RestoreFiles();

            // CancelClose repeats the access check and re-invokes itself, so Close always runs on
            // the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(CancelClose));
            }
            else
            {
                Close();
            }
        }

        private void CancelClose()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(CancelClose));
            }
            else
            {
                Close();
            }
        }


        /// <summary>
        /// Handles the ProgressChanged event of the WebUpdater control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TORREBEX.WPF.Update.ProgressChangedEventArgs"/> instance containing the event data.</param>
        private void WebUpdater_ProgressChanged(object sender, TORREBEX.WPF.Update.ProgressChangedEventArgs e)
        {
            // A row already at 100 is ignored entirely, so late events neither move it back nor
            // count it twice.
            var file = Files.FirstOrDefault(m => m.FileId == e.CurrentFileId);
            if (file != null)
            {
                if (file.Progress == 100)
                {
                    return;
                }
                file.Progress = (int)e.OneFileProcess;
            }


            // Without an error, 100 marks the file done and advances CurrentFileIndex; any lower
            // value marks it updating.
            if (string.IsNullOrEmpty(e.ErrorInfo))
            {
                if (e.OneFileProcess == 100)
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Success);
                    CurrentFileIndex++;  // 当前文件下载完成
                }
                else
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Updating);
                }
            }
            else
            {
                // A "file exists" report counts as done, with that text shown as the row comment.
                if (e.ErrorInfo == Properties.Resources.WebFileUpdater_UpdateFiles_fileExist)
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Success, e.ErrorInfo);
                    CurrentFileIndex++;  // 当前文件下载完成
                }
                else
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Failed, e.ErrorInfo);
                }

                // The retry message is shown on the UI thread; in quick-comparison mode the
                // replaced files are restored after it.
                if (e.ErrorInfo == Properties.Resources.WebFileUpdater_UpdateFiles_DownLoadFailPleaseRetry)
                {
                    //1.Show the message that down load fail
                    string message = string.Format(Properties.Resources.WebFileUpdater_UpdateForm_WebUpdater_ProgressChanged_FileDownLoadFailFormat, "\r\n", GetFileNameById(e.CurrentFileId));
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                       MsgBoxUtility.ShowError(this, message);
                       if (WebUpdater!= null && WebUpdater.IsQuickComparison)
                       {
                            WebUpdater.RestoreFiles();
                       }
                    }));
                }
            }

            // Progress only moves forward; a lower overall value from a later event is ignored.
            if (e.AllFileProcess > AllFileProgress)
                AllFileProgress = (int)e.AllFileProcess;

            // Completion comes either from an overall 100 or from CurrentFileIndex reaching the
            // file count, in which case the bar is forced to 100.
            if (100 == e.AllFileProcess)
            {
                UpdateDone(true);
            }
            else if (CurrentFileIndex == _totalFileCount)
            {
                AllFileProgress = 100;  // 等于文件总数表示全部文件下载完成，进度条要强制设置成100
                UpdateDone(true);
            }
        }

        /// <summary>
        /// Only scrolls to the first failed row; states and counters are left as they are.
        /// </summary>
        private void WebUpdater_UpdateErrored(object sender, EventArgs e)
        {
            // 更新失败，停在第一个下载失败的文件上
            var file = Files.FirstOrDefault(m => m.FileStatus == UpdateState.Failed);
            if (file != null)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    FileInfoGrid.ScrollIntoView(file);
                }));
            }
        }
        #region NotifyIcon
        /// <summary>
        /// A single left click restores the window.
        /// </summary>
        private void _notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            //鼠标左击事件
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // Shows, re-adds to the taskbar and activates the window before leaving the
                // minimized state.
                Visibility = Visibility.Visible;
                ShowInTaskbar = true;
                Activate();

                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
            }
        }

        private void InitAppIcon()
        {
            // Looks for "<ProcessName>.Logo.ico" in the base directory, e.g. process "Setup" gives
            // "Setup.Logo.ico"; otherwise the embedded logo resource is used for both icons.
            string logoIconPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Process.GetCurrentProcess().ProcessName + ".Logo.ico");

            if (File.Exists(logoIconPath))
            {

                this.Icon = FileToBitmapImage(logoIconPath); //当前窗口的图标
                _notifyIcon.Icon = new Icon(logoIconPath);
            }
            else
            {
                // GetHbitmap creates an unmanaged handle that is copied into a BitmapSource and
                // then freed with DeleteObject.
                IntPtr hBitmap = Properties.Resources.logo.ToBitmap().GetHbitmap();
                this.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                DeleteObject(hBitmap);

                _notifyIcon.Icon = Properties.Resources.logo;
            }
        }
        /// <summary>
        /// The file is read fully into memory so it is not held open; OnLoad decodes during
        /// EndInit, so the stream can be closed in finally, and a decoding failure yields null.
        /// </summary>
        BitmapImage FileToBitmapImage(string fileName)
        {
            #region 从文件得到字节流
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] bytes = new byte[fs.Length];
            fs.Read(bytes, 0, bytes.Length);
            fs.Close();
            #endregion
            #region 从字节流得到位图
            Stream ms = new MemoryStream(bytes);
            ms.Read(bytes, 0, bytes.Length);
            ms.Seek(0, SeekOrigin.Begin);
            #endregion
            try
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                return bitmapImage;
            }
            catch (Exception)
            {
                return null;
            }
            finally { ms.Close(); }
        }

        private void SetNotifyIcon()
        {
            // The icon is visible from construction; hiding and disposing it on Closed removes it
            // from the tray.
            _notifyIcon = new System.Windows.Forms.NotifyIcon();
            _notifyIcon.Visible = true;
            //注册鼠标单击事件
            _notifyIcon.MouseClick += _notifyIcon_MouseClick;
            //添加关闭事件
            this.Closed += (s, e) => { _notifyIcon.Visible = false; _notifyIcon.Dispose(); };
        }
        #endregion NotifyIcon

        /// <summary>
        /// Sets the update files.
        /// </summary>
        /// <param name="updater">The updater.</param>
        private void SetUpdateFiles(WebFileUpdater updater)
        {
            // Two-character "\n" sequences in the notice are turned into real line breaks.
            if (updater.UpdateInfo.UpdateNotice != null)
                UpdateNotice = updater.UpdateInfo.UpdateNotice.Replace("\\n", "\n");
            Files = new ObservableCollection<UpdateInfoModel>();
            foreach (WebUpdateFileInfo file in updater.UpdateInfo.Files)

            {
                // Each row starts waiting at 0 progress, with its size formatted by SizeDesc.
                Files.Add(
                    new UpdateInfoModel
                    {
                        FileId = file.FileId
                        ,
                        FileName = file.FileName
                        ,
                        FileSizeDesc = SizeDesc(file.FileSize)
                        ,
                        FileStatus = UpdateState.Wait
                        ,
                        Progress = 0
                    });
            }
            FileInfoGrid.ItemsSource = Files;
            // The total is fixed here; the notice then shows the total and a success count of 0.
            _totalFileCount = Files.Count;
            try
            {
                TbUpdateStatusNotice.Text = string.Format(UpdateStatusNoticeFormat, _totalFileCount, _successFileCount);
            }
            catch (Exception ex)
            {
                log.LogException(new Exception("set update status notice fail！", ex));
            }
        }

        /// <summary>
        /// Sets the update state.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="state">The state.</param>
        /// <param name="errorInfo">The error info.</param>
        private void SetUpdateState(int fileId, UpdateState state, string errorInfo = "")
        {
            // Each state maps to a resource text; Failed and Success use the caller's errorInfo
            // when it is not empty.
            switch (state)
            {
                case UpdateState.Wait:

                    UpdateData(fileId, state, Properties.Resources.stateWaitDownload);
                    break;
                case UpdateState.Updating:
                    UpdateData(fileId, state, Properties.Resources.stateUpdating);
                    break;
                case UpdateState.Deleting:
                    UpdateData(fileId, state, Properties.Resources.stateDeleting);
                    break;
                case UpdateState.Failed:
                    UpdateData(fileId, state, errorInfo.Length > 0 ? errorInfo : Properties.Resources.stateDownloadFail);
                    break;
                case UpdateState.Success:
                    UpdateData(fileId, state, errorInfo.Length > 0 ? errorInfo : Properties.Resources.stateDownloadDone);
                    break;
                default:
                    UpdateData(fileId, state, Properties.Resources.stateDownloadDone);
                    break;
            }
        }

        /// <summary>
        /// Updates the data.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="state">The state.</param>
        /// <param name="comment">The comment.</param>
        private void UpdateData(int fileId, UpdateState state, string comment)
        {
            // An unknown id changes nothing; a Success state also raises the shared success
            // counter and refreshes the notice on the UI thread.
            var file = Files.FirstOrDefault(m => m.FileId == fileId);
            if (file != null)
            {
                file.FileStatus = state;
                file.Comment = comment;
                this.Dispatcher.Invoke(new Action(() => FileInfoGrid.ScrollIntoView(file)));
                if(state == UpdateState.Success)
                {
                    _successFileCount++;
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            TbUpdateStatusNotice.Text = string.Format(UpdateStatusNoticeFormat, _totalFileCount, _successFileCount);
                        }
                        catch (Exception ex)
                        {
                            log.LogException(new Exception("set update status notice fail！", ex));
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Both paths are normalized and the root gets a trailing separator so "C:\app" does not
        /// match "C:\apple\x"; the compare ignores case, an empty folder means the current
        /// directory, and an invalid path gives false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                string root = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false at the first entry whose combined path escapes the folder; errors opening
        /// the archive reach the caller's catch.
        /// </summary>
        private static bool ZipEntriesInsideFolder(string zipFileName, string folder)
        {
            using (ZipFile zf = new ZipFile(zipFileName))
            {
                foreach (ZipEntry entry in zf)
                {
                    if (!IsInsideFolder(folder, Path.Combine(folder, entry.Name)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns an empty string when no row has the id.
        /// </summary>
        private string GetFileNameById(int fileId)
        {
            var m = Files.FirstOrDefault(file => file.FileId == fileId);
            if (m != null)
            {
                return m.FileName;
            }
            return string.Empty;
        }
        /// <summary>
        /// Updates the done.
        /// </summary>
        /// <param name="result">if set to <c>true</c> [result].</param>
        /// <param name="errorNo">The error no.</param>
        private void UpdateDone(bool result, int errorNo = 0)
        {
            // From a worker thread it waits one second, then re-runs itself synchronously on the
            // UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Thread.Sleep(1000);
                Dispatcher.Invoke(new Action<bool, int>(UpdateDone), result, errorNo);
            }
            else
            {
                //1. Flash the window
                UpdateWindowV2.FlashWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle, true);
                var backResult = BackUpHelper.GetBackResult();

                //3. Show the success message
                BackClose();
            }
        }
        private void BackClose()
        {
            // -1 or ForceUpdate closes with true at once; otherwise the confirm dialog, given
            // RestartCountDown, chooses true or false.
            if (RestartCountDown == -1 || ForceUpdate)
            {

                DoneClose(true);
            }
            else
            {
                if (MsgBoxUtility.ShowConfirmYesNo(this, Properties.Resources.tipUpdateDone, this.RestartCountDown))
                {
                    DoneClose(true);
                }
                else
                {
                    DoneClose(false);
                }
            }
        }

        private void DoneClose(bool result)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<bool>(DoneClose), result);
            }
            else
            {
                // The result reaches the caller of ShowDialog before the window closes.
                this.DialogResult = result;
                this.Close();
            }
        }

        /// <summary>
        /// E.g. 500 gives "500B", 1536 gives "1.50K", 5242880 gives "5.00M"; values of 1024 G and
        /// more stay in G.
        /// </summary>
        public string SizeDesc(long size)
        {
            if (size < 1024)
            {
                return size.ToString("0") + "B";
            }
            else
            {
                int factor = 1024;
                double tempResult = ((double)size / factor);

                // KB ?
                if (tempResult < factor)
                {
                    return tempResult.ToString("0.00") + "K";
                }
                // MB ?
                tempResult = tempResult / factor;
                if (tempResult < factor)
                {
                    return tempResult.ToString("0.00") + "M";
                }
                else
                {
                    // GB
                    tempResult = tempResult / factor;
                    return tempResult.ToString("0.00") + "G";
                }
            }
        }
    }
}
