using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Logger;

namespace WindowsFirewallControl.Services
{
    /// <summary>
    /// Settings the client owns, kept as values of HKCU\Software\Windows Firewall Control named
    /// after the RegValue member. Bools and ints (and enums) are stored as DWORD, anything else as
    /// text.
    /// </summary>
    internal static class RegistryService
    {
        private const string KeyPath = @"Software\Windows Firewall Control";

        /// <summary>
        /// A missing value, an unreadable key or a value that does not convert to T gives the
        /// default.
        /// </summary>
        internal static T GetValue<T>(RegValue regValue, T defaultValue)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    var value = key?.GetValue(regValue.ToString());

                    if (value == null)
                    {
                        return defaultValue;
                    }

                    var type = typeof(T);

                    if (type == typeof(bool))
                    {
                        if (value is int number)
                        {
                            return (T)(object)(number != 0);
                        }

                        var text = value.ToString();
                        return (T)(object)(text == "1" || bool.Parse(text));
                    }

                    if (type.IsEnum)
                    {
                        return value is int number
                            ? (T)Enum.ToObject(type, number)
                            : (T)Enum.Parse(type, value.ToString());
                    }

                    return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        internal static void SetValue(RegValue regValue, object value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                {
                    switch (value)
                    {
                        case bool flag:
                            key.SetValue(regValue.ToString(), flag ? 1 : 0, RegistryValueKind.DWord);
                            break;

                        case int number:
                            key.SetValue(regValue.ToString(), number, RegistryValueKind.DWord);
                            break;

                        case Enum member:
                            key.SetValue(regValue.ToString(), Convert.ToInt32(member, CultureInfo.InvariantCulture), RegistryValueKind.DWord);
                            break;

                        default:
                            key.SetValue(regValue.ToString(), Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, RegistryValueKind.String);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(205, "Saving a setting in the registry has failed.", $"Setting: {regValue}", ex);
            }
        }

        /// <summary>
        /// Every value under the key as its name and text: what Export sends to the service.
        /// </summary>
        internal static List<SettingsData> GetValues()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key?.GetValueNames().Select(x => new SettingsData { Name = x, Value = Convert.ToString(key.GetValue(x), CultureInfo.InvariantCulture) }).ToList() ?? [];
            }
        }

        /// <summary>
        /// Writes back what GetValues gave: a whole number as DWORD (as SetValue stores bools, ints
        /// and enums), anything else as text.
        /// </summary>
        internal static void SetValues(IEnumerable<SettingsData> settings)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                foreach (var setting in settings)
                {
                    if (int.TryParse(setting.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                        key.SetValue(setting.Name, number, RegistryValueKind.DWord);
                    else
                        key.SetValue(setting.Name, setting.Value, RegistryValueKind.String);
                }
            }
        }

        internal static void DeleteValues() => Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
    }
}
