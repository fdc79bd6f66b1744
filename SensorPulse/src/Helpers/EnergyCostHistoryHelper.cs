/*
 * Turns one energy-cost snapshot into history readings. A fixed table of five definitions pairs
 * each pseudo sensor with its identifier, localization key, unit, sensor type and a delegate that
 * picks its value from the snapshot. BuildReadings walks that table and emits one SensorReading
 * per entry, all with the same timestamp.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// The energy-cost pseudo sensors of the history (hardware type "EnergyCost", ids under
    /// "/energycost/"): power draw, session and today kWh, session and today EUR.
    /// </summary>
    internal static class EnergyCostHistoryHelper
    {
        /// <summary>
        /// Tags every reading built here, setting these rows apart from real hardware sensors.
        /// </summary>
        public const string HardwareType = "EnergyCost";

        public sealed class SensorDefinition
        {
            public SensorDefinition(string identifier, string nameKey, string unit, string sensorType, Func<EnergyCostSnapshot, double> read)
            {
                Identifier = identifier;
                NameKey = nameKey;
                Unit = unit;
                SensorType = sensorType;
                Read = read;
            }

            public string Identifier { get; }

            public string NameKey { get; }

            public string Unit { get; }

            public string SensorType { get; }

            public Func<EnergyCostSnapshot, double> Read { get; }
        }

        /// <summary>
        /// Table order is the order of the built readings. Adding a pseudo sensor needs only one
        /// more entry here, since BuildReadings reads everything from the definition.
        /// </summary>
        public static readonly IReadOnlyList<SensorDefinition> SensorDefinitions = new[]
        {
            new SensorDefinition("/energycost/power", "EnergyCost.History.PowerWatts", "W", "Power", s => s.Watts),
            new SensorDefinition("/energycost/session-kwh", "EnergyCost.History.SessionKwh", "kWh", "Energy", s => s.SessionKwh),
            new SensorDefinition("/energycost/today-kwh", "EnergyCost.History.TodayKwh", "kWh", "Energy", s => s.TodayKwh),
            new SensorDefinition("/energycost/session-cost", "EnergyCost.History.SessionCost", "EUR", "Factor", s => s.SessionEur),
            new SensorDefinition("/energycost/today-cost", "EnergyCost.History.TodayCost", "EUR", "Factor", s => s.TodayEur)
        };

        /// <summary>One reading per pseudo sensor for the database; none while the estimate has no data.</summary>
        public static List<SensorReading> BuildReadings(EnergyCostSnapshot snapshot, DateTime timestamp)
        {
            var readings = new List<SensorReading>();
            // Callers get an empty list, never null, when the snapshot is missing or HasData is
            // false, so nothing is stored for that moment.
            if (snapshot == null || !snapshot.HasData)
                return readings;

            // Names are localized when the readings are built, so stored rows carry the language
            // active at that time. The hardware name is looked up once for all five readings.
            var hardwareName = Loc.Get("EnergyCost.History.HardwareName");
            foreach (var definition in SensorDefinitions)
            {
                var value = definition.Read(snapshot);
                // Every reading gets Normal severity. DisplayValue comes from
                // SensorUnitHelper.Format with the definition's own type and unit and the "0.###"
                // pattern.
                readings.Add(new SensorReading
                {
                    SensorIdentifier = definition.Identifier,
                    SensorName = Loc.Get(definition.NameKey),
                    HardwareName = hardwareName,
                    HardwareType = HardwareType,
                    SensorType = definition.SensorType,
                    Unit = definition.Unit,
                    Value = value,
                    DisplayValue = SensorUnitHelper.Format(definition.SensorType, definition.Unit, value, "0.###"),
                    Timestamp = timestamp,
                    Severity = SensorSeverity.Normal
                });
            }

            return readings;
        }
    }
}
