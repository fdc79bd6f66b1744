/*
 * Gives each test its own SQLite database file and lets it query that file directly, apart from
 * DatabaseService. Create picks a new path, builds the service on it and calls Initialize before
 * returning it. Scalar opens a new connection on every call, and Count and Execute both go through
 * it.
 */
using System;
using System.Data.SQLite;
using System.IO;
using SensorPulse.Services;

namespace SensorPulse.Tests.Database
{
    /// <summary>A fresh SQLite file in the test run's temporary folder, plus raw SQL for checks.</summary>
    internal static class TestDatabase
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits without dashes, so every file name is distinct.
        /// </summary>
        public static string NewPath() =>
            Path.Combine(TestEnvironment.DataRoot, "db-" + Guid.NewGuid().ToString("N") + ".db");

        public static DatabaseService Create(out string path)
        {
            path = NewPath();
            var db = new DatabaseService(path);
            db.Initialize();
            return db;
        }

        public static object Scalar(string path, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public static long Count(string path, string sql) => Convert.ToInt64(Scalar(path, sql));

        public static void Execute(string path, string sql) => Scalar(path, sql);
    }
}
