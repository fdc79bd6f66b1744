/*
 * Exercises reading and alert storage on a fresh test database. Readings are split into
 * per-hardware tables and read back three ways: as the latest values per sensor, as a time range,
 * and as min, max, average and count. Alerts are listed newest first, matched to a sensor near a
 * time, and searched through the full-text table or, once it is dropped, through LIKE. The last
 * test swaps in an FTS4 index and checks that its triggers follow updates and deletes.
 */
using System;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using Xunit;

namespace SensorPulse.Tests.Database
{
    public class ReadingAndAlertTests
    {
        /// <summary>
        /// Fixed base time: each Reading adds whole seconds to it, so the ordering and the range
        /// bounds are exact.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0);

        private static SensorReading Reading(string id, string hardwareType, double value, int second) => new SensorReading
        {
            SensorIdentifier = id,
            HardwareType = hardwareType,
            SensorName = "Sensor",
            SensorType = "Temperature",
            Unit = "°C",
            Value = value,
            Timestamp = T0.AddSeconds(second)
        };

        [Fact]
        public void SaveReadings_GoesPerHardwareClass_AndReadsBackAsSparklineSeedRangeAndAggregate()
        {
            using (var db = TestDatabase.Create(out var path))
            {
                db.SaveReadings(new[]
                {
                    Reading("/amdcpu/0/temperature/0", "Cpu", 60, 0),
                    Reading("/amdcpu/0/temperature/0", "Cpu", 61, 1),
                    Reading("/amdcpu/0/temperature/0", "Cpu", 62, 2),
                    Reading("/amdcpu/0/load/0", "Cpu", 15, 2),
                    Reading("/gpu-nvidia/0/load/0", "GpuNvidia", 40, 2),
                    // No hardware type: the identifier picks the table.
                    Reading("/lpc/nct6798d/fan/1", "Unknown", 900, 2)
                });

                // The four Cpu readings land in readings_cpu and the GpuNvidia reading in
                // readings_gpu, while the fan reading typed Unknown goes to readings_motherboard
                // because of its identifier.
                Assert.Equal(4L, TestDatabase.Count(path, "SELECT COUNT(*) FROM readings_cpu;"));
                Assert.Equal(1L, TestDatabase.Count(path, "SELECT COUNT(*) FROM readings_gpu;"));
                Assert.Equal(1L, TestDatabase.Count(path, "SELECT COUNT(*) FROM readings_motherboard;"));

                // Asks for the latest 2 readings per sensor: the temperature sensor has three, so
                // 60 is dropped and 61 and 62 come back oldest to newest.
                var seed = db.GetRecentReadingsForSensors(new[]
                {
                    new SensorReading { SensorIdentifier = "/amdcpu/0/temperature/0", HardwareType = "Cpu" },
                    new SensorReading { SensorIdentifier = "/amdcpu/0/load/0", HardwareType = "Cpu" },
                    new SensorReading { SensorIdentifier = "/gpu-nvidia/0/load/0", HardwareType = "GpuNvidia" }
                }, 2);
                Assert.Equal(new double[] { 61, 62 }, seed["/amdcpu/0/temperature/0"].Select(r => r.Value));
                Assert.Equal(new double[] { 15 }, seed["/amdcpu/0/load/0"].Select(r => r.Value));
                Assert.Equal(new double[] { 40 }, seed["/gpu-nvidia/0/load/0"].Select(r => r.Value));

                // Both bounds are inclusive: seconds 1 and 2 give 61 and 62, and the first row's
                // timestamp equals the lower bound.
                var range = db.GetReadingsRange("/amdcpu/0/temperature/0", "Cpu", T0.AddSeconds(1), T0.AddSeconds(2));
                Assert.Equal(new double[] { 61, 62 }, range.Select(r => r.Value));
                Assert.Equal(T0.AddSeconds(1), range[0].Timestamp);

                // Over seconds 0 to 2, the values 60, 61 and 62 give minimum 60, maximum 62,
                // average 61 and count 3, while a window with no rows gives NaN for Minimum.
                var aggregate = db.GetReadingAggregate("/amdcpu/0/temperature/0", "Cpu", T0, T0.AddSeconds(2));
                Assert.Equal((60.0, 62.0, 61.0, 3), (aggregate.Minimum, aggregate.Maximum, aggregate.Average, aggregate.Count));
                Assert.True(double.IsNaN(db.GetReadingAggregate("/amdcpu/0/temperature/0", "Cpu", T0.AddDays(1), T0.AddDays(2)).Minimum));
            }
        }

