/*
 * Shows and drives one update run in a WPF window, fed by a T2FileUpdater (file-library mode) or a
 * WebFileUpdater (web mode). The constructor that is used sets the mode and fills Files, the rows
 * bound to FileInfoGrid. btnUpdate_Click starts each pass, whether it is clicked, started from
 * Loaded, or rerun by ReUpdate. Updater callbacks mark rows by FileId and advance CurrentFileIndex
 * and AllFileProgress, and they may run off the UI thread, so they reach controls through the
 * Dispatcher. Once CurrentFileIndex equals UpdateFileCount, failed downloads lead to a retry
 * question until RetryCount passes are used, and UpdateDone or CancelClose then close the window
 * with a DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;
using TORREBEX.Communication;
using TORREBEX.Log;
using TORREBEX.Tools;
using TORREBEX.WPF.Controls;
using TORREBEX.WPF.Update.Properties;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace TORREBEX.WPF.Update
{
    public partial class UpdateWindow
    {
        /// <summary>
        /// Win32 FlashWindow flashes the caption and taskbar button of the given window once; with
        /// bInvert true it toggles the flash state. Callers pass the handle from
        /// WindowInteropHelper, which exists only after the window has been shown.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FlashWindow")]
        public static extern bool FlashWindow(IntPtr hWnd, bool bInvert);
        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap allocates in InitAppIcon; each
        /// GetHbitmap call needs one matching DeleteObject, or a GDI handle stays allocated for the
        /// life of the process.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
        #region 字段、属性

        #region 国际化

        /// <summary>
        /// Culture name that InitUICulture applies on updater callback threads and on the retry
        /// thread, so resource strings come out in one language. The file-library constructor
        /// replaces it with the creating thread's UI culture, and web mode keeps this default.
        /// </summary>
        private string language = "zh-CN";

        #endregion



        #region 升级信息模型、文件列表


        private IHsLogger log = LogHelper.LogUpgrade;
        /// <summary>
        /// Prefix for the position string passed to the logger; only DeleteFiles uses it.
        /// </summary>
        private string module = "TORREBEX.Update.UpdateForm";

        /// <summary>
        /// Added after a dot to the name of a file that cannot be deleted, so DeleteFile can move
        /// the file aside under a name like "a.dll.C#UCF_TEMP".
        /// </summary>
        internal const string TempFileSuffix = "C#UCF_TEMP";


        /// <summary>
        /// In file-library mode this indexes needUpdateFilelist and moves on after each success or
        /// failure. In web mode it counts files reported as done. In both modes it equals
        /// UpdateFileCount at the end of a pass, and the Closed handler checks it.
        /// </summary>
        public int CurrentFileIndex { get; set; }

        /// <summary>
        /// Set at the start of each pass by btnUpdate_Click: the number of checked downloads in
        /// file-library mode, or the number of web files in web mode.
        /// </summary>
        public int UpdateFileCount { get; set; }

        /// <summary>
        /// Chooses the branch that btnUpdate_Click takes; each constructor sets it.
        /// </summary>
        public UpdateMode UpdateMode { get; set; }

        /// <summary>
        /// When true, Loaded starts the update by itself after one second.
        /// </summary>
        public bool AutoBegin { get; internal set; }

        /// <summary>
        /// Hides the update and cancel buttons, also starts automatically, and makes BackClose
        /// finish without the restart question.
        /// </summary>
        public bool ForceUpdate { get; internal set; }

        /// <summary>
        /// Passed to the confirmation box in BackClose; the value -1 skips that box and closes with
        /// DialogResult true.
        /// </summary>
        public int RestartCountDown { get; internal set; }

        /// <summary>
        /// Upper bound on retry passes; for example, with 2 a file can be tried three times in all
        /// before UpdateDone(false) runs.
        /// </summary>
        public int RetryCount { get; internal set; }

        public int RetryCountDown { get; internal set; }

        /// <summary>
        /// Forwards to the WPF Topmost property, so setting it keeps the window above others.
        /// </summary>
        public bool TopMost { get { return Topmost; } internal set { Topmost = value; } }


        /// <summary>
        /// Clones of the downloads offered in this pass, in the same order as the rows that follow
        /// the delete rows in Files; btnUpdate_Click reaches entries here by row index.
        /// </summary>
        System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> updateFilelist = new System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo>();

        /// <summary>
        /// The entries of updateFilelist whose rows are checked, rebuilt at each pass;
        /// CurrentFileIndex indexes this list in updater_OnProgressChange.
        /// </summary>
        System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> needUpdateFilelist = new System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo>();

        /// <summary>
        /// Files to remove, copied from the updater in the file-library constructor;
        /// btnUpdate_Click empties it after DeleteFiles, so a retry pass neither lists nor deletes
        /// them again.
        /// </summary>
        System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> deleteFilelist = new System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo>();

        /// <summary>
        /// Files that DeleteFiles defers; SaveLaterDelete writes them to disk and then empties this
        /// list.
        /// </summary>
        System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> laterDeleteFilelist = new System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo>();

        /// <summary>
        /// Clones of the downloads that failed in the current pass; ReUpdate turns them into the
        /// next pass's list, and btnUpdate_Click clears it once they are copied.
        /// </summary>
        System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> failedFilelist = new System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo>();

        /// <summary>
        /// Rows shown in FileInfoGrid; every state, progress and scroll update looks a row up by
        /// FileId, and a FileId with no row is ignored.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<UpdateInfoModel> Files { get; set; }

        /// <summary>
        /// Number of failures in the current pass; it drives the retry decision and the retry
        /// message.
        /// </summary>
        public int FailedCount { get { return failedFilelist != null ? failedFilelist.Count : 0; } }

        #endregion



        #region 远程下载组件

        T2FileUpdater T2Updater;

        private WebFileUpdater WebUpdater;

        #endregion

        #region 刷新界面的进度条 信号量

        /// <summary>
        /// Signalled by updater_UpdateInfoReceived once the web file list has been saved.
        /// </summary>
        private AutoResetEvent updateEvent = new AutoResetEvent(false);

        #endregion


        #endregion


        #region 对象
        /// <summary>
        /// Number of retry passes already started; ReUpdate raises it, and the code compares it
        /// with RetryCount before asking again.
        /// </summary>
        private int retryedTime = 0;



        #region 更新标题、状态栏
        /// <summary>
        /// When set, OnApplyTemplate loads ThemeName + "ForUpdate.xaml" instead of the "theme" app
        /// setting; for example "Blue" gives "BlueForUpdate.xaml".
        /// </summary>
        public string ThemeName
        {
            get;
            set;
        }
        /// <summary>
        /// Hides the window's Title so that a new title also becomes the tray icon tooltip and the
        /// balloon text; _notifyIcon must already exist, which the constructor ensures.
        /// </summary>
        public string Title
        {
            get { return base.Title; }
            set
            {
                base.Title = value;

                _notifyIcon.Text = Title;

                _notifyIcon.BalloonTipText = Title + "正在运行...";
            }
        }

        private int _allFileProgress = 0;

        /// <summary>
        /// Overall percentage. An equal value is ignored; any other value is pushed to the progress
        /// bar and label through Dispatcher.Invoke, so updater threads can set it, and they block
        /// until the UI thread has applied it.
        /// </summary>
        public int AllFileProgress
        {
            get { return _allFileProgress; }
            set
            {
                if (_allFileProgress == value)
                {
                    return;

                }
                else
                {
                    _allFileProgress = value;

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        pbAllProgress.Value = _allFileProgress;

                        lbPercent.Text = _allFileProgress.ToString() + "%";
                    }));
                }
            }
        }

        private bool _isCanceld = false;
        /// <summary>
        /// Set while OccurSystemError waits for the user on the UI thread; updater_OnProgressChange
        /// drops callbacks while it is true.
        /// </summary>
        private bool _isPaused = false;

        private bool _flashWindow = false;

        /// <summary>
        /// 是否隐藏详细文件信息列表
        /// </summary>
        public bool IsHideList
        {
            // Read from the app config on each access; only the exact lower-case string "true"
            // counts, so "True" leaves the list shown.
            get
            {
                string isHideList = AppconfigManager.GetAppSetting("IsHideList", "false");

                return isHideList == "true" ? true : false;
            }
        }

        /// <summary>
        /// 是否允许按Esc键关闭窗口
        /// </summary>
        private bool IsEnabledEsc
        {
            get
            {
                // Same rule as IsHideList: only "true" turns on closing with Esc, and the
                // constructor reads it only once.
                string isEnabledESC = AppconfigManager.GetAppSetting("IsEnabledEsc", "false");

                return isEnabledESC == "true" ? true : false;
            }
        }
        #endregion



        #region 更新状态栏
        /// <summary>
        /// Both counters fill the status format: {0} is _totalFileCount and {1} is
        /// _successFileCount.
        /// </summary>
        int _successFileCount = 0;

        int _totalFileCount = 0;

        string _updateStatusNoticeFormat = "";

        /// <summary>
        /// Setting the format redraws the status text at once; a format with a bad placeholder is
        /// logged and the text stays as it was.
        /// </summary>
        public string UpdateStatusNoticeFormat
        {
            get { return _updateStatusNoticeFormat; }
            set
            {
                _updateStatusNoticeFormat = value;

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
        #endregion


        #region 更新公告

        private readonly NotifyIcon _notifyIcon;

        /// <summary>
        /// A non-blank notice shows the panel and sets the height to 456, or 310 with the list
        /// hidden; a blank one hides it and uses 406 or 160, the same values the constructor gives
        /// as MinHeight.
        /// </summary>
        public string UpdateNotice
        {
            get { return TbUpdateNotice.Text; }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    TbUpdateNotice.Text = value;

                    UpdateNoticePanel.Visibility = Visibility.Visible;

                    if(IsHideList)
                    {
                        this.Height = 310;
                    }
                    else
                    this.Height = 456;
                }
                else
                {
                    TbUpdateNotice.Text = value;

                    UpdateNoticePanel.Visibility = Visibility.Collapsed;

                    if (IsHideList)
                    {
                        this.Height = 160;
                    }
                    else
                        this.Height = 406;
                }
            }
        }
        #endregion
        #endregion


        #region 构造函数

        /// <summary>
        /// InitializeComponent must come first, because IsHideList and the later steps use the
        /// named controls. The tray icon is created before InitAppIcon, which assigns its Icon.
        /// </summary>
        public UpdateWindow()
        {
            InitializeComponent();

            this.MinHeight = 406;

            if (IsHideList)
            {
                this.MinHeight = 160;

                FileInfoGrid.Visibility = System.Windows.Visibility.Collapsed;
            }


            Loaded += UpdateWindow_Loaded;

            _notifyIcon = new NotifyIcon { Visible = true };

            _notifyIcon.MouseClick += _notifyIcon_MouseClick;

            InitAppIcon();

            Closed += (s, e) => 
            {
                _notifyIcon.Visible = false;

                _notifyIcon.Dispose();

                // Files are restored only when the run stopped short: both the progress has not
                // reached 100 and not every file has reported. If either one is complete, as after
                // a successful web pass, nothing is restored.
                if (AllFileProgress != 100 && CurrentFileIndex != UpdateFileCount)
                {
                    //如果是快速比较，则恢复Files文件
                    if (this.WebUpdater != null && this.WebUpdater.IsQuickComparison)
                        WebUpdater.RestoreFiles();
                }   
            };

            if (IsEnabledEsc)
            {
                // Removing the handler before adding it keeps a single subscription, so one Esc
                // press calls Close only once.
                this.PreviewKeyDown -= UpdateWindow_PreviewKeyDown;
                this.PreviewKeyDown += UpdateWindow_PreviewKeyDown;
            }
        }

        void UpdateWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Looks for "&lt;process name&gt;.Logo.ico" in the base directory; for a process named
        /// Setup that is "Setup.Logo.ico". Without it, the embedded logo resource is used for both
        /// the window and the tray icon.
        /// </summary>
        private void InitAppIcon()
        {
            var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Process.GetCurrentProcess().ProcessName + ".Logo.ico");

            if (File.Exists(iconPath))
            {
                // FileToBitmapImage returns null when decoding fails, and then the window is left
                // with no icon while the tray still loads the file.
                Icon = FileToBitmapImage(iconPath);

                _notifyIcon.Icon = new Icon(iconPath);
            }
            else
            {
                // GetHbitmap allocates a GDI handle that the caller owns; it is turned into a WPF
                // BitmapSource and then released through DeleteObject.
                IntPtr hBitmap = Properties.Resources.logo.ToBitmap().GetHbitmap();

                Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                DeleteObject(hBitmap);

                _notifyIcon.Icon = Properties.Resources.logo;
            }

            _flashWindow = true;
        }

        /// <summary>
        /// 把图片从物理路径加载到内存中
        /// </summary>
        /// <param name="fileName">全路径</param>
        /// <returns></returns>
        private System.Windows.Media.Imaging.BitmapImage FileToBitmapImage(string fileName)
        {
            // The whole file is read into memory and the file stream is closed before decoding, so
            // the image keeps no open handle on the .ico file; FileShare.Read lets other readers
            // open it at the same time.
            FileStream fStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

            byte[] bits = new byte[fStream.Length];

            fStream.Read(bits, 0, bits.Length);

            fStream.Close();

            Stream istr = new MemoryStream(bits);

            istr.Read(bits, 0, bits.Length);

            // The Read above leaves the position at the end of the stream, so it is moved back to
            // the start before BitmapImage reads it.
            istr.Seek(0, SeekOrigin.Begin);
            try
            {
                System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();

                img.BeginInit();

                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;

                img.StreamSource = istr;

                // With OnLoad caching BitmapImage decodes the stream during EndInit. This is why
                // the stream can be closed in finally. A decode failure returns null.
                img.EndInit();

                return img;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                istr.Close();
            }
        }

        /// <summary>
        /// 加载主题
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // With ThemeName empty, the "theme" app setting is used as is, and an empty setting
            // loads nothing, leaving the default look.
            string theme = string.IsNullOrEmpty(ThemeName) ? AppconfigManager.GetAppSetting("theme", "") : ThemeName + "ForUpdate.xaml";

            if (!string.IsNullOrEmpty(theme))
            {
                try
                {
                    string cdir = AppDomain.CurrentDomain.BaseDirectory;
                   
                    string file = cdir;
                    
                    // A colon is taken as a drive letter, so the value is used as an absolute
                    // path; anything else is joined to the base directory, and GetFullPath
                    // resolves ".." parts.
                    if (theme.Contains(':'))//指定了绝对路径
                    {
                        file = theme;
                    }
                    else
                    {
                        file = Path.GetFullPath(Path.Combine(file, theme));
                    }

                    object loadedResource;

                    using (System.Xml.XmlTextReader textReader = new System.Xml.XmlTextReader(file))
                    {
                        // The reader rejects documents that carry a DTD, then XamlReader builds
                        // the object tree from the remaining XAML.
                        textReader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;

                        loadedResource = System.Windows.Markup.XamlReader.Load(textReader);
                    }
                    
                    if (!Application.Current.Resources.MergedDictionaries.Contains(loadedResource))
                    {
                        Application.Current.Resources.MergedDictionaries.Add(loadedResource as ResourceDictionary);
                    }
                }
                catch (Exception loadEx)
                {
                    // Any failure to read or parse the theme is logged, and the window keeps its
                    // current resources.
                    log.LogException(new Exception("读取皮肤文件出现异常！", loadEx));
                }
            }
        }

        #region 是否是强制升级
        /// <summary>
        /// Default "true"; only when ForceUpdate is set does a value other than "true" also hide
        /// the window's close button.
        /// </summary>
        bool ForceUpdateCloseButtonVisibility
        {
            get
            {
                string isShow = AppconfigManager.GetAppSetting("forceupdate_closebutton_visibility", "true");

                return isShow == "true" ? true : false;
            }
        }
        #endregion

        /// <summary>
        /// Outside forced mode only the cancel button is hidden, and btnUpdate_Click shows it once
        /// a pass starts.
        /// </summary>
        private void UpdateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (ForceUpdate)
            {
                btnUpdate.Visibility = Visibility.Collapsed;

                btnCancel.Visibility = Visibility.Collapsed;

                if (!ForceUpdateCloseButtonVisibility)
                {
                    ShowCloseButton = false;
                }
            }
            else
            {
                btnCancel.Visibility = Visibility.Collapsed;
            }

            // The start runs on a new thread that waits one second, so the window can finish
            // loading and render before btnUpdate_Click runs. The thread is a foreground thread.
            if (AutoBegin || ForceUpdate)
            {
                Thread t = new Thread(new ThreadStart(() => {
                    
                    Thread.Sleep(1000);

                    // A newly created thread never owns the window's dispatcher, so the Invoke
                    // branch is the one taken, and btnUpdate_Click runs on the UI thread.
                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.Invoke(new Action<object, EventArgs>(btnUpdate_Click), null, null);
                    }
                    else
                    {
                        btnUpdate_Click(null, null);
                    }
                }));

                t.Start();
            }
        }

        /// <summary>
        /// A left click on the tray icon undoes btnHide_Click: it shows the window, puts it back in
        /// the taskbar, brings it forward and restores it from minimized.
        /// </summary>
        void _notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Visibility = Visibility.Visible;

                ShowInTaskbar = true;

                Activate();

                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
            }
        }

        /// <summary>
        /// 通过文件系统进行更新
        /// </summary>
        /// <param name="updater"></param>
        public UpdateWindow(T2FileUpdater updater): this()
        {
            InitializeComponent();

            // Files must exist before InitUpdate adds rows. deleteFilelist is copied before
            // InitUpdate because InitUpdate lists the delete rows first and returns early only
            // when both lists are empty.
            Files = new ObservableCollection<UpdateInfoModel>();

            FileInfoGrid.ItemsSource = Files;

            // Captures the culture of the thread that builds the window, so later callback threads
            // can switch to it.
            this.language = Thread.CurrentThread.CurrentUICulture.Name;

            this.UpdateMode = UpdateMode.FileLibary;

            T2Updater = updater;

            // The updater reports progress and cancellation through these two events; progress
            // moves the pass forward, and cancellation closes the window.
            T2Updater.OnProgressChange += updater_OnProgressChange;

            T2Updater.OnCanceld += updater_OnCanceld;

            CopyFilelist(T2Updater.LastDeleteFilelist, this.deleteFilelist);

            InitUpdate(T2Updater.LastUpdateFilelist);
        }

        /// <summary>
        /// 通过Web方式更新
        /// 构造
        /// </summary>
        /// <param name="updater"></param>
        public UpdateWindow( WebFileUpdater updater ): this()
        {
            // Web mode builds its rows in SetUpdateFiles from the updater's UpdateInfo, and
            // deleteFilelist stays empty.
            this.UpdateMode = UpdateMode.Web;

            WebUpdater = updater;

            WebUpdater.ProgressChanged += WebUpdater_ProgressChanged;

            WebUpdater.UpdateErrored += WebUpdater_UpdateErrored;

            SetUpdateFiles(updater);
        }

        /// <summary>
        /// Turns the received web file list into T2UpdateFileInfo entries and writes them to
        /// "ucf_update_filelist.xml" in the updater's DownloadPath. The sender must be a
        /// WebFileUpdater, since its DownloadPath is read without a null check.
        /// </summary>
        private void updater_UpdateInfoReceived(object sender, UpdateInfoReceivedEventArgs e)
        {
            var fileList = new List<T2UpdateFileInfo>();

            e.UpdateInfo.Files.ForEach(file => fileList.Add(new T2UpdateFileInfo()
                                                                {
                                                                    FileName = file.FileName,
                                                                    SubPath = file.SubPath.Replace(".\\", ""),
                                                                    Status =  file.Status == FileStatus.New ? T2UpdateFileInfo.FileStatus.New : T2UpdateFileInfo.FileStatus.Normal
                                                                }));

            var updater = sender as WebFileUpdater;
            
            SaveUpdateFilelist( System.IO.Path.Combine(updater.DownloadPath, "ucf_update_filelist.xml"), fileList);

            updateEvent.Set();
        }

        /// <summary>
        /// 设置更新文件列表
        /// </summary>
        /// <param name="updater"></param>
        private void SetUpdateFiles(WebFileUpdater updater)
        {
            // The notice may hold the two characters backslash and n, which become real line
            // breaks; a null notice leaves UpdateNotice and its panel as they are.
            if (updater.UpdateInfo.UpdateNotice != null)
                UpdateNotice = updater.UpdateInfo.UpdateNotice.Replace(@"\n", "\n");

            Files = new ObservableCollection<UpdateInfoModel>();

            foreach (WebUpdateFileInfo webUpdateFile in updater.UpdateInfo.Files)
            {
                Files.Add(new UpdateInfoModel()
                              {
                                  FileId = webUpdateFile.FileId,
                                  FileName = webUpdateFile.FileName,
                                  FileSizeDesc = SizeDesc(webUpdateFile.FileSize),
                                  FileStatus = UpdateState.Wait,
                                  Progress = 0
                              });
            }

            FileInfoGrid.ItemsSource = Files;


            // The total counts all web files, and the success count is not reset here; a format
            // error is logged instead of stopping construction.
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
        /// Writes an "update_filelist" root with one "fileinfo" entry per file, holding filename,
        /// subpath and status attributes. A null or empty list writes nothing. The folder is
        /// created if it is missing.
        /// </summary>
        private static void SaveUpdateFilelist(string filename, System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> filelist, string filterdir = "", string scanDir = "")
        {
            if (filelist == null || filelist.Count == 0)
                return;

            TORREBEX.Tools.HSXmlWriter xmlWriter = new TORREBEX.Tools.HSXmlWriter();

            xmlWriter.AddXmlRootNode("update_filelist");

            CorrectPath(ref filterdir);

            for (int i = 0; i < filelist.Count; i++)
            {
                TORREBEX.Communication.T2UpdateFileInfo fileinfo = filelist[i];

                if (i == 0)
                {
                    xmlWriter.AddSubXmlNode("fileinfo");
                }
                else
                {
                    xmlWriter.AddSibXmlNode("fileinfo");
                }
                
                xmlWriter.AddXmlAtrribute("filename", fileinfo.FileName);

                string subPath = fileinfo.SubPath;

                if( !string.IsNullOrEmpty(subPath) )
                {
                    // Subpaths are normalised first; for example "bin/x" becomes "\bin\x\". With
                    // scanDir "C:\app", the path "C:\app\bin" becomes "C:\app\bin\", then "\bin\"
                    // once the prefix is removed and normalised again.
                    CorrectPath(ref subPath);

                    if( subPath.Contains(":") && !string.IsNullOrEmpty( scanDir ) )
                    {
                        subPath = subPath.Replace(scanDir, "");

                        CorrectPath(ref subPath);
                    }

                    if (!string.IsNullOrEmpty(filterdir))
                    {
                        // The filter prefix is removed only from the start, and only when it
                        // matches exactly, case included; filterdir was given a leading and
                        // trailing backslash by CorrectPath.
                        if (subPath.StartsWith(filterdir))
                        {
                            subPath = subPath.Remove(0, filterdir.Length);

                        }
                    }

                }
                else
                    subPath = "";

                xmlWriter.AddXmlAtrribute("subpath", subPath);

                xmlWriter.AddXmlAtrribute("status", fileinfo.Status.ToString());
            }
            FileInfo fi = new FileInfo(filename);
            if (!Directory.Exists(fi.DirectoryName)) Directory.CreateDirectory(fi.DirectoryName);

            xmlWriter.Save(filename);
        }

        /// <summary>
        /// Normalises to backslashes with no doubles, a leading backslash for relative paths and a
        /// trailing one. For example "./a//b" becomes ".\a\b", then "\a\b", then "\a\b\", and
        /// "C:/x" becomes "C:\x\" with no leading slash. An empty path, or a lone "\", is returned
        /// unchanged.
        /// </summary>
        private static void CorrectPath(ref string path, bool preSlash = true, bool sufSlash = true)
        {
            if (string.IsNullOrEmpty(path))
                return;

            string s = path;

            if (s.Contains("/"))
                s = s.Replace("/", @"\");

            // Repeated until no double backslash is left, so a run like "a\\\\b" collapses fully
            // to "a\b".
            while (s.Contains(@"\\"))
            {
                s = s.Replace(@"\\", @"\");
            }

            if (s.StartsWith(".\\"))
            {
                s = s.Remove(0, 1);
            }

            // A leading "\.\" loses its first two characters, so "\.\a" becomes "\a".
            if (s.StartsWith("\\.\\"))
            {
                s = s.Remove(0, 2);
            }

            if (s.Equals(@"\"))
            {
                path = s;
            }
            else
            {
                if (preSlash && !s.StartsWith(@"\") && !s.Contains(":")) s = s.Insert(0, @"\");

                if (sufSlash && !s.EndsWith(@"\")) s += @"\";

                path = s;
            }

        }

        /// <summary>
        /// Rebuilds updateFilelist and the rows for a pass, starting at startIndex. When both lists
        /// are empty, it returns with Files emptied and the counters left unchanged. Files must not
        /// be null when either list has entries. On a retry, the input is failedFilelist; copying
        /// clones here matters, because btnUpdate_Click clears failedFilelist right after.
        /// </summary>
        private void InitUpdate(System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> filelist, int startIndex = 0)
        {
            updateFilelist.Clear();

            if (Files != null) Files.Clear();

            CopyFilelist(filelist, updateFilelist, startIndex);

            if ((updateFilelist == null || updateFilelist.Count == 0) && (deleteFilelist == null || deleteFilelist.Count == 0))
            {
                return;
            }

            foreach (TORREBEX.Communication.T2UpdateFileInfo filexml in deleteFilelist)
            {
                Files.Add(new UpdateInfoModel()
                {
                    FileId = filexml.FileId,
                    FileName = filexml.FileName,
                    FileSizeDesc = SizeDesc(filexml.FileSize),
                    FileStatus = UpdateState.Wait
                });
            }
            foreach (TORREBEX.Communication.T2UpdateFileInfo filexml in updateFilelist)
            {
                Files.Add(new UpdateInfoModel()
                {
                    FileId = filexml.FileId,
                    FileName = filexml.FileName,
                    FileSizeDesc = SizeDesc(filexml.FileSize),
                    FileStatus = UpdateState.Wait
                });
            }

            // The total is recomputed on each pass, so after a retry the status shows only the
            // files being retried.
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
        /// Always clears dest first, even when the source is empty, then adds a clone of each
        /// source entry from startIndex on; a startIndex past the end leaves dest empty, and a null
        /// dest is skipped.
        /// </summary>
        private void CopyFilelist(System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> soure, System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> dest, int startIndex = 0)
        {
            if (dest == null) return;

            dest.Clear();

            if (soure == null || soure.Count == 0)
                return;

            for (int i = startIndex; i < soure.Count; i++)
            {
                dest.Add(soure[i].Clone());
            }
        }

        /// <summary>
        /// Progress callback from the file-library updater. Either value out of range counts as a
        /// failure: oneFileProgress below -1 or above 100, or allFileProgress equal to -1. For
        /// example, (50, 30) updates the current row, (100, 80) completes it, (100, 100) also ends
        /// the run, and (-162, x) fails the file and opens the system-error question.
        /// </summary>
        private void updater_OnProgressChange(int oneFileProgress, int allFileProgress, string errorInfo)
        {
            string position = "updater_OnProgressChange(int , int , string )";

            string msg = string.Empty;

            // The callback thread's culture is switched before any resource string is formatted
            // below.
            InitUICulture(language);

            // While paused or cancelled, callbacks are dropped entirely, so CurrentFileIndex does
            // not move for them.
            if (_isCanceld || _isPaused) return;

            // CurrentFileIndex must still be below needUpdateFilelist.Count here; each success or
            // failure raises it by one.
            TORREBEX.Communication.T2UpdateFileInfo updateFile = needUpdateFilelist[CurrentFileIndex];

            if ((oneFileProgress < -1 || oneFileProgress > 100) || allFileProgress == -1)
            {
                // When the updater gives no text, the message is looked up from the numeric code.
                if (string.IsNullOrEmpty(errorInfo)) errorInfo = T2Updater.GetErrorInfo(oneFileProgress);

                msg = string.Format("{0}\"{1}\\{2}\"{3} ([{4}]{5})", Properties.Resources.logDownloadFile, updateFile.SubPath, updateFile.FileName, Properties.Resources.logFail, oneFileProgress, errorInfo);

                log.LogError(msg, position);

                SetUpdateState(updateFile.FileId, UpdateState.Failed, string.Format("{0}: [{1}]{2}", Properties.Resources.stateDownloadFail, oneFileProgress, errorInfo));

                // A clone is stored so that clearing needUpdateFilelist on the next pass does not
                // touch the failed entries.
                failedFilelist.Add(needUpdateFilelist[CurrentFileIndex].Clone());

                this.CurrentFileIndex++;
                // The index has already moved to the next file, so if the user chooses to go on,
                // later callbacks apply to the next entry.
                if( oneFileProgress == -162 )
                {

                    OccurSystemError(oneFileProgress, errorInfo);
                }
            }
            else
            {//更新中

                UpdateData(updateFile.FileId, oneFileProgress);

                SetUpdateState(updateFile.FileId, UpdateState.Updating);

                // A completed file sets its row to Success and advances the index, and only then
                // does AllFileProgress take the updater's overall value; progress for a single
                // file does not move the overall bar.
                if (oneFileProgress == 100)
                {
                    msg = string.Format("{0}\"{1}\\{2}\"{3}", Properties.Resources.logDownloadFile, updateFile.SubPath, updateFile.FileName, Properties.Resources.logSuccess);

                    log.LogInfo(msg, position);

                    SetUpdateState(updateFile.FileId, UpdateState.Success, Properties.Resources.stateDownloadDone);

                    CurrentFileIndex++;

                    this.AllFileProgress = allFileProgress;

                }

                if (allFileProgress == 100)
                {
                    UpdateDone(true);
                }
            }

            // End of a pass. With no failures nothing happens here, and completion comes from
            // allFileProgress reaching 100. With failures, RetryCount 2 gives questions at
            // retryedTime 0 and 1, then UpdateDone(false) at 2; with RetryCount 0,
            // UpdateDone(false) runs at once.
            if (CurrentFileIndex == UpdateFileCount)
            {
                if (this.FailedCount > 0 && !_isPaused && !_isCanceld)
                {
                    if (retryedTime >= RetryCount)
                    {
                        UpdateDone(false);

                        return;
                    }

                    msg = string.Format("{0} {1}({2}-{3})",
                        FailedCount,
                        Properties.Resources.tipReUpdate,
                        retryedTime,
                        RetryCount);

                    log.LogWarn(msg, position);

                    InquireReUpdate();
                }
            }
        }

        /// <summary>
        /// Thread that asks the retry question; it is aborted before a new one starts and when the
        /// window closes through CancelClose.
        /// </summary>
        private Thread inquireT;

        /// <summary>
        /// 询问是否试图重新更新失败的文件
        /// </summary>
        private void InquireReUpdate()
        {
            // The wait runs on the thread that called this method, before the question thread
            // starts.
            Thread.Sleep(1000);

            // Only one retry question can be open at a time.
            AbortThread(inquireT);

            inquireT = new Thread(new ThreadStart(() =>
            {
                InitUICulture(language);

                _flashWindow = true;

                // The window handle is read on the UI thread, which owns the window, and the
                // question thread waits on it.
                this.Dispatcher.Invoke(new Action(() => FlashWindow(new WindowInteropHelper(this).Handle, true)));

                if (retryedTime >= RetryCount)
                {
                    CancelClose();
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Invoke makes the question thread wait for the answer; a true result from
                        // ShowErrorYesNo means retry, anything else calls CancelClose.
                        if (!MsgBoxUtility.ShowErrorYesNo(this, string.Format("{0} {1}({2}-{3})", 
                            FailedCount, 
                            Properties.Resources.tipReUpdate, 
                            retryedTime, 
                            RetryCount)))
                        {
                            CancelClose();
                        }
                    }));

                    ReUpdate();
                }
            }));

            inquireT.Start();
        }

        private void ReUpdate()
        {
            // When called from the question thread, this posts itself to the UI thread without
            // waiting and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ReUpdate));
            }
            else
            {
                // The message shows the count before it is raised, so the first retry logs "(0-2)"
                // when RetryCount is 2.
                string msg = string.Format("{0}...({1}-{2})", Properties.Resources.logRetry, retryedTime, RetryCount);

                log.LogInfo(msg, "ReUpdate()");

                _successFileCount = 0;

                retryedTime++;

                // The failed entries become the new download list and rows, and btnUpdate_Click
                // then runs the pass with a fresh index and an empty failure list.
                InitUpdate(failedFilelist);

                btnUpdate_Click(null, null);
            }
        }

        /// <summary>
        /// 下载后，删除文件
        /// </summary>
        private bool DeletefileAfterDownload
        {
            // Only "true" turns it on; DeleteFiles then defers every removable file to the
            // later-delete list instead of deleting it now.
            get
            {
                string isShow = AppconfigManager.GetAppSetting("deletefile_after_download", "false");

                return isShow == "true" ? true : false;
            }
        }

        /// <summary>
        /// Starts a pass, and must run on the UI thread since it changes buttons. The button, the
        /// Loaded thread through Invoke, and ReUpdate with null arguments all call it.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            btnUpdate.Visibility = Visibility.Collapsed;

            if (!ForceUpdate)
            {
                btnCancel.Visibility = Visibility.Visible;
            }

            btnUpdate.IsEnabled = false;

            _flashWindow = false;

            if (UpdateMode == TORREBEX.Tools.UpdateMode.FileLibary)
            {
                needUpdateFilelist.Clear();

                // In Files, the rows of deleteFilelist come first and the rows of updateFilelist
                // follow in the same order, as InitUpdate lays them out. This is why the first
                // deleteFilelist.Count rows are skipped, and why row i pairs with updateFilelist[i -
                // deleteFilelist.Count]. Changing the row order in InitUpdate breaks this pairing.
                for (int i = 0; i < Files.Count; i++)
                {
                    if (i < deleteFilelist.Count)
                    {

                    }
                    else
                    {
                        if (Files[i].Update)
                        {
                            needUpdateFilelist.Add(updateFilelist[i - deleteFilelist.Count]);
                        }
                    }
                }

                // These counters are reset before DeleteFiles and before the updater starts, so
                // the first progress callback finds index 0 and an empty failure list.
                this.CurrentFileIndex = 0;

                this.UpdateFileCount = needUpdateFilelist.Count;

                failedFilelist.Clear();

                AllFileProgress = 0;

                DeleteFiles(deleteFilelist);

                deleteFilelist.Clear();

                // With nothing to download, the pass ends right away as a success, on the UI
                // thread.
                if (needUpdateFilelist.Count == 0)
                {
                    AllFileProgress = 100;

                    UpdateDone(true);

                    return;
                }
                else
                {
                    try
                    {
                        // Only T2FileUpdateException is caught: the user sees its short text and
                        // the window stays open; any other exception propagates to the caller.
                        T2Updater.UpdateFile(needUpdateFilelist);
                    }
                    catch (T2FileUpdateException ex)
                    {
                        _flashWindow = true;

                        FlashWindow(new WindowInteropHelper(this).Handle, true);

                        MsgBoxUtility.ShowError(this, ex.ToShortString());

                        _flashWindow = false;
                    }
                }

            }
            else
            {
                this.CurrentFileIndex = 0;

                // In web mode CurrentFileIndex counts completed files, and the pass ends when it
                // reaches this count or when the overall progress reaches 100.
                this.UpdateFileCount = WebUpdater.UpdateInfo.Files.Count();

                if( WebUpdater.IsQuickComparison )
                {
                    // In quick-comparison mode the backup-finished handler is attached and the
                    // backup is requested before the download begins, so BackUpHelper_BackEndEvent
                    // can close the window later.
                    BackUpHelper.BackEndEvent += BackUpHelper_BackEndEvent;

                    BackUpHelper.BackUp(WebUpdater);

                    WebUpdater.UpdateFiles();
                }
                else
                {
                    WebUpdater.UpdateFiles();
                }
            }
        }

        /// <summary>
        /// 删除在文件清单中的文件
        /// </summary>
        /// <param name="deleteFilelist"></param>
        private void DeleteFiles(System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> deleteFilelist)
        {
            // Works through the delete list. Some names are always deferred: this assembly's file
            // and its .config, the manager exe named by the "manager" setting and its .config, and
            // the zip library. Other names are deleted now, or deferred when
            // DeletefileAfterDownload is on. Deferred entries are saved to
            // "UCF_LaterDeleteFilelist.dat" in the current directory.
            string position = module + "DeleteFiles(List<T2UpdateFileInfo>)";

            string msg = "";

            string checkfilename = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

            string checkconfigfilename = checkfilename + ".config";

            string updatemanagerfile = AppconfigManager.GetAppSetting("manager", "TORREBEX.WPF.UpdateManager.exe");

            string updatemanagerconfigfile = updatemanagerfile + ".config";

            string zipName = "ICSharpCode.SharpZipLib.dll";

            foreach (TORREBEX.Communication.T2UpdateFileInfo updateFile in deleteFilelist)
            {
                // With DeletefileAfterDownload on, the row shows as done before the entry is
                // queued; otherwise it shows Deleting until the result is known.
                if (!DeletefileAfterDownload)
                    SetUpdateState(updateFile.FileId, UpdateState.Deleting);
                else
                {
                    UpdateData(updateFile.FileId, 100);
                    SetUpdateState(updateFile.FileId, UpdateState.Success, Properties.Resources.stateDeleteDone);
                }

                // The match uses FileName only, exact and case-sensitive, whatever the SubPath, so
                // a file with one of these names in a subfolder is deferred too.
                if (updateFile.FileName == checkfilename
                    || updateFile.FileName == checkconfigfilename
                    || updateFile.FileName == updatemanagerfile
                    || updateFile.FileName == updatemanagerconfigfile
                    || updateFile.FileName == zipName)
                {
                    this.laterDeleteFilelist.Add(updateFile.Clone());

                    UpdateData(updateFile.FileId, 100);
                    SetUpdateState(updateFile.FileId, UpdateState.Success, Properties.Resources.stateDeleteLater);

                    msg = string.Format("{0}《{1}》{2}, {3}", Properties.Resources.logDeleteFile, (updateFile.SubPath + updateFile.FileName), Properties.Resources.logFail, Properties.Resources.stateDeleteLater);

                    log.LogWarn(msg, position);
                }
                else
                {
                    #region 立即删除文件

                    if (!DeletefileAfterDownload)
                    {
                        // The path is SubPath and FileName joined directly, so SubPath has to end
                        // with a separator; for example "bin\" + "a.dll" gives "bin\a.dll",
                        // resolved against the current directory.
                        if (DeleteFile( updateFile.SubPath + updateFile.FileName))
                        {
                            UpdateData(updateFile.FileId, 100);

                            SetUpdateState(updateFile.FileId, UpdateState.Success, Properties.Resources.stateDeleteDone);

                            msg = string.Format("{0}《{1}》{2}", Properties.Resources.logDeleteFile, (updateFile.SubPath + updateFile.FileName), Properties.Resources.logSuccess);

                            log.LogInfo(msg, position);
                        }
                        else
                        {
                            SetUpdateState(updateFile.FileId, UpdateState.Failed, Properties.Resources.stateDeleteFail);

                            msg = string.Format("{0}《{1}》{2}", Properties.Resources.logDeleteFile, (updateFile.SubPath + updateFile.FileName), Properties.Resources.logFail);

                            log.LogError(msg, position);
                        }
                    }
                    else
                    {
                        this.laterDeleteFilelist.Add(updateFile.Clone());
                    }
                    #endregion

                }
            }

            try
            {
                // A failure to write the list is dropped, and the pass goes on.
                SaveLaterDelete(laterDeleteFilelist, "UCF_LaterDeleteFilelist.dat");
            }
            catch
            { }
        }

        /// <summary>
        /// Rewrites the list file from scratch, one SubPath+FileName per line, and marks it hidden.
        /// Then it empties the in-memory list, so a second call only writes entries added since.
        /// With an empty list, as on a retry pass, the saved file is kept as it is.
        /// </summary>
        private void SaveLaterDelete(System.Collections.Generic.List<TORREBEX.Communication.T2UpdateFileInfo> filelist, string filename)
        {
            if (filelist.Count == 0) return;

            if (File.Exists(filename))
            {
                AutoUpdater.SetNormalAttribute(filename);

                File.Delete(filename);
            }
            foreach (TORREBEX.Communication.T2UpdateFileInfo filen in filelist)
            {
                // Each entry ends with a bare "\n", and the file is built by appending one line at
                // a time.
                File.AppendAllText(filename, filen.SubPath + filen.FileName + "\n");
            }

            if (File.Exists(filename)) File.SetAttributes(filename, FileAttributes.Hidden);

            filelist.Clear();
        }



        /// <summary>
        /// 删除单文件
        /// </summary>
        /// <param name="fileName"></param>
        private bool DeleteFile(string fileName)
        {

            // Returns true when nothing is left under the name, whether it was deleted, was
            // already missing, or was renamed aside. It returns false when the path leaves the
            // current directory, or when a rename fails and the user declines to try again.
            string msg = string.Empty;

            string position = "bool DeleteFile(string)";

            if (!IsUnderCurrentDirectory(fileName))
            {
                msg = string.Format("{0}【{1}】{2}!", Properties.Resources.logDeleteFile, fileName, Properties.Resources.logFail);

                log.LogWarn(msg, position);

                return false;
            }

            while (true)
            {
                try
                {
                    // With no file under the name, a directory of that name is removed with its
                    // contents; if neither exists, the call counts as a success.
                    if (!File.Exists(fileName))
                    {
                        if( Directory.Exists( fileName ) ) Directory.Delete(fileName, true);

                        break;
                    }
                    else
                    {
                        AutoUpdater.SetNormalAttribute(fileName);

                        File.Delete(fileName);

                        break;
                    }
                }
                catch (Exception ex)
                {
                    msg = string.Format("{0}【{1}】{2}! ({3})", Properties.Resources.logDeleteFile, fileName, Properties.Resources.logFail, ex.ToString());

                    log.LogWarn(msg, position);
                    //重命名

                    string reName = fileName + "." + TempFileSuffix;
                    // Any earlier temp file with the same name is removed first, since File.Move
                    // fails when the target exists; for example "bin\a.dll" moves to
                    // "bin\a.dll.C#UCF_TEMP".
                    try
                    {
                        AutoUpdater.SetNormalAttribute(reName);

                        File.Delete(reName);

                        File.Move(fileName, reName);
                    }
                    catch (Exception renameEx)
                    {
                        msg = string.Format("{0}【{1}】{2}! ({3})", Properties.Resources.logRenameFile, fileName, Properties.Resources.logFail, renameEx.ToString());

                        log.LogWarn(msg, position);

                        string tipMsg = string.Format("{0}【{1}】{2} 是否重试!", Properties.Resources.logDeleteFile, fileName, Properties.Resources.logFail);

                        // Answering Yes runs the whole loop again from the existence check, so the
                        // prompt repeats for as long as deleting and renaming keep failing and the
                        // user answers Yes.
                        if (System.Windows.MessageBox.Show(tipMsg, Properties.Resources.ShowWarning, MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            continue;
                        }
                        else
                            return false;
                    }
                    // After a successful rename, the next turn of the loop finds no file under the
                    // old name and leaves with true.
                    continue;
                }
            }
            return true;
        }

        /// <summary>
        /// 判断路径是否位于当前目录之内
        /// </summary>
        /// <param name="fileName"></param>
        private static bool IsUnderCurrentDirectory(string fileName)
        {
            // The base is the process's current directory, not the application folder. A trailing
            // separator is added so that "C:\app" does not match "C:\app2\x". Relative names are
            // resolved against the same directory, so "..\x" is rejected, and a name GetFullPath
            // cannot parse gives false.
            if (string.IsNullOrEmpty(fileName))
                return false;

            try
            {
                string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());

                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;

                string fullPath = Path.GetFullPath(fileName);

                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 暂停更新，并显示发生系统错误的提示对话框，请求用户是否取消更新
        /// </summary>
        private void OccurSystemError(int errorNo, string errorInfo)
        {
            // When called from a worker, the pause flag is set before Invoke, so callbacks that
            // arrive while the question is open are dropped; the calling thread waits until the
            // user answers.
            if (!base.Dispatcher.CheckAccess())
            {
                _isPaused = true;

                base.Dispatcher.Invoke(new Action<int,string>(OccurSystemError),errorNo, errorInfo);
            }
            else
            {

                _flashWindow = true;

                //闪烁任务栏中的窗口
                FlashWindow(new WindowInteropHelper(this).Handle, true);

                // Yes cancels the update: DialogResult false and the window closes.
                if (MsgBoxUtility.ShowErrorYesNo(this,string.Format("{0}\r\n{1}", Properties.Resources.tipOccurSystemError, errorInfo)))
                {
                    DialogResult = false;

                    CancelClose();
                }
                else
                {
                    // The update goes on with the next progress callback.
                    _isPaused = false;
                }

                _flashWindow = false;
            }
        }

        /// <summary>
        /// Posts Close to the UI thread without waiting, so the updater's thread returns at once.
        /// </summary>
        private void updater_OnCanceld()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(updater_OnCanceld));
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Web progress handler. A row already at 100 ignores every further event for its file, so
        /// a repeated completion event cannot count the file twice. A "file exists" result counts
        /// as done; any other error marks the row failed and leaves CurrentFileIndex unchanged.
        /// </summary>
        private void WebUpdater_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var model = Files.FirstOrDefault(m => m.FileId == e.CurrentFileId);

            if( model != null )
            {
                if( model.Progress == 100 )
                {
                    return;
                }

                model.Progress = (int) e.OneFileProcess;
            }

            if (string.IsNullOrEmpty(e.ErrorInfo))
            {
                if (e.OneFileProcess == 100)
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Success);

                    this.CurrentFileIndex++;
                }
                else
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Updating);
                }

            }
            else
            {
                // Errors are told apart by comparing the text with resource strings, so the
                // updater must report exactly these strings in the current language.
                if (e.ErrorInfo == Properties.Resources.WebFileUpdater_UpdateFiles_fileExist)
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Success, e.ErrorInfo);

                    CurrentFileIndex++;
                }
                else
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Failed, e.ErrorInfo);
                }

                // For this error the user is told which file failed, and in quick-comparison mode
                // the files are restored at once.
                if( e.ErrorInfo == Properties.Resources.WebFileUpdater_UpdateFiles_DownLoadFailPleaseRetry )
                {
                    var message = string.Format(Properties.Resources.WebFileUpdater_UpdateForm_WebUpdater_ProgressChanged_FileDownLoadFailFormat, "\r\n",GetFileNameById(e.CurrentFileId));

                    this.Dispatcher.Invoke(new Action(()=> 
                    {
                        MsgBoxUtility.ShowError(this, message);

                        if (this.WebUpdater != null && this.WebUpdater.IsQuickComparison )
                        {
                            WebUpdater.RestoreFiles();
                        }
                    }));
                }
            }

            // The overall bar only moves forward; for example, with 60 shown, a report of 40 is
            // ignored.
            if (e.AllFileProcess >= this.AllFileProgress)
                AllFileProgress = (int)e.AllFileProcess;

            // A failed web file never advances the index, so after a failure completion depends on
            // the updater reporting 100 overall.
            if (100 == e.AllFileProcess)
            {
                UpdateDone(true);
            }
            else if (CurrentFileIndex == UpdateFileCount)
            {
                AllFileProgress = 100;

                UpdateDone(true);
            }
        }

        /// <summary>
        /// Brings the first failed row into view, on the UI thread.
        /// </summary>
        private void WebUpdater_UpdateErrored(object sender, EventArgs e)
        {
            var file = Files.FirstOrDefault(m => m.FileStatus == UpdateState.Failed);

            if( file != null )
            {
                Dispatcher.Invoke(new Action(()=> 
                    { 
                        FileInfoGrid.ScrollIntoView(file); 
                    }));
            }
        }


        /// <summary>
        /// Final step of an update run, whether it succeeded or not. It marshals itself onto the UI
        /// thread, sleeping one second first when called from a worker. A failed run closes at once
        /// with DialogResult false. A successful one closes at once if the backup result is already
        /// true. Otherwise it shows a backing-up notice and leaves closing to the backup-finished
        /// handler.
        /// </summary>
        private void UpdateDone( bool result, int errorNo = 0 )
        {
            if( !this.Dispatcher.CheckAccess() )
            {
                Thread.Sleep(1000);

                this.Dispatcher.Invoke(new Action < bool ,int >( UpdateDone ), result, errorNo );
            }
            else
            {

                _flashWindow = true;

                FlashWindow(new WindowInteropHelper(this).Handle, true);


                // The backup result is read in every case but used only on success; before a
                // backup finishes, closing is left to BackUpHelper_BackEndEvent.
                bool backResult = BackUpHelper.GetBackResult();

                if (!result)
                {
                    DialogResult = false;

                    CancelClose();
                }
                else if(backResult)
                {
                    this.BackClose();
                }
                else
                {
                    // BackUpHelper_BackEndEvent sets this label back to "100%" before it closes
                    // the window.
                    lbPercent.Text = "正在备份...";
                }
            }
        }

        /// <summary>
        /// The wait runs on the thread that raises the event. The window closes only when every web
        /// file has reported; otherwise nothing happens and the backing-up text stays.
        /// </summary>
        private void BackUpHelper_BackEndEvent(object sender, EventArgs e)
        {
            Thread.Sleep(1000);

            if (CurrentFileIndex == UpdateFileCount)
            {
                base.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lbPercent.Text = "100%";

                    this.BackClose();
                }));
            }
        }

        private void BackClose()
        {
            // Forced runs and RestartCountDown -1 finish with DialogResult true and no question;
            // otherwise the answer from the countdown box decides between true and false.
            if (RestartCountDown == -1 || ForceUpdate)
            {
                DoneClose();
            }
            else
            {
                if (MsgBoxUtility.ShowConfirmYesNo(this, Properties.Resources.tipUpdateDone, RestartCountDown))
                {
                    DoneClose();
                }
                else
                {
                    DialogResult = false;

                    CancelClose();
                }
            }

            _flashWindow = false;
        }

        /// <summary>
        /// 询问时，不更新
        /// </summary>
        private void CancelClose()
        {
            // Waits for the UI thread, aborts any pending retry-question thread, then closes.
            // Callers set DialogResult first when the opener needs a false result.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(CancelClose));
            }
            else
            {
                AbortThread(inquireT);

                Close();
            }
        }

        /// <summary>
        /// Only a thread that is still running is aborted; a null or finished thread is skipped.
        /// </summary>
        private void AbortThread(Thread t)
        {
            if (t != null)
            {
                if (t.IsAlive) t.Abort();
            }
        }

        private void DoneClose()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(DoneClose));
            }
            else
            {
                // Setting DialogResult only works on a window opened with ShowDialog, and it also
                // closes that window.
                DialogResult = true;

                Close();
            }
        }

        private void InitUICulture(string language)
        {
            // The culture is replaced only when the name differs, for example "en-US" against
            // "zh-CN"; an unknown name makes the CultureInfo constructor throw.
            if (Thread.CurrentThread.CurrentUICulture.Name != language) Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
        }

        /// <summary>
        /// Picks the row text for a state. Failed and Success use errorInfo when it is not empty,
        /// and otherwise the default download text; for example Success alone gives
        /// stateDownloadDone. errorInfo must not be null, since its Length is read.
        /// </summary>
        private void SetUpdateState(int fileId, UpdateState state, string errorInfo = "")
        {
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

        private string GetFileNameById(int fileId)
        {
            // Returns an empty string when no row has this FileId.
            var file = Files.FirstOrDefault(m => m.FileId == fileId);

            if (file != null)
            {
                return file.FileName;
            }
            else
                return string.Empty;
        }


        /// <summary>
        /// A row raises _successFileCount only when it first turns Success, so marking the same
        /// file twice does not count it twice.
        /// </summary>
        private void UpdateData(int fileId, UpdateState state, string comment)
        {
            var file = Files.FirstOrDefault(m => m.FileId == fileId);

            if (file != null)
            {
                // Checked before the state changes, so a second Success on the same row leaves the
                // counter as it is.
                bool counted = file.FileStatus == UpdateState.Success;

                file.FileStatus = state;

                file.Comment = comment;

                // Invoke makes the caller wait until the row is scrolled into view; the status and
                // comment are set on the calling thread.
                Dispatcher.Invoke(new Action(()=> FileInfoGrid.ScrollIntoView(file)));

                if (state == UpdateState.Success && !counted)
                {
                    _successFileCount++;

                    this.Dispatcher.Invoke(
                        new Action(() =>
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
        /// Sets a row's progress and scrolls it into view; an unknown FileId is ignored.
        /// </summary>
        public void UpdateData(int fileId, int progress)
        {

            var file = Files.FirstOrDefault(m => m.FileId == fileId);

            if (file != null)
            {
                Dispatcher.Invoke(new Action(()=> FileInfoGrid.ScrollIntoView(file))); 

                file.Progress = progress;
            }
        }

        /// <summary>
        /// Steps by 1024 with two decimals. For example, 512 gives "512B", 1536 gives "1.50K",
        /// 5242880 gives "5.00M", and anything past the gigabyte step stays in G, so 2048 GiB gives
        /// "2048.00G". Rounding can show the next step's boundary: 1048575 bytes is 1023.999 K and
        /// prints "1024.00K".
        /// </summary>
        public string SizeDesc(long size)
        {
            if (size < 1024)
            {
                return size.ToString("0") + "B";
            }
            else
            {
                int beishu = 1024;

                double tempSize = ((double)size / beishu);

                if (tempSize < 1024)
                {
                    return tempSize.ToString("0.00") + "K";
                }
                else
                {
                    tempSize = (tempSize / beishu);
                    if (tempSize < 1024)
                    {
                        return tempSize.ToString("0.00") + "M";
                    }
                    else
                    {
                        tempSize = (tempSize / beishu);
                        return tempSize.ToString("0.00") + "G";
                    }
                }
            }
        }

        #endregion

        #region UI text 事件

        /// <summary>
        /// In web mode RestoreFiles runs whether or not quick comparison is on; file-library mode
        /// goes straight to CancelClose.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            //更新中止
            if (WebUpdater != null)
                WebUpdater.RestoreFiles();

            CancelClose();
        }

        /// <summary>
        /// The window disappears from the taskbar, and a balloon shows for a timeout of 2000 ms; a
        /// left click on the tray icon brings the window back.
        /// </summary>
        private void btnHide_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;

            ShowInTaskbar = false;

            _notifyIcon.ShowBalloonTip(2000);
        }


        #endregion

    }
}
