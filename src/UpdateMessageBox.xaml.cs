/*
 * Implements the custom message dialog that HSMessageBox shows modally. The constructor chooses an
 * icon image and system beep from MessageBoxImage and the visible buttons from MessageBoxButton,
 * then shows the trimmed message. For YesNo with a positive countdown, it starts a one-second
 * timer that rewrites the Yes caption and clicks Yes automatically at zero. Each button handler
 * stores Result and closes the window, and the caller reads Result after ShowDialog returns.
 */
using TORREBEX.WPF.Controls;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// UpdateMessageBox.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateMessageBox : HsWindow
    {
        #region Private Members
        private readonly string _message;
        private MessageBoxResult _defaultResult;

        /// <summary>
        /// 静态消息窗最大宽度
        /// </summary>
        private static readonly int STATIC_MESSAGE_MAX_WIDTH = 470;
        /// <summary>
        /// 静态消息窗最小宽度
        /// </summary>
        private static readonly int STATIC_MESSAGE_MIN_WIDTH = 66;
        /// <summary>
        /// 静态消息窗文本区域最小高度
        /// </summary>
        private static readonly int STATIC_MESSAGE_MIN_HEIGHT = 45;
        /// <summary>
        /// 静态消息窗按钮布局的空间（自动扩展窗口宽度大小，按钮文本小于该值时左右各扩展该值的1.5倍）
        /// </summary>
        private static readonly int STATIC_BUTTONs_PLACEHOLDER_WIDTH = 10;
        /// <summary>
        /// 静态消息窗，单行消息显示的最大字符串长度（按UTF-8编码统计，包括增加的数据换行符）
        /// </summary>
        private static readonly int STATIC_PER_LINE_MAX_STRING_BYTES = 68;

        #region 倒计时相关变量
        /// <summary>
        /// Created only when a countdown applies and null otherwise, which is why btnNo_Click
        /// checks it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        private readonly int countDown;
        /// <summary>
        /// Seconds still remaining, shown in parentheses on the Yes button.
        /// </summary>
        private int timeleft;
        /// <summary>
        /// The Yes caption before the countdown. Each tick rebuilds "caption(n)" from it, so the
        /// counts do not pile up.
        /// </summary>
        private string okText;
        #endregion
        #endregion

        #region 调用Windows API 消息框声音播放
        /// <summary>
        /// These are passed to MessageBeep to choose the system sound that matches the chosen icon.
        /// </summary>
        const int MB_ICON_INFORMATION = 0x00000040;
        const int MB_ICON_WARNING = 0x00000030;
        const int MB_ICON_QUESTION = 0x00000020;
        const int MB_ICON_ERROR = 0x00000010;
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBeep")]
        static extern int MessageBeep(int uType);
        #endregion

        #region Dependency/Attached Properties

        #region Result MessageBoxResult Property

        /// <summary>
        /// 消息框结果。
        /// </summary>
        public MessageBoxResult Result { get; set; }


        #endregion

        #endregion

        #region Ctors

        /// <summary>
        /// 使用指定的消息内容、标题、按钮 和图标显示 消息框。
        /// </summary>
        public UpdateMessageBox()
        {
            timeleft = 0;
            // Creates the XAML-named elements. The main constructor chains here through this(), so
            // they exist before its body uses them.
            InitializeComponent();
        }

        /// <summary>
        /// 使用指定的消息内容、标题、按钮 和图标显示 消息框。
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="msg">消息内容。</param>
        /// <param name="caption">消息框的标题。</param>
        /// <param name="buttons">此消息框显示哪些按钮。</param>
        /// <param name="icon">显示在消息框中的图标。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <param name="countdown">倒计时时间</param>
        public UpdateMessageBox(string msg, string caption, MessageBoxButton buttons, MessageBoxImage icon, Action dialogShownAction, bool useMnemonic,int countdown=0)
            : this()
        {
            int nMsgTitleType;

            // Enum aliases share values, so Stop and Hand reach the Error case, Asterisk reaches
            // Information and Exclamation reaches Warning. None throws.
            switch (icon)
            {
                case MessageBoxImage.Error:
                    MessageImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Error.png", UriKind.RelativeOrAbsolute));
                    nMsgTitleType = MB_ICON_ERROR;
                    break;
                case MessageBoxImage.Information:
                    MessageImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Info.png", UriKind.RelativeOrAbsolute));
                    nMsgTitleType = MB_ICON_INFORMATION;
                    break;
                case MessageBoxImage.Question:
                    MessageImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Confirm.png", UriKind.RelativeOrAbsolute));
                    // Question hides the image and shows the separate icoQuestion element instead,
                    // although the image Source is still set.
                    MessageImage.Visibility = Visibility.Hidden;
                    icoQuestion.Visibility = Visibility.Visible;
                    nMsgTitleType = MB_ICON_QUESTION;
                    break;
                case MessageBoxImage.Warning:
                    MessageImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Warn.png", UriKind.RelativeOrAbsolute));
                    nMsgTitleType = MB_ICON_WARNING;
                    break;
                default:
                    throw new ArgumentException("目前不支持该图标类型。", "icon");
            }
            // The sound plays during construction, before the window appears.
            MessageBeep(nMsgTitleType);
            // Only the OK layout locks the window size; the other layouts keep the default resize
            // mode.
            if (MessageBoxButton.OK == buttons)
            {
                this.btnOK.Visibility = Visibility.Visible;
                this.btnYes.Visibility = Visibility.Hidden;
                this.btnNo.Visibility = Visibility.Hidden;
                this.btnCancel.Visibility = Visibility.Hidden;
                this.ResizeMode = ResizeMode.NoResize;
                this._defaultResult = MessageBoxResult.OK;
            }
            else if (MessageBoxButton.YesNo == buttons)
            {
                this.btnOK.Visibility = Visibility.Hidden;
                this.btnYes.Visibility = Visibility.Visible;
                this.btnNo.Visibility = Visibility.Visible;
                this.btnCancel.Visibility = Visibility.Hidden;
                this._defaultResult = MessageBoxResult.No;
            }
            else if (MessageBoxButton.YesNoCancel == buttons)
            {
                this.btnOK.Visibility = Visibility.Hidden;
                this.btnYes.Visibility = Visibility.Visible;
                this.btnNo.Visibility = Visibility.Visible;
                this.btnCancel.Visibility = Visibility.Visible;
                this._defaultResult = MessageBoxResult.Cancel;
            }
            else
            {
                // OKCancel and any other value are rejected here.
                throw new ArgumentException("目前不支持该按钮类型。", "buttons");
            }
            


            // 默认按下回车键则为确定。
            this.btnOK.Focus();



            // Display the message
            this._message = string.IsNullOrWhiteSpace(msg) ? "" : msg.Trim();
            this.Message.Text = this._message;

            #region 倒计时
            countDown = countdown;
            // Other button sets ignore countdown. With 5, Yes reads "Yes(5)", counts down once a
            // second, and is clicked automatically after the fifth tick shows "Yes(0)".
            if (this.countDown > 0 && buttons == MessageBoxButton.YesNo)
            {
                this.okText = btnYes.Content.ToString();
                timeleft = countDown;
                this.btnYes.Content = string.Format("{0}({1})", this.okText, timeleft);
                this._timer = new System.Windows.Threading.DispatcherTimer();
                this._timer.Interval = new TimeSpan(0, 0, 1);
                this._timer.Tick += new EventHandler(_timer_Tick);
                // Stopped on any close, so no tick closes the window a second time.
                this.Closed += (s, e) => this._timer.Stop();
                this._timer.Start();
            }
            #endregion
            // Loaded writes the same text into Message again once the window is shown.
            this.Loaded += new RoutedEventHandler(UpdateMessageBox_Loaded);
           
        }
        #endregion

        #region 倒计时计时事件
        private void _timer_Tick(object sender, EventArgs e)
        {
            timeleft--;
            this.btnYes.Content = string.Format("{0}({1})", this.okText, timeleft);
            if (timeleft <= 0)
            {
                // The handler ignores its arguments, so null is enough for the automatic Yes.
                this.btnYes_Click(null, null);
            }
        }
        #endregion
        #region Events

        #region 事件

        /// <summary>
        /// 点击 确定 按钮时触发。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Result = MessageBoxResult.OK;
            this.Close();
        }

        /// <summary>
        /// 点击 Yes 按钮时触发。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            this.Result = MessageBoxResult.Yes;
            this.Close();
        }
        /// <summary>
        /// 点击 No 按钮时触发。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // Stops the countdown at once; the Closed handler would also stop it.
            if (this._timer != null) _timer.Stop();
            this.Result = MessageBoxResult.No;
            this.Close();
        }
        /// <summary>
        /// 点击 Cancel 按钮时触发。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Result = MessageBoxResult.Cancel;
            this.Close();
        }

        #endregion

        private void UpdateMessageBox_Loaded(object sender, RoutedEventArgs e)
        {
            Message.Text = _message;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Result is left unset, so a caller closing through this button gets
            // MessageBoxResult.None, not any button's result.
            this.Close();
        }
        #endregion
    }
}
