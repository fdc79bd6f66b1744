/*
 * Turns raw sensor and hardware names into display strings. GetFriendlySensorName trims the name
 * and cuts off a trailing " \..." path. It then tries PDH counter formatting, then fixed name
 * tables keyed by hardware type, and falls back to the cut name; the first formatter that succeeds
 * decides the result. Both formatters produce localization keys passed to Loc, with any instance
 * or adapter text as the format argument. GetFriendlyHardwareName starts from
 * SensorGroupDisplayHelper's hardware name and turns a bare drive letter into a storage-drive
 * label.
 */
using System;
using System.Text.RegularExpressions;
using SensorPulse.Models;

namespace SensorPulse.Helpers;

internal static class SensorNameDisplayHelper
{
    /// <summary>
    /// Matches the first whitespace followed by a backslash, plus everything after it, so "Core
    /// Load \Processor(0)\% Time" becomes "Core Load".
    /// </summary>
    private static readonly Regex PdhPathSuffix = new(@"\s\\.+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy first group and the end anchor make the last parenthesized group the instance, and
    /// a space must come before "(". For example, "A (b) (c)" gives "A (b)" and "c", and "Disk Read
    /// (C:)" gives "Disk Read" and "C:".
    /// </summary>
    private static readonly Regex PdhInstanceSuffix = new(@"^(.+?)\s+\(([^)]+)\)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only a single uppercase letter plus a colon, such as "C:", matches; "c:" does not.
    /// </summary>
    private static readonly Regex DriveLetterHardware = new(@"^[A-Z]:$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A null info, or a null or blank name, yields an empty string rather than null.
    /// </summary>
    public static string GetFriendlySensorName(SensorInfo info)
    {
        if (info == null)
        {
            return string.Empty;
        }

        var name = NormalizeWhitespace(info.Name);
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        // The path is stripped first so that the instance pattern sees "Metric (Instance)" at the
        // very end of the name.
        name = PdhPathSuffix.Replace(name, string.Empty).Trim();

        // Names that MapPdhMetricKey does not know fall through to the hardware-type tables.
        if (TryFormatPdhName(name, info.Identifier, out var pdhName))
        {
            return pdhName;
        }

        if (TryFormatEngineName(name, info, out var engineName))
        {
            return engineName;
        }

        return name;
    }

    public static string GetFriendlyHardwareName(SensorInfo info)
    {
        var hardwareName = SensorGroupDisplayHelper.GetFriendlyHardwareName(info);
        // A null info or a blank helper result is returned exactly as the helper gave it.
        if (info == null || string.IsNullOrWhiteSpace(hardwareName))
        {
            return hardwareName;
        }

        hardwareName = NormalizeWhitespace(hardwareName);
        // The test runs after trimming, because " C:" would not match the anchored pattern.
        if (DriveLetterHardware.IsMatch(hardwareName))
        {
            return Loc.Format("Main.Sensors.Group.Storage.Drive", hardwareName);
        }

        return hardwareName;
    }

    /// <summary>
    /// A "(Instance)" suffix in the name takes precedence over the identifier, which is read only
    /// when it starts with "/pdh". With no suffix, the whole name is the metric. The method returns
    /// false only when the metric is not in MapPdhMetricKey.
    /// </summary>
    private static bool TryFormatPdhName(string name, string identifier, out string displayName)
    {
        displayName = null;
        string instance = null;
        var metric = name;

        var match = PdhInstanceSuffix.Match(name);
        if (match.Success)
        {
            metric = match.Groups[1].Value.Trim();
            instance = match.Groups[2].Value.Trim();
        }
        else if (!string.IsNullOrEmpty(identifier) &&
                 identifier.StartsWith("/pdh", StringComparison.OrdinalIgnoreCase))
        {
            instance = ExtractPdhInstance(identifier);
        }

        var metricKey = MapPdhMetricKey(metric);
        if (metricKey == null)
        {
            return false;
        }

        // A missing instance, or "Total" (which ExtractPdhInstance returns for "_Total" and "*"),
        // selects the key with ".Total" appended and no argument. For example, a bare "Core Load"
        // gives "Main.Sensors.Name.Pdh.CoreLoad.Total".
        if (string.IsNullOrEmpty(instance) ||
            instance.Equals("Total", StringComparison.OrdinalIgnoreCase))
        {
            displayName = Loc.Get(metricKey + ".Total");
            return true;
        }

        // For example, "Disk Read (C:)" calls Loc.Format("Main.Sensors.Name.Pdh.DiskRead", "C:").
        displayName = Loc.Format(metricKey, instance);
        return true;
    }

    /// <summary>
    /// The checks run in this order: Network, Memory, PDH GPU usage, then NVML GPU. Name
    /// comparisons are exact and case-sensitive, while hardware type and identifier prefixes ignore
    /// case. The callers shown pass a non-null info.
    /// </summary>
    private static bool TryFormatEngineName(string name, SensorInfo info, out string displayName)
    {
        displayName = null;
        // Null HardwareType and Identifier become empty so that the Equals and StartsWith checks
        // below never run on null.
        var hardwareType = info.HardwareType ?? string.Empty;
        var identifier = info.Identifier ?? string.Empty;

        if (string.Equals(hardwareType, "Network", StringComparison.OrdinalIgnoreCase))
        {
            switch (name)
            {
                case "In Octets":
                    displayName = Loc.Get("Main.Sensors.Name.Network.InOctets");
                    return true;
                case "Out Octets":
                    displayName = Loc.Get("Main.Sensors.Name.Network.OutOctets");
                    return true;
                case "Link Speed":
                    displayName = Loc.Get("Main.Sensors.Name.Network.LinkSpeed");
                    return true;
                case "Receive Rate":
                    displayName = Loc.Get("Main.Sensors.Name.Network.ReceiveRate");
                    return true;
                case "Transmit Rate":
                    displayName = Loc.Get("Main.Sensors.Name.Network.TransmitRate");
                    return true;
                case "Total Rate":
                    displayName = Loc.Get("Main.Sensors.Name.Network.TotalRate");
                    return true;
            }
        }

        if (string.Equals(hardwareType, "Memory", StringComparison.OrdinalIgnoreCase))
        {
            switch (name)
            {
                case "Physical Used":
                    displayName = Loc.Get("Main.Sensors.Name.Memory.PhysicalUsed");
                    return true;
                case "Physical Total":
                    displayName = Loc.Get("Main.Sensors.Name.Memory.PhysicalTotal");
                    return true;
                case "Physical Available":
                    displayName = Loc.Get("Main.Sensors.Name.Memory.PhysicalAvailable");
                    return true;
                case "Available":
                    displayName = Loc.Get("Main.Sensors.Name.Memory.Available");
                    return true;
                case "Committed":
                    displayName = Loc.Get("Main.Sensors.Name.Memory.Committed");
                    return true;
                case "Commit Limit":
                    displayName = Loc.Get("Main.Sensors.Name.Memory.CommitLimit");
                    return true;
                case "Pages/sec":
                    displayName = Loc.Get("Main.Sensors.Name.Memory.PagesPerSec");
                    return true;
            }
        }

        // This is a substring test with no hardware-type check, so any "/pdh" sensor whose name
        // contains "Dedicated Usage" is labelled with its adapter index.
        if (identifier.StartsWith("/pdh", StringComparison.OrdinalIgnoreCase) &&
            name.IndexOf("Dedicated Usage", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            displayName = Loc.Format("Main.Sensors.Name.Gpu.DedicatedUsage", ExtractGpuAdapterIndex(name, identifier));
            return true;
        }

        if (identifier.StartsWith("/pdh", StringComparison.OrdinalIgnoreCase) &&
            name.IndexOf("Shared Usage", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            displayName = Loc.Format("Main.Sensors.Name.Gpu.SharedUsage", ExtractGpuAdapterIndex(name, identifier));
            return true;
        }

        // IsGpuHardware accepts any type that begins with "Gpu" in any case, and the identifier
        // must also start with "/nvml".
        if (IsGpuHardware(hardwareType) && identifier.StartsWith("/nvml", StringComparison.OrdinalIgnoreCase))
        {
            switch (name)
            {
                case "GPU Memory Hot Spot":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.MemoryHotSpot");
                    return true;
                case "GPU Memory Total":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.MemoryTotal");
                    return true;
                case "GPU Memory Free":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.MemoryFree");
                    return true;
                case "GPU Encoder":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.Encoder");
                    return true;
                case "GPU Decoder":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.Decoder");
                    return true;
                case "GPU Power Limit":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.PowerLimit");
                    return true;
                case "PCIe Link Generation":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.PcieGeneration");
                    return true;
                case "PCIe Link Width":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.PcieWidth");
                    return true;
                case "PCIe Receive":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.PcieReceive");
                    return true;
                case "PCIe Transmit":
                    displayName = Loc.Get("Main.Sensors.Name.Gpu.PcieTransmit");
                    return true;
            }
        }

        return false;
    }

    private static bool IsGpuHardware(string hardwareType)
    {
        return !string.IsNullOrEmpty(hardwareType) &&
               hardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Null marks an unknown metric and makes
    /// TryFormatPdhName return false.
    /// </summary>
    private static string MapPdhMetricKey(string metric)
    {
        switch (metric)
        {
            case "Core Load":
                return "Main.Sensors.Name.Pdh.CoreLoad";
            case "Privileged Time":
                return "Main.Sensors.Name.Pdh.PrivilegedTime";
            case "User Time":
                return "Main.Sensors.Name.Pdh.UserTime";
            case "Interrupt Time":
                return "Main.Sensors.Name.Pdh.InterruptTime";
            case "DPC Time":
                return "Main.Sensors.Name.Pdh.DpcTime";
            case "Processor Utility":
                return "Main.Sensors.Name.Pdh.ProcessorUtility";
            case "Core Frequency":
                return "Main.Sensors.Name.Pdh.CoreFrequency";
            case "Disk Busy":
                return "Main.Sensors.Name.Pdh.DiskBusy";
            case "Disk Read":
                return "Main.Sensors.Name.Pdh.DiskRead";
            case "Disk Write":
                return "Main.Sensors.Name.Pdh.DiskWrite";
            case "Disk Queue":
                return "Main.Sensors.Name.Pdh.DiskQueue";
            case "Disk Read Latency":
                return "Main.Sensors.Name.Pdh.DiskReadLatency";
            case "Disk Write Latency":
                return "Main.Sensors.Name.Pdh.DiskWriteLatency";
            case "Bytes Total":
                return "Main.Sensors.Name.Pdh.BytesTotal";
            case "Bytes Received":
                return "Main.Sensors.Name.Pdh.BytesReceived";
            case "Bytes Sent":
                return "Main.Sensors.Name.Pdh.BytesSent";
            case "Link Bandwidth":
                return "Main.Sensors.Name.Pdh.LinkBandwidth";
            case "Packets Received":
                return "Main.Sensors.Name.Pdh.PacketsReceived";
            case "Packets Sent":
                return "Main.Sensors.Name.Pdh.PacketsSent";
            default:
                return null;
        }
    }

    /// <summary>
    /// Takes the text between the first '(' and the next ')'. For example, an identifier containing
    /// "(0 C:)" yields "0 C:", which the drive step below reduces to "C:".
    /// </summary>
    private static string ExtractPdhInstance(string identifier)
    {
        if (string.IsNullOrEmpty(identifier))
        {
            return null;
        }

        var open = identifier.IndexOf('(');
        // When there is no '(', open is -1 and this search starts at 0, so the open < 0 test is
        // what rejects that case.
        var close = identifier.IndexOf(')', open + 1);
        if (open < 0 || close <= open)
        {
            return null;
        }

        var instance = identifier.Substring(open + 1, close - open - 1).Trim();
        // Both "_Total" and "*" are mapped to "Total" so that TryFormatPdhName picks the ".Total"
        // key.
        if (instance.Equals("_Total", StringComparison.OrdinalIgnoreCase) || instance == "*")
        {
            return "Total";
        }

        // Only a two-character "X:" after the first space is kept. For example, "0 C:" gives "C:",
        // while "0 C: D:" keeps the whole instance.
        var space = instance.IndexOf(' ');
        if (space >= 0 && space + 1 < instance.Length)
        {
            var drive = instance.Substring(space + 1).Trim();
            if (drive.Length == 2 && drive[1] == ':')
            {
                return drive;
            }
        }

        return instance;
    }

    /// <summary>
    /// A non-empty identifier is searched instead of the name, and the name is then never tried.
    /// The hex digits after "phys_0x" are returned as text, so "phys_0x1" gives "1"; "?" is
    /// returned when the pattern is absent.
    /// </summary>
    private static string ExtractGpuAdapterIndex(string name, string identifier)
    {
        var match = Regex.Match(
            !string.IsNullOrEmpty(identifier) ? identifier : name,
            @"phys_0x([0-9A-Fa-f]+)",
            RegexOptions.CultureInvariant);
        if (match.Success)
        {
            return match.Groups[1].Value;
        }

        return "?";
    }

    /// <summary>
    /// Only the ends are trimmed, and null or all-whitespace input becomes empty; runs of spaces
    /// inside the string stay as they are.
    /// </summary>
    private static string NormalizeWhitespace(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
