/*
 * Checks comma-separated port and IP address lists typed for a firewall rule. It returns a
 * translated error message, or on success null for ports and an empty string for addresses. Both
 * entry points reject any whitespace and run shared checks for empty, leading-dash and duplicate
 * entries. They then inspect each entry as a single value, a dash range or, for addresses, an
 * address with a prefix. Every address and range check relies on GetAddressFamily to parse
 * addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Validations
{
    class RuleValidation
    {
        public static string ValidatePorts(string input)
        {
            string result = null;
            // Any whitespace, including a newline, fails the whole list before it is split.
            bool isSpace = Regex.IsMatch(input, @"\s");

            if (isSpace)
                return TranslationService.GetValue("921");

            // Entries are examined last to first, and the loop below stops at the first error, so
            // the message concerns the rightmost bad entry.
            List<string> list = Enumerable.Reverse(input.Split(',')).ToList();

            ResultCheck resultCheck = CheckParameters(list);

            switch (resultCheck)
            {
                case ResultCheck.Duplicate:
                    return TranslationService.GetValue("925");

                case ResultCheck.Empty:
                    return TranslationService.GetValue("926");

                case ResultCheck.Negative:
                    return TranslationService.GetValue("927");
            }

            foreach (string item in list)
            {
                string[] split = item.Split('-');
                int count = split.Count();

                // More than one dash, as in 1-2-3, is rejected at once with the same message as a
                // reversed range.
                if (count > 2)
                    return TranslationService.GetValue("928");
                else if (count == 2)
                {
                    if (!IsValidPort(split[0]) || !IsValidPort(split[1]))
                        result = TranslationService.GetValue("922");
                    else
                    {
                        int? portA = PortToInt32(split[0]);
                        int? portB = PortToInt32(split[1]);

                        // The start must be strictly below the end: 80-90 passes, while 80-80 and
                        // 90-80 fail.
                        if (!(portA < portB))
                            result = TranslationService.GetValue("928");
                    }

                    if (result != null) break;
                }
                else
                {
                    if (!IsValidPort(item))
                    {
                        result = TranslationService.GetValue("922");
                        break;
                    }
                }
            }

            return result;
        }

        public static string ValidateIpAddresses(string input, bool localAddresses = false)
        {
            bool isSpace = Regex.IsMatch(input, @"\s");

            if (isSpace)
                return TranslationService.GetValue("921");

            // This list is reversed like the port list, but this loop never breaks, so each
            // failing entry overwrites the message and the one reported is the leftmost bad entry
            // in the input.
            List<string> list = Enumerable.Reverse(input.Split(',')).ToList();
            string result = "";

            ResultCheck resultCheck = CheckParameters(list);

            switch (resultCheck)
            {
                case ResultCheck.Duplicate:
                    return TranslationService.GetValue("925");

                case ResultCheck.Empty:
                    return TranslationService.GetValue("926");

                case ResultCheck.Negative:
                    return TranslationService.GetValue("927");
            }

            foreach (string item in list)
            {
                string[] rangeParts = item.Split('-');

                switch (rangeParts.Count())
                {
                    case 1:
                        string[] prefixParts = item.Split('/');

                        switch (prefixParts.Count())
                        {
                            case 1:

                                // A bare word that is not an address passes only when
                                // localAddresses is false and it is one of the keyword names,
                                // matched case-sensitively.
                                if (GetAddressFamily(item) == AddressFamily.Unknown)
                                {
                                    if (localAddresses)
                                        result = $"{TranslationService.GetValue("924")}\n{item}";
                                    else if (!_keywordAddress.Contains(item))
                                        result = $"{TranslationService.GetValue("924")}\n{item}";
                                }

                                break;

                            case 2:

                                if (GetAddressFamily(prefixParts[0]) == AddressFamily.Unknown)
                                    result = $"{TranslationService.GetValue("924")}\n{prefixParts[0]}";

                                // The part after the slash may be a dotted IPv4 mask or a prefix
                                // length; when both halves are bad, this message replaces the
                                // address one.
                                if (!IsValidSubnetMask(prefixParts[1], GetAddressFamily(prefixParts[0])))
                                    result = $"{TranslationService.GetValue("933")}\n{item}";

                                break;

                            default:
                                result = $"{TranslationService.GetValue("924")}\n{item}";
                                break;
                        }

                        break;

                    case 2:

                        if (GetAddressFamily(rangeParts[0]) == AddressFamily.Unknown
                            || GetAddressFamily(rangeParts[1]) == AddressFamily.Unknown)
                            result = $"{TranslationService.GetValue("924")}";

                        // Both ends must be of one family and in ascending order; ends of mixed
                        // families or unparsable ends also fail here, with message 923 and the
                        // range.
                        if (!IsValidRange(rangeParts[0], rangeParts[1]))
                            result = $"{TranslationService.GetValue("923")}\n{rangeParts[0]}-{rangeParts[1]}";

                        break;

                    default:
                        // Two or more dashes make the entry invalid as a range.
                        result = $"{TranslationService.GetValue("923")}\n{item}";
                        break;
                }
            }

            return result;
        }

        private enum ResultCheck
        {
            Duplicate,
            Empty,
            Negative,
            Ok,
        }

        private static readonly IEnumerable<string> _keywordAddress = new List<string>() { "LocalSubnet", "DefaultGateway", "DNS", "DHCP", "WINS" };

        /// <summary>
        /// Stops at the first problem, checked in this order: an empty entry (as from 80,,81, a
        /// trailing comma or empty input), an entry starting with a dash, then a repeated entry.
        /// Matching is by string, so 80 and 080 are not duplicates.
        /// </summary>
        private static ResultCheck CheckParameters(IEnumerable<string> parameters)
        {
            List<string> list = [];

            foreach (string item in parameters)
            {
                if (string.IsNullOrEmpty(item)) return ResultCheck.Empty;
                if (item[0] == '-') return ResultCheck.Negative;
                if (list.Contains(item)) return ResultCheck.Duplicate;
                list.Add(item);
            }

            return ResultCheck.Ok;
        }

        private static bool IsValidPort(string input)
        {
            if (int.TryParse(input, out int port))
            {
                if (port >= 0 && port <= 65535)
                    return true;
            }

            return false;
        }

        private static bool IsValidSubnetMask(string subnet, AddressFamily addressFamily)
        {
            // A dotted IPv4 string is accepted as a mask whatever the address family is.
            if (GetAddressFamily(subnet) == AddressFamily.InterNetwork)
                return true;

            // A prefix length: at most 128 bits for an IPv6 address, 32 for IPv4.
            if (int.TryParse(subnet, out int value))
            {
                if (value >= 0 && value <= (addressFamily == AddressFamily.InterNetworkV6 ? 128 : 32))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the RPC and EPMap keywords to numbers above the port range, and any other
        /// non-number to null.
        /// </summary>
        private static int? PortToInt32(string input) =>
            input switch
            {
                "RPC" => 66000,
                "EPMap" => 67010,
                _ => int.TryParse(input, out int value) ? value : null,
            };

        private static bool IsValidRange(string lower, string upper)
        {
            if (GetAddressFamily(lower) == AddressFamily.InterNetwork
                && GetAddressFamily(upper) == AddressFamily.InterNetwork)
            {
                return IsValidIpV4Range(lower, upper);
            }

            if (GetAddressFamily(lower) == AddressFamily.InterNetworkV6
                && GetAddressFamily(upper) == AddressFamily.InterNetworkV6)
            {
                return IsValidIpV6Range(lower, upper);
            }

            return false;
        }

        private static bool IsValidIpV4Range(string lower, string upper) =>
            IpV4ToNumber(lower) < IpV4ToNumber(upper);

        private static bool IsValidIpV6Range(string lower, string upper)
        {
            byte[] lowerBytes = IPAddress.Parse(lower).GetAddressBytes();
            byte[] upperBytes = IPAddress.Parse(upper).GetAddressBytes();

            // Address bytes are in network order, so comparing from index 0 compares the most
            // significant bytes first; equal addresses reach the end of the loop and count as
            // valid.
            for (int i = 0; i < lowerBytes.Length; i++)
            {
                if (lowerBytes[i] < upperBytes[i])
                    return true;

                if (lowerBytes[i] > upperBytes[i])
                    return false;
            }

            return true;
        }

        private static AddressFamily GetAddressFamily(string addr)
        {
            if (IPAddress.TryParse(addr, out IPAddress address))
            {
                switch (address.AddressFamily)
                {
                    case AddressFamily.InterNetwork:

                        // IPAddress.TryParse accepts short forms such as 10.1, so requiring
                        // exactly three dots keeps only full dotted quads.
                        if (addr.Count(c => c == '.') == 3)
                            return AddressFamily.InterNetwork;

                        break;

                    case AddressFamily.InterNetworkV6:
                        return AddressFamily.InterNetworkV6;
                }

            }

            return AddressFamily.Unknown;
        }

        private static double IpV4ToNumber(string ipAddress)
        {
            double result = 0;
            string[] split = ipAddress.Split('.');

            if (split.Length == 1)
                return 0;

            for (int i = split.Length - 1; i >= 0; i--)
            {
                result += int.Parse(split[i]) % 256 * Math.Pow(256, 3 - i);
            }

            return result;
        }
    }
}
