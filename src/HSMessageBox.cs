using System;
using System.Windows;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// MessageBox扩展类。
    /// </summary>
    static class HSMessageBox
    {
        /// <summary>
        /// 使用指定消息、标题、按钮和图标显示消息框。
        /// </summary>
        /// <param name="owner">* 消息框的 Owner 窗口</param>
        /// <param name="text">消息内容。</param>
        /// <param name="caption">消息框的标题。</param>
        /// <param name="buttons">消息框显示哪些按钮。</param>
        /// <param name="icon">消息框显示的图标。</param>
        /// <param name="dialogShownAction">消息框显示时，要运行的代码。</param>
        /// <param name="useMnemonic">单个与号 (&amp;) 标记了访问键的快捷方式。当 useMnemonic=true 时，需将单个与号 (&amp;) 替换为两个(&amp;&amp;)</param>
        ///<param name="countDown">倒计时时间</param>
        /// <returns>消息框结果</returns>
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, Action dialogShownAction, bool useMnemonic,int countDown=0)
        {
            UpdateMessageBox msgWin = new UpdateMessageBox(text, caption, buttons, icon, dialogShownAction, useMnemonic, countDown);
            // Owner is optional. Without one, CenterOwner has no window to center on.
            if (null != owner) { msgWin.Owner = owner; }
            // Blocks until the dialog closes and must run on a UI thread.
            msgWin.ShowDialog();
            // None when no button set Result, such as after the close button.
            return msgWin.Result;
        }

    }
}
