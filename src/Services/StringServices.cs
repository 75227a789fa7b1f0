/*
 * Adds a string Contains overload that takes a StringComparison and returns false for null or
 * empty source text.
 */
using System;

namespace WindowsFirewallControl.Services
{
    internal static class StringServices
    {
        #region Internal Methods

        internal static bool Contains(this string source, string value, StringComparison compareMode)
        {
            if (string.IsNullOrEmpty(source))
                return false;

            return source.IndexOf(value, compareMode) >= 0;
        }

        #endregion
    }
}
