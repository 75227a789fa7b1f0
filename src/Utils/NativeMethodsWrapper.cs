/*
 * Thin user32 helpers that find the foreground window and the executable path of the process
 * owning a window.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

#endregion

namespace WindowsFirewallControl.Utils;

public class NativeMethodsWrapper
{
    [DllImport("user32.dll")]
    private static extern int GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern int GetWindowText(int hWnd, StringBuilder text, int count);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int GetWindowThreadProcessId(IntPtr handle, out uint processId);

    /// <summary>
    /// On any failure, e.g. an elevated process whose module can't be read, the path is empty.
    /// </summary>
    public static string GetProcessPath(nint hwnd)
    {
        try
        {
            // Only the process id is used; the thread id this returns is ignored.
            GetWindowThreadProcessId(hwnd, out uint processId);
            return Process.GetProcessById((int)processId).MainModule.FileName;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static int GetActiveWindow()
    {
        StringBuilder sb = new(256);
        int hwnd = GetForegroundWindow();
        // Returns 1 instead of the handle when the window has no title or the call fails. The text
        // is cut at 255 characters, which doesn't matter because only the length is tested.
        if (GetWindowText(hwnd, sb, 256) <= 0)
        {
            return 1;
        }
        return hwnd;
    }
}
