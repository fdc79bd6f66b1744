/*
 * Finds NVMe drives among \\.\PhysicalDrive0 to 31 and reports each one's percentage-used wear
 * from its SMART / health log, using Win32 CreateFile and DeviceIoControl. Query filters the
 * indexes. TryReadDriveWear then opens a handle, reads the device descriptor to get the bus type
 * and product name, and only for NVMe drives sends a protocol-specific request for log page 02h.
 * Each handle is disposed after its drive is read, and every unmanaged buffer is freed in a
 * finally block. A drive that cannot be opened, is not NVMe, or reports a value above 100 is left
 * out of the results without an exception.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SensorPulse.Helpers;

internal static class StorageWearDirectQueryHelper
{
    private const uint GenericRead = 0x80000000;
    /// <summary>
    /// Read/write access is only the fallback in OpenPhysicalDrive, used when a read-only open
    /// fails.
    /// </summary>
    private const uint GenericReadWrite = 0xC0000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 0x00000003;
    /// <summary>
    /// IOCTL_STORAGE_QUERY_PROPERTY serves both the descriptor query and the NVMe log-page query.
    /// </summary>
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceProperty = 0;
    /// <summary>
    /// StorageDeviceProtocolSpecificProperty with an NVMe log-page request (ProtocolTypeNvme,
    /// NVMeDataTypeLogPage, log 02h = SMART / health information).
    /// </summary>
    private const int StorageDeviceProtocolSpecificProperty = 50;
    private const int ProtocolTypeNvme = 3;
    private const int NvmeDataTypeLogPage = 2;
    private const int NvmeLogPageHealthInfo = 2;
    private const int PropertyStandardQuery = 0;
    /// <summary>
    /// STORAGE_BUS_TYPE value for NVMe, compared against the descriptor's BusType field.
    /// </summary>
    private const int BusTypeNvme = 17;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        IntPtr lpInBuffer,
        int nInBufferSize,
        IntPtr lpOutBuffer,
        int nOutBufferSize,
        out int lpBytesReturned,
        IntPtr lpOverlapped);

    /// <summary>
    /// Probes indexes 0 to 31, the same range the overload accepts.
    /// </summary>
    public static IReadOnlyList<WearEntry> Query()
        => Query(Enumerable.Range(0, 32));

    public static IReadOnlyList<WearEntry> Query(IEnumerable<int> driveIndexes)
    {
        var results = new List<WearEntry>();
        if (driveIndexes == null)
            return results;

        // Duplicates are queried once and results come back in ascending order; for example {3, 1,
        // 3} queries drive 1 and then drive 3.
        foreach (var driveIndex in driveIndexes.Distinct().OrderBy(i => i))
        {
            // Out-of-range indexes are skipped rather than failing the whole query.
            if (driveIndex < 0 || driveIndex > 31)
                continue;

            if (!TryReadDriveWear(driveIndex, out var deviceName, out var wearPercent))
                continue;

            results.Add(new WearEntry
            {
                DriveIndex = driveIndex,
                DeviceName = deviceName!,
                WearPercent = wearPercent
            });
        }

        return results;
    }

    private static bool TryReadDriveWear(int driveIndex, out string? deviceName, out double wearPercent)
    {
        deviceName = null;
        wearPercent = 0;

        // The using declaration disposes the handle on every return path below.
        using var handle = OpenPhysicalDrive(driveIndex);
        if (handle == null || handle.IsInvalid)
            return false;

        // The identity is read first, so non-NVMe drives are rejected before any NVMe request is
        // sent.
        if (!TryReadDeviceIdentity(handle, out deviceName, out var isNvme))
            return false;

        if (!isNvme)
            return false;

        // A blank product name falls back to the device path name; index 2 gives "PhysicalDrive2".
        if (string.IsNullOrWhiteSpace(deviceName))
            deviceName = "PhysicalDrive" + driveIndex.ToString(CultureInfo.InvariantCulture);

        return TryReadNvmePercentageUsed(handle, out wearPercent);
    }

    private static SafeFileHandle? OpenPhysicalDrive(int driveIndex)
    {
        var path = @"\\.\PhysicalDrive" + driveIndex.ToString(CultureInfo.InvariantCulture);
        // Both read and write sharing are requested so the open does not conflict with other
        // holders of the drive.
        var handle = CreateFile(path, GenericRead, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle != null && !handle.IsInvalid)
            return handle;

        handle?.Dispose();
        // The handle this returns may still be invalid, and TryReadDriveWear checks IsInvalid
        // before using it.
        return CreateFile(path, GenericReadWrite, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
    }

    private static bool TryReadDeviceIdentity(SafeFileHandle handle, out string? deviceName, out bool isNvme)
    {
        deviceName = null;
        isNvme = false;

        // This length check ensures BytesToStruct receives a buffer at least as large as the
        // descriptor, so it does not throw.
        if (!QueryStorageProperty(handle, StorageDeviceProperty, out var buffer) || buffer.Length < Marshal.SizeOf<StorageDeviceDescriptor>())
            return false;

        var descriptor = BytesToStruct<StorageDeviceDescriptor>(buffer);
        isNvme = descriptor.BusType == BusTypeNvme;

        // An offset of 0 means the device gave no product ID, and an offset past the buffer is
        // ignored; either way deviceName stays null.
        if (descriptor.ProductIdOffset != 0 && descriptor.ProductIdOffset < buffer.Length)
        {
            var productName = ReadAsciiNullTerminated(buffer, (int)descriptor.ProductIdOffset);
            if (!string.IsNullOrWhiteSpace(productName))
                deviceName = productName.Trim();
        }

        return true;
    }

    private static bool TryReadNvmePercentageUsed(SafeFileHandle handle, out double wearPercent)
    {
        wearPercent = 0;

        if (!TryReadNvmeHealthLog(handle, out var log))
            return false;

        // PercentageUsed (byte 5 of the log) is a byte (0–255). A reading above 100 drops the
        // drive from the results instead of being clamped.
        if (log[5] > 100)
            return false;

        // The byte is passed through as it is; a log byte of 37 gives 37.0.
        wearPercent = log[5];
        return true;
    }

    /// <summary>
    /// Reads the NVMe SMART / health information log: byte 0 critical warning, bytes 1–2 composite
    /// temperature in kelvin, byte 5 percentage used. False for drives that are not NVMe.
    /// </summary>
    internal static bool TryReadNvmeHealthLog(SafeFileHandle handle, out byte[] log)
    {
        // log is left null whenever the method returns false.
        log = null!;
        // STORAGE_PROPERTY_QUERY header (8 bytes), STORAGE_PROTOCOL_SPECIFIC_DATA (40 bytes), then
        // room for the 512-byte log; the reply comes back in the same buffer.
        const int header = 8;
        const int protocolDataSize = 40;
        const int logLength = 512;
        var request = new byte[header + protocolDataSize + logLength];
        // PropertyId goes at byte 0, and QueryType at byte 4 stays 0, which is a standard query.
        BitConverter.GetBytes(StorageDeviceProtocolSpecificProperty).CopyTo(request, 0);
        BitConverter.GetBytes(ProtocolTypeNvme).CopyTo(request, header);
        BitConverter.GetBytes(NvmeDataTypeLogPage).CopyTo(request, header + 4);
        // The log ID is the request value, at byte 16; the sub-value at byte 20 stays 0.
        BitConverter.GetBytes(NvmeLogPageHealthInfo).CopyTo(request, header + 8);
        // The data offset of 40 makes the log start right after the 40-byte protocol data block,
        // which is byte 48 of the buffer.
        BitConverter.GetBytes(protocolDataSize).CopyTo(request, header + 16);
        BitConverter.GetBytes(logLength).CopyTo(request, header + 20);

        var ptr = Marshal.AllocHGlobal(request.Length);
        try
        {
            Marshal.Copy(request, 0, ptr, request.Length);
            // One unmanaged block is both input and output, so the reply overwrites the request
            // that was sent.
            if (!DeviceIoControl(handle, IoctlStorageQueryProperty, ptr, request.Length, ptr, request.Length, out _, IntPtr.Zero))
                return false;

            Marshal.Copy(ptr, request, 0, request.Length);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }

        // The reply is STORAGE_PROTOCOL_DATA_DESCRIPTOR (Version, Size, then the protocol data
        // header again), and the data offset counts from that header.
        var dataOffset = header + BitConverter.ToInt32(request, header + 16);
        var dataLength = BitConverter.ToInt32(request, header + 20);
        // When the device echoes offset 40 and length 512, dataOffset is 48 and 48 + 512 fits the
        // 560-byte buffer. Requiring at least 6 bytes keeps log[5] readable.
        if (dataLength < 6 || dataOffset < header || dataOffset + 6 > request.Length)
            return false;

        // Math.Min copies no more than the buffer holds after dataOffset, even if the reported
        // length is larger.
        log = new byte[Math.Min(dataLength, request.Length - dataOffset)];
        Array.Copy(request, dataOffset, log, 0, log.Length);
        return true;
    }

    private static bool QueryStorageProperty(SafeFileHandle handle, int propertyId, out byte[] buffer)
    {
        buffer = null!;

        var query = new StoragePropertyQuery
        {
            PropertyId = propertyId,
            QueryType = PropertyStandardQuery
        };

        var queryLength = Marshal.SizeOf<StoragePropertyQuery>();
        var queryPtr = Marshal.AllocHGlobal(queryLength);
        try
        {
            Marshal.StructureToPtr(query, queryPtr, false);
            // The first call has no output buffer; a failure with error 122 or 234 still lets the
            // code go on, using bytesReturned as the size when it is nonzero.
            var success = DeviceIoControl(handle, IoctlStorageQueryProperty, queryPtr, queryLength,
                IntPtr.Zero, 0, out var bytesReturned, IntPtr.Zero);
            if (!success && Marshal.GetLastWin32Error() != 122 && Marshal.GetLastWin32Error() != 234)
                return false;

            // When the first call reports no size, a 4096-byte buffer is tried.
            var bufferLength = bytesReturned > 0 ? bytesReturned : 4096;
            var bufferPtr = Marshal.AllocHGlobal(bufferLength);
            try
            {
                if (!DeviceIoControl(handle, IoctlStorageQueryProperty, queryPtr, queryLength,
                        bufferPtr, bufferLength, out bytesReturned, IntPtr.Zero))
                    return false;

                // The managed copy is sized to what the second call returned, not to the allocated
                // length.
                buffer = new byte[bytesReturned];
                Marshal.Copy(bufferPtr, buffer, 0, bytesReturned);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(bufferPtr);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(queryPtr);
        }
    }

    private static T BytesToStruct<T>(byte[] buffer) where T : struct
    {
        // Only the first SizeOf<T> bytes are marshalled; later bytes, such as the strings that the
        // descriptor's offsets point to, are ignored here.
        var size = Marshal.SizeOf<T>();
        if (buffer.Length < size)
            throw new InvalidOperationException("Buffer too small.");

        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.Copy(buffer, 0, ptr, size);
            return Marshal.PtrToStructure<T>(ptr);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private static string ReadAsciiNullTerminated(byte[] buffer, int offset)
    {
        var end = offset;
        // The scan stops at a zero byte or at the end of the buffer, so unterminated text runs to
        // the end.
        while (end < buffer.Length && buffer[end] != 0)
            end++;

        return Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
    }

    /// <summary>
    /// One NVMe drive that passed every check, with its wear taken directly from the health log.
    /// </summary>
    internal sealed class WearEntry
    {
        public int DriveIndex { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Holds a whole number from 0 to 100, since larger values are filtered out earlier.
        /// </summary>
        public double WearPercent { get; set; }
    }

    /// <summary>
    /// Sequential layout matching the leading fields of the native device descriptor. The offsets
    /// count from the start of the returned buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct StorageDeviceDescriptor
    {
        public uint Version;
        public uint Size;
        public byte DeviceType;
        public byte DeviceTypeModifier;
        public byte RemovableMedia;
        public byte CommandQueueing;
        public uint VendorIdOffset;
        public uint ProductIdOffset;
        public uint ProductRevisionOffset;
        public uint SerialNumberOffset;
        public uint BusType;
    }

    /// <summary>
    /// Two 4-byte ints (8 bytes in total) passed as input to both DeviceIoControl calls in
    /// QueryStorageProperty.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
    }
}
