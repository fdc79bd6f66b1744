/*
 * Lists the machine's IPv4 TCP and UDP endpoints through the iphlpapi extended table calls and
 * tags each with its owning process id and name. ListConnections builds one pid-to-name map from a
 * process snapshot and passes it to both table readers, so names are looked up once per call. Each
 * reader first asks for the needed buffer size, then allocates unmanaged memory and fills it with
 * a second call. It walks the fixed-size rows that follow a leading count and frees the buffer in
 * a finally block. Ports are byte-swapped out of network order, and TCP state codes become text.
 */
using System.Net;
using System.Runtime.InteropServices;
using SensorPulse.Models;

namespace SensorPulse.Services;

internal static class NetworkConnectionService
{
    /// <summary>
    /// Passed as the address family to both table calls, so only IPv4 rows come back and their
    /// addresses fit the 32-bit fields in the row structs.
    /// </summary>
    private const int AfInet = 2;
    /// <summary>
    /// Table class for TCP rows in every state that carry the owning process id, matching the
    /// MibTcpRowOwnerPid layout.
    /// </summary>
    private const int TcpTableOwnerPidAll = 5;
    /// <summary>
    /// Table class for UDP rows that carry the owning process id, matching the MibUdpRowOwnerPid
    /// layout.
    /// </summary>
    private const int UdpTableOwnerPid = 1;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable,
        ref int dwOutBufLen,
        bool sort,
        int ipVersion,
        int tblClass,
        uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(
        nint pUdpTable,
        ref int dwOutBufLen,
        bool sort,
        int ipVersion,
        int tblClass,
        uint reserved);

    /// <summary>
    /// Either flag can be false to skip that protocol; with both false the result is empty, but the
    /// process map is still built. TCP rows always come before UDP rows.
    /// </summary>
    public static IReadOnlyList<NetworkConnectionRow> ListConnections(bool includeTcp = true, bool includeUdp = true)
    {
        var connections = new List<NetworkConnectionRow>();
        var processNames = BuildProcessNameMap();

        if (includeTcp)
        {
            connections.AddRange(ListTcpConnections(processNames));
        }

        if (includeUdp)
        {
            connections.AddRange(ListUdpConnections(processNames));
        }

        return connections;
    }

    /// <summary>
    /// Builds its own process map, so calling this and ListConnections separately takes two process
    /// snapshots.
    /// </summary>
    public static IReadOnlyList<NetworkConnectionRow> ListTcpConnections()
    {
        return ListTcpConnections(BuildProcessNameMap());
    }

    private static IReadOnlyList<NetworkConnectionRow> ListTcpConnections(Dictionary<int, string> processNames)
    {
        var connections = new List<NetworkConnectionRow>();
        nint buffer = IntPtr.Zero;

        try
        {
            int bufferSize = 0;
            // Probe call with a null buffer: its return code is ignored, and only the size written
            // back into bufferSize is used.
            _ = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AfInet, TcpTableOwnerPidAll, 0);
            // A zero size means nothing was measured, so an empty list is returned without
            // allocating.
            if (bufferSize <= 0)
            {
                return connections;
            }

            buffer = Marshal.AllocHGlobal(bufferSize);
            // Any nonzero result, for example when the table grew past bufferSize between the two
            // calls, yields an empty list rather than partial rows.
            uint result = GetExtendedTcpTable(buffer, ref bufferSize, true, AfInet, TcpTableOwnerPidAll, 0);
            if (result != 0)
            {
                return connections;
            }

            // The buffer starts with a 32-bit row count followed by rows laid back to back, so the
            // first row begins one int past the start.
            int entryCount = Marshal.ReadInt32(buffer);
            nint entryPtr = IntPtr.Add(buffer, sizeof(int));
            // Each TCP row is six 4-byte fields, 24 bytes in all; stepping by this size reaches
            // the next row.
            int rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();

            for (int i = 0; i < entryCount; i++)
            {
                var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(entryPtr);
                connections.Add(new NetworkConnectionRow
                {
                    Protocol = "TCP",
                    LocalAddress = new IPAddress(row.localAddr).ToString(),
                    LocalPort = PortFromNetworkOrder(row.localPort),
                    RemoteAddress = new IPAddress(row.remoteAddr).ToString(),
                    RemotePort = PortFromNetworkOrder(row.remotePort),
                    State = MapTcpState(row.state),
                    ProcessId = row.owningPid,
                    ProcessName = ResolveProcessName(processNames, row.owningPid)
                });

                entryPtr = IntPtr.Add(entryPtr, rowSize);
            }
        }
        finally
        {
            // Guarded because the early return on a zero size leaves the buffer unallocated.
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return connections;
    }

