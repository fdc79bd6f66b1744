using System;
using System.Collections.Generic;
using System.Data;

namespace SensorPulse.Services
{
    /// <summary>
    /// Outcome of one SQL Admin command: a result table for queries, an affected-row count for
    /// other statements, or an error; Truncated marks a result cut at the row cap.
    /// </summary>
    public sealed class SqlAdminResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public TimeSpan Duration { get; set; }
        public bool IsQuery { get; set; }
        public string StatusMessage { get; set; }
        public DataTable ResultTable { get; set; }
        public bool Truncated { get; set; }
        public int RowsAffected { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>User tables and views of the database, by name.</summary>
    public sealed class SqlSchemaCatalog
    {
        public List<string> Tables { get; } = new List<string>();
        public List<string> Views { get; } = new List<string>();
    }

    /// <summary>Columns and indexes of one table.</summary>
    public sealed class SqlTableStructure
    {
        public string TableName { get; set; }
        public List<SqlColumnInfo> Columns { get; } = new List<SqlColumnInfo>();
        public List<SqlIndexInfo> Indexes { get; } = new List<SqlIndexInfo>();
    }

    /// <summary>One row of PRAGMA table_info.</summary>
    public sealed class SqlColumnInfo
    {
        public int Ordinal { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public bool NotNull { get; set; }
        public string DefaultValue { get; set; }
        public bool PrimaryKey { get; set; }
    }

    /// <summary>
    /// One index of a table. Origin is "c" (CREATE INDEX), "u" (UNIQUE constraint) or "pk";
    /// Columns is the comma-joined column list.
    /// </summary>
    public sealed class SqlIndexInfo
    {
        public string Name { get; set; }
        public string TableName { get; set; }
        public bool IsUnique { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsAuto { get; set; }
        public string Origin { get; set; }
        public string Columns { get; set; }
        public string Sql { get; set; }
    }

    public sealed class SqlViewInfo
    {
        public string Name { get; set; }
        public string Sql { get; set; }
    }

    /// <summary>
    /// The SQL Admin surface of the database: schema browsing, guarded DDL and ad-hoc SQL.
    /// </summary>
    public interface ISqlAdminDatabase
    {
        string DatabasePath { get; }
        bool IsRemoteProvider { get; }
        List<string> GetUserTableNames();
        SqlSchemaCatalog GetSchemaCatalog();
        SqlTableStructure GetTableStructure(string tableName);
        List<SqlViewInfo> GetViews();
        string GetObjectSql(string objectName, string objectType);
        SqlAdminResult DropSchemaIndex(string indexName, string tableName = null);
        SqlAdminResult DropSchemaView(string viewName);
        SqlAdminResult DropSchemaTrigger(string triggerName);
        SqlAdminResult ApplySchemaIndex(string createIndexSql);
        SqlAdminResult ApplySchemaView(string viewName, string createViewSql);
        SqlAdminResult ApplySchemaTrigger(string triggerName, string createTriggerSql);
        SqlAdminResult ExecuteAdminSql(string sql);
        void CancelAdminSql();
        SqlAdminResult QueryRecentSensorReadingsAdmin(int totalLimit);
    }
}
