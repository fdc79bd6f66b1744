using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Checks what the user typed as an SNMP host: a dotted IPv4 address, an IPv6 literal or a
    /// DNS name. URLs, ports and spaces are rejected.
    /// </summary>
    internal static class SnmpHostAddressHelper
    {
        /// <summary>
        /// Gives the same result as IsPlausibleHostInput, which also rejects blank input.
        /// </summary>
        public static bool IsConfiguredHost(string host)
        {
            return !string.IsNullOrWhiteSpace(host) && IsPlausibleHostInput(host);
        }

        public static bool IsPlausibleHostInput(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            var text = host.Trim();
            // Any colon at all takes this path, which is how ports and URL schemes end up
            // rejected.
            if (text.IndexOf(':') >= 0)
                return IsIpv6Literal(text);

            // IPAddress.TryParse takes "1.2.3" as an address, so digits and dots must be four
            // octets.
            if (IsDigitsAndDots(text))
                return IsDottedIpv4(text);

            return IsDnsName(text);
        }

        private static bool IsIpv6Literal(string text)
        {
            // "[::1]" is accepted by stripping the brackets, which happens only when both are
            // present.
            if (text.StartsWith("[", StringComparison.Ordinal) && text.EndsWith("]", StringComparison.Ordinal))
                text = text.Substring(1, text.Length - 2);

            // The family check turns away anything that parses as an address but is not IPv6.
            return IPAddress.TryParse(text, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6;
        }

        /// <summary>
        /// Text of only dots, such as "...", also counts here and then fails in IsDottedIpv4 on its
        /// empty parts.
        /// </summary>
        private static bool IsDigitsAndDots(string text)
        {
            foreach (var c in text)
            {
                if (c != '.' && (c < '0' || c > '9'))
                    return false;
            }

            return true;
        }

        private static bool IsDottedIpv4(string text)
        {
            // "1.2.3" gives three parts and "1.2.3.4." gives five; both are rejected.
            var parts = text.Split('.');
            if (parts.Length != 4)
                return false;

            foreach (var part in parts)
            {
                // Each part holds only digits and at most three of them, so int.Parse cannot fail.
                // "256" is rejected, and "010" passes as 10.
                if (part.Length == 0 || part.Length > 3 ||
                    int.Parse(part, CultureInfo.InvariantCulture) > 255)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsDnsName(string text)
        {
            // One trailing dot, as in a fully qualified name, is dropped before the length checks.
            if (text.EndsWith(".", StringComparison.Ordinal))
                text = text.Substring(0, text.Length - 1);

            // 253 characters is the longest name allowed.
            if (text.Length == 0 || text.Length > 253)
                return false;

            foreach (var label in text.Split('.'))
            {
                // Each label has 1 to 63 characters and neither starts nor ends with a hyphen.
                if (label.Length == 0 || label.Length > 63 || label[0] == '-' || label[label.Length - 1] == '-')
                    return false;

                foreach (var c in label)
                {
                    // Only ASCII letters, digits and hyphens are allowed, so "nas-01.local" passes
                    // while an underscore or a non-ASCII letter fails.
                    if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '-')
                        return false;
                }
            }

            return true;
        }
    }
}