    private static IReadOnlyList<NetworkConnectionRow> ListUdpConnections(Dictionary<int, string> processNames)
    {
        var connections = new List<NetworkConnectionRow>();
        nint buffer = IntPtr.Zero;

        try
        {
            int bufferSize = 0;
            // Same size probe as the TCP path; each UDP row is three 4-byte fields, 12 bytes.
            _ = GetExtendedUdpTable(IntPtr.Zero, ref bufferSize, true, AfInet, UdpTableOwnerPid, 0);
            if (bufferSize <= 0)
            {
                return connections;
            }

            buffer = Marshal.AllocHGlobal(bufferSize);
            uint result = GetExtendedUdpTable(buffer, ref bufferSize, true, AfInet, UdpTableOwnerPid, 0);
            if (result != 0)
            {
                return connections;
            }

            int entryCount = Marshal.ReadInt32(buffer);
            nint entryPtr = IntPtr.Add(buffer, sizeof(int));
            int rowSize = Marshal.SizeOf<MibUdpRowOwnerPid>();

            for (int i = 0; i < entryCount; i++)
            {
                var row = Marshal.PtrToStructure<MibUdpRowOwnerPid>(entryPtr);
                // UDP has no remote endpoint or connection state here, so the remote fields are
                // blank and every row reports OPEN.
                connections.Add(new NetworkConnectionRow
                {
                    Protocol = "UDP",
                    LocalAddress = new IPAddress(row.localAddr).ToString(),
                    LocalPort = PortFromNetworkOrder(row.localPort),
                    RemoteAddress = string.Empty,
                    RemotePort = 0,
                    State = "OPEN",
                    ProcessId = row.owningPid,
                    ProcessName = ResolveProcessName(processNames, row.owningPid)
                });

                entryPtr = IntPtr.Add(entryPtr, rowSize);
            }
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return connections;
    }

    /// <summary>
    /// Processes that exit or refuse access while being read are skipped one by one, and a failure
    /// to enumerate at all yields an empty map. Each Process object is disposed after its id and
    /// name are copied.
    /// </summary>
    private static Dictionary<int, string> BuildProcessNameMap()
    {
        var map = new Dictionary<int, string>();

        try
        {
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    using (process)
                    {
                        map[process.Id] = process.ProcessName;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return map;
    }

    /// <summary>
    /// A pid of 0 or below, or one missing from the snapshot, gives a null name.
    /// </summary>
    private static string? ResolveProcessName(Dictionary<int, string> map, int pid)
    {
        if (pid <= 0)
        {
            return null;
        }

        return map.TryGetValue(pid, out var name) ? name : null;
    }

    /// <summary>
    /// Swaps the low two bytes, which hold the port in network byte order. Port 80 arrives as
    /// 0x5000: (0x5000 &gt;&gt; 8) &amp; 0xFF is 0x50 and (0x5000 &amp; 0xFF) &lt;&lt; 8 is 0,
    /// giving 80. The upper 16 bits are dropped.
    /// </summary>
    private static int PortFromNetworkOrder(uint port)
    {
        return (int)((port >> 8) & 0xFF | (port & 0xFF) << 8);
    }

    /// <summary>
    /// Maps the standard MIB TCP state codes to their names; any other value is returned as its
    /// decimal text.
    /// </summary>
    private static string MapTcpState(uint state)
    {
        return state switch
        {
            1 => "CLOSED",
            2 => "LISTEN",
            3 => "SYN_SENT",
            4 => "SYN_RECEIVED",
            5 => "ESTABLISHED",
            6 => "FIN_WAIT1",
            7 => "FIN_WAIT2",
            8 => "CLOSE_WAIT",
            9 => "CLOSING",
            10 => "LAST_ACK",
            11 => "TIME_WAIT",
            12 => "DELETE_TCB",
            _ => state.ToString()
        };
    }

    /// <summary>
    /// Field order and sizes must match the native row exactly, because PtrToStructure reads them
    /// in sequence from the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRowOwnerPid
    {
        public uint state;
        public uint localAddr;
        public uint localPort;
        public uint remoteAddr;
        public uint remotePort;
        public int owningPid;
    }

    /// <summary>
    /// The same rule holds for the UDP row, which carries only the local endpoint and the owner
    /// pid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MibUdpRowOwnerPid
    {
        public uint localAddr;
        public uint localPort;
        public int owningPid;
    }
}
