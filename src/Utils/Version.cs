/*
 * Maps the operating system description to a WindowsVersion by reading its third space-separated
 * word as the version number. Windows10 is returned when that word is missing, matches no prefix,
 * or reading fails.
 */
using System;
using System.Runtime.InteropServices;
using WindowsFirewallControl.Enums;

namespace WindowsFirewallControl.Utils
{
    internal class Version
    {
        internal static WindowsVersion GetWindowsVersion()
        {
            try
            {
                // For a description such as "Microsoft Windows 10.0.19045", the third word
                // "10.0.19045" gives Windows10, and "6.1.7601" gives Windows7. A version such as
                // "6.3" matches no prefix and falls through to Windows10.
                var osArchitecture = RuntimeInformation.OSDescription.Split(' ');
                if (osArchitecture.Length > 2)
                {
                    var version = osArchitecture[2];

                    if (version.StartsWith("10"))
                        return WindowsVersion.Windows10;
                    else if (version.StartsWith("6.1"))
                        return WindowsVersion.Windows7;
                    else if (version.StartsWith("6.2"))
                        return WindowsVersion.Windows8;
                    else if (version.StartsWith("6.0"))
                        return WindowsVersion.WindowsVista;
                    else if (version.StartsWith("5"))
                        return WindowsVersion.WindowsXp;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return WindowsVersion.Windows10;
        }

        internal static string Info => "B877BD668744229A6F9B960A23F3F830B90EB3A1E19D35A5BF95F7C403740B85";
    }
}