        [Fact]
        public void Alerts_AreListedFoundNearATimeAndSearched_WithFullTextOrLike()
        {
            using (var db = TestDatabase.Create(out var path))
            {
                var now = DateTime.Now;
                db.SaveAlerts(new[]
                {
                    new AlertEntry { SensorIdentifier = "/amdcpu/0/temperature/0", SensorName = "CPU Package", HardwareName = "AMD Ryzen 7", Value = 95, Unit = "°C", Severity = SensorSeverity.Critical, Message = "CPU Package above critical", Timestamp = now.AddMinutes(-10) },
                    new AlertEntry { SensorIdentifier = "/gpu-nvidia/0/temperature/0", SensorName = "GPU Core", HardwareName = "GeForce", Value = 84, Unit = "°C", Severity = SensorSeverity.Warning, Message = "GPU Core warm", Timestamp = now.AddMinutes(-5) },
                    new AlertEntry { SensorIdentifier = "/amdcpu/0/temperature/0", SensorName = "CPU Package", HardwareName = "AMD Ryzen 7", Value = 91, Unit = "°C", Severity = SensorSeverity.Warning, Message = "CPU Package warm", Timestamp = now.AddDays(-3) }
                });

                Assert.Equal(new[] { "GPU Core warm", "CPU Package above critical", "CPU Package warm" }, db.GetRecentAlerts(10).Select(a => a.Message));
                Assert.Equal(2, db.GetRecentAlerts(1, 10).Count);
                // A two-minute window around nine minutes ago catches only the alert from ten
                // minutes ago and not the three-day-old one for the same sensor.
                Assert.Equal(95, db.GetAlertsForSensorNear("/amdcpu/0/temperature/0", now.AddMinutes(-9), TimeSpan.FromMinutes(2)).Single().Value);

                var since = now.AddDays(-7);
                // Both words must match, across hardware name and message, and 'crit' matches the
                // start of 'critical', so only the critical alert qualifies.
                Assert.Equal("CPU Package above critical", db.GetAlerts(since, null, "ryzen crit").Single().Message);
                Assert.Equal(2, db.GetAlerts(since, null, "package").Count);
                Assert.Equal("GPU Core warm", db.GetAlerts(since, SensorSeverity.Warning, "warm").First().Message);

                // Without the full-text table the search falls back to LIKE on the text columns.
                TestDatabase.Execute(path, "DROP TRIGGER alerts_fts_ai; DROP TRIGGER alerts_fts_ad; DROP TRIGGER alerts_fts_au; DROP TABLE alerts_fts;");
                Assert.Equal("CPU Package above critical", db.GetAlerts(since, null, "above crit").Single().Message);
            }
        }

        [Fact]
        public void Alerts_WithAnFts4Index_CanBeUpdatedAndDeleted()
        {
            using (var db = TestDatabase.Create(out var path))
            {
                // Replaces the default full-text table and its three triggers with the FTS4
                // variant, running the statements from GetAlertFtsCreateStatements one at a time.
                TestDatabase.Execute(path, "DROP TRIGGER alerts_fts_ai; DROP TRIGGER alerts_fts_ad; DROP TRIGGER alerts_fts_au; DROP TABLE alerts_fts;");
                foreach (var sql in HardwareReadingTables.GetAlertFtsCreateStatements(AlertFtsEngine.Fts4))
                    TestDatabase.Execute(path, sql);
                db.SaveAlert(new AlertEntry { SensorIdentifier = "/amdcpu/0/load/0", SensorName = "CPU Total", Message = "busy", Timestamp = DateTime.Now });
                db.SaveAlert(new AlertEntry { SensorIdentifier = "/amdcpu/0/load/0", SensorName = "CPU Total", Message = "warm", Timestamp = DateTime.Now });

                // Raw SQL bypasses the service, so only the FTS4 triggers can keep alerts_fts in
                // step: 'busy' must vanish after the update, 'warm' after the delete, and 'idle'
                // must appear.
                TestDatabase.Execute(path, "UPDATE alerts SET Message = 'idle' WHERE Message = 'busy'; DELETE FROM alerts WHERE Message = 'warm';");
                Assert.Equal(1L, TestDatabase.Count(path, "SELECT COUNT(*) FROM alerts;"));
                Assert.Equal(0L, TestDatabase.Count(path, "SELECT COUNT(*) FROM alerts_fts WHERE alerts_fts MATCH 'busy OR warm';"));
                Assert.Equal(1L, TestDatabase.Count(path, "SELECT COUNT(*) FROM alerts_fts WHERE alerts_fts MATCH 'idle';"));
            }
        }
    }
}
