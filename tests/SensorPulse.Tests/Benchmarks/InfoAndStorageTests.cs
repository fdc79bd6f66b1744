/*
 * Checks the program's hardware-info helpers against fixed inputs: CPUID signatures taken from
 * processor ids, and the CPU and GPU panels built when the machine gives no WMI or DXGI data. It
 * also covers storage wear matched from sensors to drive rows, disk path and name parsing, SMART
 * sector parsing and severity, and the culture-dependent size text of installed programs. Several
 * calls read or set process-wide state (an environment variable, caches, the current culture),
 * which relies on the tests running one after the other.
 */
using System;
using System.Globalization;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Benchmarks
{
    public class InfoAndStorageTests
    {
        [Theory]
        // Intel: feature flags BFEBFBFF, signature 000906EA = family 6, model 0x9E.
        [InlineData("BFEBFBFF000906EA", 6u, 158u, false)]
        // AMD Zen 3: signature 00A20F10 = family 0x19, model 0x21.
        [InlineData("178BFBFF00A20F10", 25u, 33u, false)]
        // AMD Zen 4: signature 00A60F12 = family 0x19, model 0x61.
        [InlineData("178BFBFF00A60F12", 25u, 97u, true)]
        // AMD Zen 5: signature 00B40F40 = family 0x1A, model 0x44.
        [InlineData("178BFBFF00B40F40", 26u, 68u, true)]
        public void ProcessorId_DecodesSignatureFromLastEightDigits(string processorId, uint family, uint model, bool zen4Or5)
        {
            // The last eight hex digits are the CPUID signature. For 00A20F10, base family F plus
            // extended family 0A gives 0x19 = 25, and extended model 2 placed before base model 1
            // gives 0x21 = 33.
            Assert.True(CpuIdentityHelper.TryParseProcessorId(processorId, out var parsedFamily, out var parsedModel));
            Assert.Equal(family, parsedFamily);
            Assert.Equal(model, parsedModel);
            // The vendor comes from the 178B prefix chosen by the test, not from the helper. The
            // Intel row therefore has IsAmd false and expects no Zen 4/5 layout.
            var identity = new CpuIdentity { IsAmd = processorId.StartsWith("178B"), Family = parsedFamily, Model = parsedModel };
            Assert.Equal(zen4Or5, CpuIdentityHelper.UsesZen4OrZen5CcdLayout(identity));
        }

        [Fact]
        public void ProcessorId_RejectsBlankAndNonHex()
        {
            // Whitespace alone has no signature to parse.
            Assert.False(CpuIdentityHelper.TryParseProcessorId("  ", out _, out _));
            // A signature part with non-hex digits fails as a whole rather than giving a partial
            // family or model.
            Assert.False(CpuIdentityHelper.TryParseProcessorId("BFEBFBFFZZZZZZZZ", out _, out _));
        }

        [Fact]
        public void CpuPanels_WithoutWmi_FallBackToProcessorIdentifierPanel()
        {
            // Pins the process-wide variable so the fallback panel's Name is predictable. It is
            // not restored afterwards.
            Environment.SetEnvironmentVariable("PROCESSOR_IDENTIFIER", "AMD64 Family 25 Model 33 Stepping 0, AuthenticAMD");

            var panels = CpuInfoService.GetCpuPanels(CpuInfoQueryOptions.ForceRefresh);

            var panel = Assert.Single(panels);
            Assert.Equal("AMD64 Family 25 Model 33 Stepping 0, AuthenticAMD", panel["Name"]);
            Assert.Equal(Environment.ProcessorCount.ToString(), panel["Threads"]);
            // The same list instance comes back, so a forced refresh stores its result in the
            // cache.
            Assert.Same(panels, CpuInfoService.TryGetCachedPanels());
        }

        [Fact]
        public void GpuInfo_VendorSteersAdapterMatchAndPanelsStandWithoutAdapters()
        {
            // 0x8086 and 0x10DE are the PCI vendor ids of Intel and NVIDIA. The memory sizes are
            // 128 MiB and 12 GiB.
            var adapters = new[]
            {
                new GpuVideoMemoryResolver.DxgiAdapterInfo { Index = 0, Description = "Intel(R) UHD Graphics 770", VendorId = 0x8086, DedicatedVideoMemory = 128UL << 20 },
                new GpuVideoMemoryResolver.DxgiAdapterInfo { Index = 1, Description = "NVIDIA GeForce RTX 4070 Ti", VendorId = 0x10DE, DedicatedVideoMemory = 12UL << 30 },
            };

            // No name match: the vendor id alone picks the NVIDIA adapter over ordinal 0.
            var match = GpuVideoMemoryResolver.FindBestDxgiMatch(adapters, "GPU", GpuVendorKind.Nvidia, 0);
            // The name "GPU" matches neither description, and ordinal 0 alone would have picked
            // the Intel adapter.
            Assert.Same(adapters[1], match);

            // Without DXGI, NVML, registry or WMI (this machine) one placeholder panel remains.
            var panel = Assert.Single(new GpuInfoService().GetGpuPanels(GpuInfoQueryOptions.ForceRefresh));
            // The panel is keyed by localised field names, so the expectations also go through Loc
            // and hold under any language.
            Assert.Equal(Loc.Get("Gpu.NotDetected"), panel[Loc.Get("Gpu.Field.Name")]);
            Assert.Equal(Loc.Get("Gpu.Unknown"), panel[Loc.Get("Gpu.Field.Type")]);
        }

        [Fact]
        public void StorageWear_FromSensorsFillsRowsByDriveName()
        {
            // Drops wear figures cached by an earlier test so only the sensors below count.
            HardwareHealthService.InvalidateWearCache();
            var sensors = new[]
            {
                Sensor("/storage/0/level/0", "Percentage Used", "Samsung SSD 980", 4),
                Sensor("/storage/1/level/0", "Remaining Life", "Crucial MX500", 7),
            };
            // The label differs from the sensor's hardware name in case and by a doubled space, so
            // matching has to ignore both.
            var samsung = new StorageDriveRow { Name = "D:\\", Label = "samsung  ssd 980" };
            // The "—" placeholder label never matches, and an earlier reading is cleared.
            var unlabeled = new StorageDriveRow { Name = "F:\\", Label = "—", WearHealthAvailable = true, WearPercentNumeric = 50 };

            StorageDriveHealthHelper.Enrich(new[] { samsung, unlabeled }, sensors);

            // Row D: takes 4 from the Samsung "Percentage Used" sensor. The Crucial sensor matches
            // no row and changes nothing.
            Assert.True(samsung.WearHealthAvailable);
            Assert.Equal(4, samsung.WearPercentNumeric);
            Assert.False(unlabeled.WearHealthAvailable);
            Assert.Null(unlabeled.WearPercentNumeric);
        }

        [Fact]
        public void DiskCatalog_ParsesDevicePathsAndMatchesNames()
        {
            Assert.True(DriveLetterDiskIndexMapper.TryParsePhysicalDriveIndex(@"\\.\PHYSICALDRIVE3", out var index));
            Assert.Equal(3, index);
            // A bare index with surrounding spaces is accepted as well as a device path.
            Assert.True(DriveLetterDiskIndexMapper.TryParsePhysicalDriveIndex(" 2 ", out index));
            Assert.False(DriveLetterDiskIndexMapper.TryParsePhysicalDriveIndex("-1", out _));
            // Case, repeated spaces and the extra model suffix on the longer name do not prevent a
            // match.
            Assert.True(StoragePhysicalDiskCatalog.NamesMatch("Samsung SSD 970", "SAMSUNG  SSD 970 EVO Plus 1TB"));
            // An empty name never matches, not even as a prefix.
            Assert.False(StoragePhysicalDiskCatalog.NamesMatch("", "Samsung"));
            // The index is read from the segment after "/storage".
            Assert.True(StorageDriveHealthHelper.TryGetPhysicalDriveIndexFromSensorIdentifier("/storage/2/level/0", out index));
            Assert.Equal(2, index);
        }

        [Fact]
        public void SmartSectors_SlotsStartAfterTheTwoByteRevision()
        {
            var attributes = new byte[512];
            var thresholdSector = new byte[512];
            // Bytes 0 and 1 are the revision, so attribute slots begin at byte 2.
            attributes[0] = 0x10;
            // Slot 0 at byte 2: id, two flag bytes, current, worst, 6 raw bytes (little-endian).
            Slot(attributes, 0, 0x05, 100, 99, 8);
            Slot(attributes, 1, 0xC2, 35, 50, 35);
            Slot(attributes, 2, 0x09, 98, 98, 1234);
            // The threshold sector uses the same slot start: id at byte 2, threshold at byte 3.
            // Only attribute 05 gets a threshold (36).
            thresholdSector[2] = 0x05;
            thresholdSector[3] = 36;

            var thresholds = new System.Collections.Generic.Dictionary<byte, byte>();
            StorageDriveInfoAddonHelper.ParseSmartThresholds(thresholdSector, thresholds);
            var info = new StorageDriveInfoAddonHelper.InfoAddon();
            var rows = StorageDriveInfoAddonHelper.ParseSmartAttributes(attributes, thresholds, info);

            // The slots left zeroed after the third produce no rows, so exactly three remain, in
            // sector order.
            Assert.Equal(new[] { "05", "C2", "09" }, rows.Select(r => r.IdDisplay));
            Assert.Equal(("100", "99", "36", "8"), (rows[0].Current, rows[0].Worst, rows[0].Threshold, rows[0].Raw));
            // C2 has no entry in the threshold sector and shows the dash.
            Assert.Equal("—", rows[1].Threshold);
            // Attribute C2's raw value 35 fills the drive's temperature.
            Assert.Equal("35 °C", info.Temperature);
            // 1234 hours is checked only at both ends, because the group separator between 1 and
            // 234 depends on the current culture.
            Assert.StartsWith("1", info.PowerOnHours);
            Assert.EndsWith("234 h", info.PowerOnHours);
        }

        private static void Slot(byte[] sector, int slot, byte id, byte current, byte worst, ulong raw)
        {
            // Each slot is 12 bytes, so slot 2 starts at byte 26. The two flag bytes at offset+1
            // and offset+2 stay zero.
            int offset = 2 + slot * 12;
            sector[offset] = id;
            sector[offset + 3] = current;
            sector[offset + 4] = worst;
            for (int i = 0; i < 6; i++)
            {
                // Little-endian: 1234 = 0x04D2 puts 0xD2 at offset+5 and 0x04 at offset+6.
                sector[offset + 5 + i] = (byte)(raw >> (8 * i));
            }
        }

        private static SensorViewModel Sensor(string id, string name, string hardwareName, double value)
        {
            // Builds a monitored Storage "Level" sensor in percent, named after its drive, and
            // feeds it one reading.
            var sensor = new SensorViewModel(new SensorInfo
            {
                Identifier = id, Name = name, HardwareType = "Storage", HardwareName = hardwareName, SensorType = "Level", Unit = "%",
            }) { IsMonitoringEnabled = true };
            sensor.Update(value, SensorSeverity.Unknown);
            return sensor;
        }

        /// <summary>
        /// Each row gives id, current, worst, threshold and raw as the grid shows them, with the
        /// severity expected.
        /// </summary>
        [Theory]
        // Normalised value at or below the vendor threshold.
        [InlineData("05", "10", "10", "36", "0", SensorSeverity.Critical)]
        // Only the worst value crossed the threshold.
        [InlineData("01", "100", "30", "44", "0", SensorSeverity.Warning)]
        // No threshold ("—"): raw counters decide.
        [InlineData("C5", "100", "100", "—", "8", SensorSeverity.Critical)]
        [InlineData("BC", "100", "100", "—", "1", SensorSeverity.Warning)]
        // Temperature raw in °C, with digit grouping as the grid formats it.
        [InlineData("C2", "30", "25", "0", "72", SensorSeverity.Critical)]
        [InlineData("BE", "40", "35", "0", "58", SensorSeverity.Warning)]
        // SSD life left: current value is the remaining percentage.
        [InlineData("E7", "4", "4", "0", "0", SensorSeverity.Critical)]
        [InlineData("E7", "18", "18", "0", "0", SensorSeverity.Warning)]
        [InlineData("09", "99", "99", "0", "12,345", SensorSeverity.Normal)]
        public void SmartSeverity_FollowsThresholdRawAndLifeRules(string id, string current, string worst, string threshold, string raw, SensorSeverity expected)
        {
            // Traced from the rows: 05 has current 10 at threshold 10 and is critical. 01 has
            // current 100 but worst 30 under 44, a warning. Raw C5 8 is critical and BC 1 a
            // warning. Temperature 72 is critical and 58 a warning. E7 life 4 is critical and 18 a
            // warning. 09 with raw "12,345" must parse despite the grouping.
            Assert.Equal(expected, SmartAttributeSeverityHelper.Evaluate(id, current, worst, threshold, raw));
        }

        [Fact]
        public void ProgramDiskSize_IsShownInBinaryUnitsOfTheCurrentCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Under de-DE the decimal separator is a comma.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // 1572864 bytes is 1.5 × 1048576, so binary units give "1,5 MB".
                Assert.Equal("1,5 MB", new InstalledAppViewModel(new InstalledAppEntry { DiskBytes = 1572864 }, null).DisplayDiskSize);
                // An entry without a disk size shows the localised unknown text instead of "0".
                Assert.Equal(Loc.Get("Main.Programs.DiskSize.Unknown"), new InstalledAppViewModel(new InstalledAppEntry(), null).DisplayDiskSize);
            }
            finally
            {
                // The current culture is shared by later tests on this thread, so it is restored
                // even when an assertion fails.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
