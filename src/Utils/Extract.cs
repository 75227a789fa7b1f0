/*
 * Supplies WPF images of the icons associated with executable paths and caches each successful
 * extraction by path in a static dictionary. Icon skips paths it won't read: empty paths, the
 * "system" pseudo path, svchost.exe and UNC paths. For those, and for failed extractions, it falls
 * back to a default icon read once from the system directory's svchost.exe.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

#endregion

namespace WindowsFirewallControl.Utils;

public class Extract
{
    private static BitmapSource _defaultIcon;
    /// <summary>
    /// Keys compare case-sensitively, so two spellings of one path are cached twice. Failed
    /// extractions are not added, so they are retried on each call.
    /// </summary>
    private static Dictionary<string, BitmapSource> _existingIcons = new Dictionary<string, BitmapSource>();

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool DestroyIcon(IntPtr handle);

    public static BitmapSource Icon(string filePath)
    {
        BitmapSource extractedIcon = null;
        if (!string.IsNullOrWhiteSpace(filePath) &&
            !filePath.Equals("system", StringComparison.InvariantCultureIgnoreCase) &&
            !filePath.EndsWith("svchost.exe", StringComparison.InvariantCultureIgnoreCase) &&
            !filePath.StartsWith(@"\\"))
        {
            if (_existingIcons.ContainsKey(filePath))
                return _existingIcons[filePath];

            extractedIcon = ExtractBitmapSource(filePath);
            if (extractedIcon != null)
            {
                _existingIcons.Add(filePath, extractedIcon);
                return extractedIcon;
            }
        }

        // Can still be null if the default icon can't be read either.
        extractedIcon ??= GetDefaultIcon();
        return extractedIcon;
    }

    private static BitmapSource ExtractBitmapSource(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(filePath);
                if (ico != null)
                {
                    Bitmap bitmap = ico.ToBitmap();
                    // GetHbitmap creates a new GDI bitmap that the caller must delete, which is
                    // why DeleteObject is called below.
                    IntPtr hBitmap = bitmap.GetHbitmap();

                    BitmapSource wpfBitmap = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Frozen bitmaps can be read from any thread, and these are shared through the
                    // cache.
                    wpfBitmap.Freeze();
                    BitmapSource frozenWpfBitmap = wpfBitmap.Clone();
                    frozenWpfBitmap.Freeze();

                    bitmap.Dispose();
                    ico.Dispose();
                    DeleteObject(hBitmap);

                    return frozenWpfBitmap;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource GetDefaultIcon()
    {
        // A failed read leaves _defaultIcon null, so the read is tried again on the next call.
        _defaultIcon ??= ExtractBitmapSource(Path.Combine(Environment.SystemDirectory, "svchost.exe"));
        return _defaultIcon;
    }
}
