/*
 * Saves a window's position, size, ExtendedWidth and state to a registry value as one
 * apostrophe-separated text, and restores them later. Restoring requires six parts, digits only in
 * the first five, and a saved rectangle that fits within some screen's working area. If any check
 * fails, the window keeps its current placement.
 */
using System;
using System.Windows;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Utils
{
    public static class WindowPlacement
    {
        public static void SavePosition(WindowBase window, RegValue regValue)
        {
            // Reads RestoreBounds so a maximized or minimized window saves its normal bounds. The
            // values are rounded and written in the order top, left, width, height, width of the
            // extended column, and state, for example "100'200'800'600'120'Maximized".
            RegistryService.SetValue(regValue, $"{DoubleToInt(window.RestoreBounds.Top)}'{DoubleToInt(window.RestoreBounds.Left)}'{DoubleToInt(window.RestoreBounds.Width)}'{DoubleToInt(window.RestoreBounds.Height)}'{DoubleToInt(window.ExtendedWidth.Value)}'{window.WindowState}");
        }

        public static void RestorePosition(WindowBase window, RegValue regValue)
        {
            string settings = RegistryService.GetValue<string>(regValue, null);

            if (settings == null)
            {
                // With nothing saved, the notification window starts with an 80-pixel
                // ExtendedWidth instead of the 120 default.
                if (regValue == RegValue.PlacementNotification)
                    window.ExtendedWidth = new GridLength(80, GridUnitType.Pixel);

                return;
            }

            string[] values = settings.Split('\'');

            if (values.Length != 6)
                return;

            // Only the first five parts are numbers; the sixth is the state name. A minus sign
            // fails this check, so a window saved at a negative coordinate is never restored.
            for (int i = 0; i < 5; i++)
            {
                if (!IsDigitsOnly(values[i]))
                    return;
            }

            bool isVisible = false;
            // The window counts as visible if at least one working area holds the whole rectangle;
            // a window that spans two monitors fits neither one.
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                int left = Convert.ToInt32(Math.Round(Convert.ToDouble(values[1])));
                int top = Convert.ToInt32(Math.Round(Convert.ToDouble(values[0])));
                int width = Convert.ToInt32(Math.Round(Convert.ToDouble(values[2])));
                int height = Convert.ToInt32(Math.Round(Convert.ToDouble(values[3])));
                var rect = new System.Drawing.Rectangle(left, top, width, height);

                if (screen.WorkingArea.Contains(rect))
                    isVisible = true;
            }

            if (!isVisible)
                return;

            window.Top = Convert.ToDouble(values[0]);
            window.Left = Convert.ToDouble(values[1]);
            window.Width = Convert.ToDouble(values[2]);
            window.Height = Convert.ToDouble(values[3]);
            window.ExtendedWidth = new GridLength(Convert.ToDouble(values[4]), GridUnitType.Pixel);
            // Throws if the stored state is not a WindowState name. A window closed minimized
            // opens in its normal state.
            var windowState = (WindowState)Enum.Parse(typeof(WindowState), values[5]);
            window.WindowState = windowState == WindowState.Minimized ? WindowState.Normal : windowState;
        }

        private static bool IsDigitsOnly(string str)
        {
            foreach (char c in str)
            {
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }

        private static int DoubleToInt(double value)
        {
            return (int)Math.Round(value);
        }
    }
}
