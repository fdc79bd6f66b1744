using System;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using Xunit;

namespace SensorPulse.Tests.Database
{
    public class SqlAdminTests
    {
        [Fact]
        public void AdminSql_RunsAllowedStatementsAndRefusesTheRest()
        {
            using (var db = TestDatabase.Create(out _))
            {
                db.SaveReadings(new[] { new SensorReading { SensorIdentifier = "/amdcpu/0/load/0", HardwareType = "Cpu", Value = 7, Timestamp = DateTime.Now } });

                // The text after -- is a comment, so it must not count as a DROP, and the select
                // returns the stored value.
                Assert.Equal(7.0, db.ExecuteAdminSql("SELECT Value FROM readings_cpu -- DROP TABLE x").ResultTable.Rows[0][0]);
                // A comment-form directive naming AllSensorReadings runs a built-in query whose
                // first row has Component cpu.
                Assert.Equal("cpu", db.ExecuteAdminSql("/* @SensorPulse AllSensorReadings limit=5 */").ResultTable.Rows[0]["Component"]);
                Assert.Contains(db.ExecuteAdminSql("PRAGMA table_info(alerts)").ResultTable.Rows.Cast<System.Data.DataRow>(), r => (string)r["name"] == "Message");
                Assert.Equal(2, db.ExecuteAdminSql("VALUES (1), (2)").ResultTable.Rows.Count);
                var joined = db.ExecuteAdminSql("SELECT a.Value, b.Value FROM readings_cpu a JOIN readings_cpu b ON b.Id = a.Id");
                Assert.Equal(new object[] { 7.0, 7.0 }, joined.ResultTable?.Rows[0].ItemArray);
                // The semicolon inside the string literal must not split the statement, and
                // exactly one row is updated.
                Assert.Equal(1, db.ExecuteAdminSql("UPDATE readings_cpu SET Unit = 'x;y'").RowsAffected);
                // truncate table is accepted and reports the one row it removed.
                Assert.Equal(1, db.ExecuteAdminSql("truncate table readings_cpu").RowsAffected);

                Assert.Contains("(DROP)", db.ExecuteAdminSql("drop table alerts").ErrorMessage);
                Assert.Contains("protected", db.ExecuteAdminSql("INSERT INTO \"settings\" (InstallationId, Key) VALUES ('a', 'b')").ErrorMessage);
                Assert.Contains("UNION", db.ExecuteAdminSql("SELECT 1 UNION SELECT 2").ErrorMessage);
                Assert.Contains("PRAGMA", db.ExecuteAdminSql("PRAGMA journal_mode = DELETE").ErrorMessage);
                // Two statements are refused even when the first is a plain SELECT, and a WITH
                // clause cannot hide a DELETE.
                Assert.False(db.ExecuteAdminSql("SELECT 1; DELETE FROM alerts").Success);
                Assert.False(db.ExecuteAdminSql("WITH x AS (SELECT 1) DELETE FROM alerts").Success);
            }
        }

        [Fact]
        public void SchemaTab_AppliesATriggerWithABodyAndGuardsSystemObjects()
        {
            using (var db = TestDatabase.Create(out var path))
            {
                // The trigger body holds its own semicolons, one of them inside a literal, yet it
                // is applied as one statement and fires on the next insert.
                var applied = db.ApplySchemaTrigger("trg_unit", "CREATE TRIGGER \"trg_unit\" AFTER INSERT ON readings_cpu BEGIN UPDATE readings_cpu SET Unit = '%;' WHERE Id = new.Id; END;");
                Assert.True(applied.Success, applied.ErrorMessage);
                db.SaveReadings(new[] { new SensorReading { SensorIdentifier = "/amdcpu/0/load/0", HardwareType = "Cpu", Value = 7, Timestamp = DateTime.Now } });
                Assert.Equal("%;", TestDatabase.Scalar(path, "SELECT Unit FROM readings_cpu;"));

                Assert.True(db.ApplySchemaIndex("CREATE INDEX \"ix_cpu_value\" ON \"readings_cpu\" (Value)").Success);
                Assert.Contains(db.GetTableStructure("readings_cpu").Indexes, i => i.Name == "ix_cpu_value" && i.Columns == "Value");
                Assert.True(db.DropSchemaIndex("ix_cpu_value").Success);

                // The alerts_fts_ai trigger, an index on settings and a view followed by a second
                // statement are all refused, and the count below shows the trigger still exists.
                Assert.False(db.DropSchemaTrigger("alerts_fts_ai").Success);
                Assert.False(db.ApplySchemaIndex("CREATE INDEX \"ix_s\" ON \"settings\" (Value)").Success);
                Assert.False(db.ApplySchemaView("v_x", "CREATE VIEW v_x AS SELECT 1; DROP TABLE alerts").Success);
                Assert.Equal(1L, TestDatabase.Count(path, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'alerts_fts_ai';"));
            }
        }

        [Fact]
        public void GridLayout_IsSavedInDisplayOrderAndReadBackPerGrid()
        {
            DataGridColumnLayoutStore.SaveGrid("SqlAdmin.Tables", new[] { new DataGridColumnLayoutStore.ColumnLayoutDto { Key = "name", DisplayIndex = 0 } });
            DataGridColumnLayoutStore.SaveGrid("SqlAdmin.Results", new[]
            {
                new DataGridColumnLayoutStore.ColumnLayoutDto { Key = "Value", DisplayIndex = 2, Width = 120 },
                new DataGridColumnLayoutStore.ColumnLayoutDto { Key = " ", DisplayIndex = 0 },
                new DataGridColumnLayoutStore.ColumnLayoutDto { Key = "Timestamp", DisplayIndex = 1, Visible = false },
                new DataGridColumnLayoutStore.ColumnLayoutDto { Key = "Sensor", DisplayIndex = 3, Visible = true },
            });

            // Columns come back by DisplayIndex with the blank-key column dropped; Visible is kept
            // only when false, and a missing Width reads as -1.
            var results = DataGridColumnLayoutStore.LoadGrid("SqlAdmin.Results").Columns;
            Assert.Equal(new[] { "Timestamp", "Value", "Sensor" }, results.Select(c => c.Key));
            Assert.Equal(new bool?[] { false, null, null }, results.Select(c => c.Visible));
            Assert.Equal(new[] { -1d, 120, -1 }, results.Select(c => c.Width));
            Assert.Equal("name", DataGridColumnLayoutStore.LoadGrid("SqlAdmin.Tables").Columns.Single().Key);
            Assert.Null(DataGridColumnLayoutStore.LoadGrid("SqlAdmin.Other"));
        }
    }
}
