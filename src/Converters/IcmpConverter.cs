using System;
using System.Globalization;
using System.Windows.Data;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Converters
{
    /// <summary>
    /// Shows the ICMP types and codes of a rule by their names, e.g. "8:*" of an ICMPv4 rule as
    /// "Echo Request".
    /// </summary>
    public class IcmpConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is RuleData ruleData ? RuleServices.GetIcmpTypesAndCodes(ruleData) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The ICMP column is shown only, never edited through this converter.
            return Binding.DoNothing;
        }
    }
}
