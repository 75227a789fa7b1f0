/*
 * Orders the group keys of a grouped collection view, choosing a comparison by the group id given
 * at construction. Nulls sort first, and a CollectionViewGroup is compared by its Name. Id "700"
 * compares as integers; the port ids compare numerically with text after numbers; the address ids
 * compare IP bytes with non-addresses last. Any other id falls back to a same-type IComparable
 * compare or a current-culture string compare.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Windows.Data;

#endregion

namespace WindowsFirewallControl.Utils;

[SuppressMessage("Enum", "MSEN5001:Add default to switch statements over enumeration types", Justification = "<Pending>")]
public sealed class GroupKeyComparer(string id) : IComparer
{
    private readonly string _id = id;

    public int Compare(object x, object y)
    {
        // This is reference equality for objects, so two boxed equal numbers aren't caught here
        // but by the comparisons further down.
        if (x == y)
        {
            return 0;
        }

        if (x == null)
        {
            return -1;
        }

        if (y == null)
        {
            return 1;
        }

        // Unwrap CollectionViewGroup
        if (x is CollectionViewGroup gx)
        {
            x = gx.Name;
        }
        if (y is CollectionViewGroup gy)
        {
            y = gy.Name;
        }


        // Group names can be null, so the null rules are applied again after unwrapping.
        if (x == null)
        {
            if (y != null)
            {
                return -1;
            }

            return 0;
        }

        if (y == null)
        {
            return 1;
        }

        // Robust custom comparers based on group id (avoid Convert.ToString(..) only comparisons)
        switch (_id)
        {
            case "700": // numeric
                // Keys that aren't numeric make Convert.ToInt32 throw, and nothing in this method
                // catches it.
                int ix = Convert.ToInt32(x, CultureInfo.InvariantCulture);
                int iy = Convert.ToInt32(y, CultureInfo.InvariantCulture);
                return ix.CompareTo(iy);
            case "709": // ports
            case "711":
            case "851":
            case "853":
                return ComparePorts(x, y);
            case "708": // IPs
            case "710":
            case "850":
            case "852":
                return CompareIpAddresses(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture));
        }

        if (x is IComparable comparable && x.GetType() == y.GetType())
        {
            return comparable.CompareTo(y);
        }

        return StringComparer.CurrentCulture.Compare(Convert.ToString(x, CultureInfo.CurrentCulture), Convert.ToString(y, CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Example: "80" vs "443" gives 80 &lt; 443, where a string compare would put "443" first. "80"
    /// vs "Any" gives -1. Two non-numbers, such as ranges like "1000-2000", compare as
    /// case-insensitive ordinal strings.
    /// </summary>
    static int ComparePorts(object x, object y)
    {
        string sx = Convert.ToString(x, CultureInfo.InvariantCulture);
        string sy = Convert.ToString(y, CultureInfo.InvariantCulture);
        if (int.TryParse(sx, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ax) &&
            int.TryParse(sy, NumberStyles.Integer, CultureInfo.InvariantCulture, out int by))
        {
            return ax.CompareTo(by);
        }

        // one is numeric, other not: numeric first
        if (int.TryParse(sx, NumberStyles.Integer, CultureInfo.InvariantCulture, out int _))
        {
            return -1;
        }

        if (int.TryParse(sy, NumberStyles.Integer, CultureInfo.InvariantCulture, out int _))
        {
            return 1;
        }

        return string.Compare(sx, sy, StringComparison.OrdinalIgnoreCase);
    }

    static int CompareIpAddresses(string x, string y)
    {
        if (IPAddress.TryParse(x, out IPAddress ipx) &&
            IPAddress.TryParse(y, out IPAddress ipy))
        {
            byte[] ax = ipx.GetAddressBytes();
            byte[] ay = ipy.GetAddressBytes();
            // IPv4 gives 4 bytes and IPv6 gives 16, so every parsed IPv4 address sorts before
            // every IPv6 one.
            int byteLen = ax.Length.CompareTo(ay.Length);
            if (byteLen != 0)
            {
                return byteLen;
            }

            for (int i = 0; i < ax.Length; i++)
            {
                int c = ax[i].CompareTo(ay[i]);
                if (c != 0)
                {
                    return c;
                }
            }
            return 0;
        }

        // one is IP, other is not: IP first
        if (IPAddress.TryParse(x, out IPAddress _))
        {
            return -1;
        }

        if (IPAddress.TryParse(y, out IPAddress _))
        {
            return 1;
        }

        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }
}
