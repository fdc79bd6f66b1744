/*
 * Builds the oldest on-disk layout that the upgrade and transfer tests start from: capitalised
 * Readings, Alerts and Settings tables with text timestamps and no version row, holding three
 * readings across two sensors, one alert and two settings.
 */
namespace SensorPulse.Tests.Database
{
    /// <summary>A database as the first schema left it: one Readings table, text timestamps, no version.</summary>
    internal static class LegacyDatabase
    {
        /// <summary>
        /// Writes the old tables into the given file through TestDatabase.Execute, so the file
        /// should be new: plain CREATE TABLE fails if a table of that name already exists.
        /// </summary>
        public static void CreateVersion1(string path)
        {
            TestDatabase.Execute(path, @"
CREATE TABLE Readings (Id INTEGER PRIMARY KEY AUTOINCREMENT, SensorIdentifier TEXT NOT NULL, Value REAL NOT NULL, Severity INTEGER NOT NULL, Timestamp TEXT NOT NULL);
CREATE TABLE Alerts (Id INTEGER PRIMARY KEY AUTOINCREMENT, SensorIdentifier TEXT NOT NULL, SensorName TEXT, HardwareName TEXT, Value REAL NOT NULL, Unit TEXT, Severity INTEGER NOT NULL, Message TEXT, Timestamp TEXT NOT NULL);
CREATE TABLE Settings (Key TEXT PRIMARY KEY, Value TEXT);
INSERT INTO Readings (SensorIdentifier, Value, Severity, Timestamp) VALUES
  ('/amdcpu/0/temperature/0', 61.5, 0, '2024-03-01 10:00:00'),
  ('/amdcpu/0/temperature/0', 63.0, 1, '2024-03-01 10:00:05'),
  ('/gpu-nvidia/0/load/0', 40.0, 0, '2024-03-01 10:00:00');
INSERT INTO Alerts (SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp) VALUES
  ('/amdcpu/0/temperature/0', 'CPU Package', 'AMD Ryzen 7', 95.0, '°C', 2, 'CPU Package too hot', '2024-03-01 10:00:05');
INSERT INTO Settings (Key, Value) VALUES ('Theme', 'Dark'), ('License.Key', 'ABC');");
        }
    }
}
