// Stand-in for the maker's control library TORREBEX.WPF.Controls (not to be had): plain WPF
// controls under the names that the update program's XAML and code use.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TORREBEX.WPF.Controls
{
    /// <summary>A plain window; ShowCloseButton = false removes the close button.</summary>
    public class HsWindow : Window
    {
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        private bool _showCloseButton = true;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public HsWindow()
        {
            SourceInitialized += (s, e) => ApplyCloseButton();
        }

        public bool ShowCloseButton
        {
            get { return _showCloseButton; }
            set { _showCloseButton = value; ApplyCloseButton(); }
        }

        private void ApplyCloseButton()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero || _showCloseButton)
                return;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }
    }

    public class HsButton : Button { }

    public class HsIconButton : Button { }

    public class HsTextBox : TextBox { }

    public class HsProgressBar : ProgressBar { }
}
