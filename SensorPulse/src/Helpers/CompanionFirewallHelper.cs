using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Windows Firewall rule that lets LAN clients reach the local sensor API: inbound TCP on the
    /// API port, private networks only. Uses netsh; where netsh is missing or fails, the rule
    /// counts as absent and adding it as not started.
    /// </summary>
    public static class CompanionFirewallHelper
    {
        private const int QueryTimeoutMs = 3000;

        public static string BuildRuleName(int port) =>
            "SensorPulse Local API " + port.ToString(CultureInfo.InvariantCulture);

        public static bool IsRulePresent(int port)
        {
            try
            {
                var startInfo = new ProcessStartInfo("netsh",
                    "advfirewall firewall show rule name=\"" + BuildRuleName(port) + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                        return false;
                    process.StandardOutput.ReadToEnd();
                    // netsh exits with 0 only when a rule of that name exists.
                    return process.WaitForExit(QueryTimeoutMs) && process.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts netsh elevated (UAC prompt) to add the rule. True when the elevated process was
        /// started; false when the prompt was declined or the start failed.
        /// </summary>
        public static bool TryAddRuleElevated(int port)
        {
            var arguments = "advfirewall firewall add rule name=\"" + BuildRuleName(port) + "\""
                            + " dir=in action=allow protocol=TCP localport="
                            + port.ToString(CultureInfo.InvariantCulture) + " profile=private";
            try
            {
                using (Process.Start(new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                }))
                {
                    return true;
                }
            }
            catch (Win32Exception)
            {
                return false;
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Firewall rule could not be added: " + ex.Message, nameof(CompanionFirewallHelper));
                return false;
            }
        }
    }
}
