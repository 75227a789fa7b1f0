/*
 * Base window for dialogs that binds to itself as data context, raises PropertyChanged for derived
 * classes, closes on a middle mouse click and stops resizing from the borders. Once the window is
 * loaded, a message hook rewrites non-client hit tests so that edges and corners report a plain
 * border instead of a resize area.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.ComponentModel;

namespace WindowsFirewallControl.Utils
{
    public class DialogBase : Window, INotifyPropertyChanged
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam,
            IntPtr lParam);

        public DialogBase()
        {
            this.DataContext = this;
            Loaded += NoResizeBorders;
        }

        void NoResizeBorders(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window handle exists only after loading, which is why the hook is attached
                // from the Loaded handler.
                HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                if (source != null)
                {
                    source.AddHook(WndProc);
                }
            }
            catch {}
        }

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            if (msg == 0x84 /*WM_NCHITTEST*/)
            {
                handled = true;
                var value = DefWindowProc(hwnd, msg, wParam, lParam).ToInt32();
                // Win32 hit-test codes 10 to 17 are the resize edges and corners, and 18 is
                // HTBORDER, which shows no resize cursor.
                if (10 <= value && value <= 17)
                    value = 18; // prevent resize on borders
                return new IntPtr(value);
            }

            // Other messages are left unhandled so that WPF processes them normally.
            return IntPtr.Zero;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
                Close();

            base.OnMouseDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            Loaded -= NoResizeBorders;
            base.OnClosing(e);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
