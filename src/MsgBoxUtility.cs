using System;
using System.Windows;
using TORREBEX.WPF.Update;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// MsgBoxUtility仅用于显示自定义的提示框
    /// </summary>
    public static class MsgBoxUtility
    {
        #region 提示框
        /// <summary>
        /// 显示一条消息，该消息带有提示、确定按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="message">消息内容。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static MessageBoxResult ShowTips(Window owner, string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Single OK button. The result is OK when it is clicked, None when the window's close
            // button is used.
            return HSMessageBox.Show(owner, message, Properties.Resources.ShowTips, MessageBoxButton.OK, MessageBoxImage.Information, dialogShownAction, useMnemonic);
        }
        /// <summary>
        /// 显示一条消息，该消息带有提示、是、否、取消按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="message">消息内容。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static MessageBoxResult ShowTipsYesNoCancel(Window owner, string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Returns Yes, No or Cancel, or None if the close button is used.
            return HSMessageBox.Show(owner, message, Properties.Resources.ShowTips, MessageBoxButton.YesNoCancel, MessageBoxImage.Information, dialogShownAction, useMnemonic);
        }

        /// <summary>
        /// 显示一条消息，该消息带有提示、是、否按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="message">消息内容。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static MessageBoxResult ShowTipsYesNo(Window owner, string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Returns Yes or No, or None when closed with the close button.
            return HSMessageBox.Show(owner, message, Properties.Resources.ShowTips, MessageBoxButton.YesNo, MessageBoxImage.Information, dialogShownAction, useMnemonic);
        }
        #endregion

        #region 警告框
        /// <summary>
        /// 显示一条消息，该消息带有警告、确定按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="message">消息内容。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static MessageBoxResult ShowWarning(Window owner, string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Warning icon with an OK button only. None is returned after the close button.
            return HSMessageBox.Show(owner, message, Properties.Resources.ShowWarning, MessageBoxButton.OK, MessageBoxImage.Warning, dialogShownAction, useMnemonic);
        }

        /// <summary>
        /// 显示一条消息，该消息带有警告、是、否按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="message">消息内容。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static MessageBoxResult ShowWarningYesNo(Window owner, string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Returns the raw result, so callers must treat None as neither answer.
            return HSMessageBox.Show(owner, message, Properties.Resources.ShowWarning, MessageBoxButton.YesNo, MessageBoxImage.Warning, dialogShownAction, useMnemonic);
        }
        #endregion

        #region 错误窗口
        /// <summary>
        /// 显示一条消息，该消息带有错误、确定按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="message">消息内容。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static MessageBoxResult ShowError(Window owner, string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Stop has the same MessageBoxImage value as Error, so the Error icon and sound are
            // used.
            return HSMessageBox.Show(owner, message, Properties.Resources.ShowError, MessageBoxButton.OK, MessageBoxImage.Stop, dialogShownAction, useMnemonic);
        }
        /// <summary>
        /// 显示一条消息，该消息带有错误、是、否按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="message">消息内容。</param>
        /// <param name="countDown">倒计时时间</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static bool ShowErrorYesNo(Window owner, string message, int countDown = 0, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // True only for Yes. A countDown above zero shows the remaining seconds on Yes and
            // picks Yes automatically when it runs out. No and the close button give false.
            return MessageBoxResult.Yes == HSMessageBox.Show(owner, message, Properties.Resources.ShowError, MessageBoxButton.YesNo, MessageBoxImage.Stop, dialogShownAction, useMnemonic, countDown);
        }
        #endregion

        #region 确认询问框
        /// <summary>
        /// 显示一条消息，该消息带有询问、是、否按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="prompt">消息内容。</param>
        /// <param name="countDown">倒计时时间</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static bool ShowConfirmYesNo(Window owner, string prompt, int countDown = 0, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Same rule as ShowErrorYesNo with the question icon. A countDown of 5 closes with Yes
            // after about five seconds unless No is pressed first.
            return HSMessageBox.Show(owner, prompt, Properties.Resources.ShowConfirm, MessageBoxButton.YesNo, MessageBoxImage.Question, dialogShownAction, useMnemonic, countDown) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// 显示一条消息，该消息带有询问、是、否、取消按钮。
        /// </summary>
        /// <param name="owner">消息框的 Owner 窗口</param>
        /// <param name="prompt">消息内容。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        /// <returns></returns>
        public static MessageBoxResult ShowConfirmYesNoCancel(Window owner, string prompt, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Returns Yes, No, Cancel or None. No countdown is offered with three buttons.
            return HSMessageBox.Show(owner, prompt, Properties.Resources.ShowConfirm, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, dialogShownAction, useMnemonic);
        }
        #endregion
    }
}
