namespace SensorPulse.Models
{
    /// <summary>
    /// One IPv4 TCP or UDP endpoint with its owning process, as listed by NetworkConnectionService.
    /// </summary>
    public sealed class NetworkConnectionRow
    {
        /// <summary>"TCP" or "UDP".</summary>
        public string Protocol { get; set; }

        public string LocalAddress { get; set; }

        public int LocalPort { get; set; }

        /// <summary>Empty for UDP, which has no remote end.</summary>
        public string RemoteAddress { get; set; }

        public int RemotePort { get; set; }

        /// <summary>TCP state such as "LISTEN" or "ESTABLISHED"; "OPEN" for UDP.</summary>
        public string State { get; set; }

        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public string DisplayLocalEndpoint => LocalAddress + ":" + LocalPort;

        /// <summary>
        /// UDP rows have no remote end: "*" for a UDP row, "—" for any other row without an address.
        /// </summary>
        public string DisplayRemoteEndpoint
        {
            get
            {
                if (!string.IsNullOrEmpty(RemoteAddress))
                    return RemoteAddress + ":" + RemotePort;

                return Protocol == "UDP" ? "*" : "—";
            }
        }

        /// <summary>
        /// "name (pid)"; without a name pid 4 is System, pid 0 System Idle, anything else "PID n".
        /// </summary>
        public string DisplayProcess
        {
            get
            {
                if (!string.IsNullOrEmpty(ProcessName))
                    return ProcessName + " (" + ProcessId + ")";

                switch (ProcessId)
                {
                    case 4:
                        return "System";
                    case 0:
                        return "System Idle";
                    default:
                        return "PID " + ProcessId;
                }
            }
        }
    }
}
