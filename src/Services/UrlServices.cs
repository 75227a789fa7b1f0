/*
 * Holds URL templates for looking up IP addresses, files, WHOIS records and ports. Each template
 * has a {0} slot for the value being looked up, and one is chosen by a selection index. Each
 * getter converts the index object to an int through GetIndex and returns the list's first
 * template when the index is past the end.
 */
using System.Collections.Generic;

namespace WindowsFirewallControl.Services
{
    static class UrlServices
    {
        /// <summary>
        /// These lists are mutable static fields, and the getters read whatever they contain at the
        /// time of each call.
        /// </summary>
        internal static List<string> UrlCheckIp = new List<string>()
        {
            "https://www.ipvoid.com/scan/{0}/",
            "https://multirbl.valli.org/lookup/{0}.html",
            "https://search.dnslytics.com/ip/{0}"
        };

        internal static List<string> UrlCheckFile = new List<string>()
        {
            "https://www.virustotal.com/file/{0}/analysis/",
            "https://virusscan.jotti.org/en-US/search/hash/{0}"
        };

        internal static List<string> UrlCheckWhoIs = new List<string>()
        {
            "https://who.is/whois-ip/ip-address/{0}",
            "https://multirbl.valli.org/whois-lookup/{0}.html",
            "https://www.ipaddress.com/{0}",
            "https://search.dnslytics.com/ip/{0}",
            "https://db-ip.com/{0}",
            "https://myip.ms/info/whois/{0}",
            "https://check-host.net/ip-info?host={0}"
        };

        internal static List<string> UrlCheckPort = new List<string>()
        {
            "https://www.grc.com/port_{0}.htm"
        };

        /// <summary>
        /// Index "1" gives the second template, and "5" on this three-entry list gives the first. A
        /// negative number passes the Count check and makes the indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static string GetUrlCheckIp(object index)
        {
            var intIndex = GetIndex(index);

            return UrlCheckIp.Count <= intIndex ? UrlCheckIp[0] : UrlCheckIp[intIndex];
        }

        internal static string GetUrlCheckFile(object index)
        {
            var intIndex = GetIndex(index);

            return UrlCheckFile.Count <= intIndex ? UrlCheckFile[0] : UrlCheckFile[intIndex];
        }

        internal static string GetUrlCheckWhoIs(object index)
        {
            var intIndex = GetIndex(index);

            return UrlCheckWhoIs.Count <= intIndex ? UrlCheckWhoIs[0] : UrlCheckWhoIs[intIndex];
        }

        internal static string GetUrlCheckPort(object index)
        {
            var intIndex = GetIndex(index);

            return UrlCheckPort.Count <= intIndex ? UrlCheckPort[0] : UrlCheckPort[intIndex];
        }

        /// <summary>
        /// Any object whose ToString is an integer works, such as a boxed 2 or "2". Null, or text
        /// that does not parse, yields 0, because TryParse sets the out value to 0 on failure.
        /// </summary>
        internal static int GetIndex(object index)
        {
            if (index == null) return 0;

            int.TryParse(index.ToString(), out var intIndex);

            return intIndex;
        }
    }
}
