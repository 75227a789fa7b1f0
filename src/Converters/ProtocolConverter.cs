using System;
using System.Globalization;
using System.Windows.Data;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Converters
{
    /// <summary>
    /// Shows a protocol number by its name, e.g. 6 as "TCP".
    /// </summary>
    public class ProtocolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int protocol ? RuleServices.GetProtocol(protocol) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The protocol columns and lists are shown only, never edited through this converter.
            return Binding.DoNothing;
        }
    }
}
