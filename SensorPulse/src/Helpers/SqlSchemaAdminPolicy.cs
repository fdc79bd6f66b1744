/*
 * Checks the schema changes requested from the SQL Admin structure tab before they run. The drop
 * checks take object names. The create checks first match the whole statement against one anchored
 * regex per kind and pull the object and table names out of it. They then apply the same name and
 * protection rules as the matching drop check, and each check reports a single SqlSchemaViolation
 * that FormatViolation turns into localized text.
 */
using System;
using System.Text.RegularExpressions;

namespace SensorPulse.Helpers
{
    /// <summary>Why a schema change was refused; the names match the SqlAdmin.Schema.Policy.* texts.</summary>
    internal enum SqlSchemaViolation
    {
        InvalidName,
        SystemObject,
        InvalidCreateIndex,
        InvalidCreateView,
        InvalidCreateTrigger
    }

    /// <summary>
    /// Rules for the SQL Admin structure tab: plain object names only, one CREATE statement of the
    /// expected kind, and nothing that touches SQLite's own objects, the settings table or the
    /// alert full-text index and its triggers.
    /// </summary>
    internal static class SqlSchemaAdminPolicy
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline;
        /// <summary>
        /// An object name inside a CREATE statement: either double-quoted text with no inner quote,
        /// or a bare identifier.
        /// </summary>
        private const string Name = @"(?:""[^""]+""|[A-Za-z_][A-Za-z0-9_$]*)";

        /// <summary>
        /// A letter or underscore, then letters, digits, _ or $, at most 128 characters in all;
        /// quoted names must also meet this once their quotes are removed.
        /// </summary>
        private static readonly Regex IdentifierRegex = new Regex(@"^[A-Za-z_][A-Za-z0-9_$]{0,127}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Both names must be double-quoted, and neither the column list nor any trailing clause
        /// may hold a semicolon, so no second statement can follow.
        /// </summary>
        private static readonly Regex CreateIndexRegex = new Regex(
            @"^\s*CREATE\s+(?:UNIQUE\s+)?INDEX\s+(?:IF\s+NOT\s+EXISTS\s+)?""(?<name>[^""]+)""\s+ON\s+""(?<table>[^""]+)""\s*\([^;]+\)[^;]*;?\s*$",
            Options);

        /// <summary>
        /// The view body must start with SELECT, WITH or VALUES and may hold no semicolon other
        /// than an optional final one.
        /// </summary>
        private static readonly Regex CreateViewRegex = new Regex(
            @"^\s*CREATE\s+VIEW\s+(?:IF\s+NOT\s+EXISTS\s+)?(?<name>" + Name + @")\s+(?:\([^)]*\)\s*)?AS\s+(?:SELECT|WITH|VALUES)\b[^;]*;?\s*$",
            Options);

        /// <summary>
        /// Singleline lets "." cross lines; the lazy part stops at the first ON after the name, and
        /// the statement must end with BEGIN … END.
        /// </summary>
        private static readonly Regex CreateTriggerRegex = new Regex(
            @"^\s*CREATE\s+TRIGGER\s+(?:IF\s+NOT\s+EXISTS\s+)?(?<name>" + Name + @")\s.*?\bON\s+(?<table>" + Name + @")\s.*\bBEGIN\b.*\bEND\s*;?\s*$",
            Options);

        public static bool IsValidIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name) && IdentifierRegex.IsMatch(name);
        }

        public static bool TryValidateDropIndex(string indexName, string tableName, out SqlSchemaViolation violation)
        {
            // A null table name skips the table test, so the index is judged by its own name
            // alone.
            return Validate(indexName, IsSqliteObject(indexName) || (tableName != null && IsProtectedTable(tableName)), out violation);
        }

        public static bool TryValidateDropView(string viewName, out SqlSchemaViolation violation)
        {
            return Validate(viewName, IsSqliteObject(viewName), out violation);
        }

        public static bool TryValidateDropTrigger(string triggerName, out SqlSchemaViolation violation)
        {
            return Validate(triggerName, IsSqliteObject(triggerName) || IsAlertFtsObject(triggerName), out violation);
        }

        public static bool TryValidateCreateIndex(string sql, out SqlSchemaViolation violation)
        {
            var match = CreateIndexRegex.Match(sql ?? string.Empty);
            if (!match.Success)
                return Fail(SqlSchemaViolation.InvalidCreateIndex, out violation);

            var name = match.Groups["name"].Value;
            var table = match.Groups["table"].Value;
            // Only the table is checked here; the index name goes through TryValidateDropIndex,
            // which also refuses an index on a protected table.
            if (!IsValidIdentifier(table))
                return Fail(SqlSchemaViolation.InvalidName, out violation);
            return TryValidateDropIndex(name, table, out violation);
        }

        public static bool TryValidateCreateView(string sql, out SqlSchemaViolation violation)
        {
            var match = CreateViewRegex.Match(sql ?? string.Empty);
            if (!match.Success)
                return Fail(SqlSchemaViolation.InvalidCreateView, out violation);

            return TryValidateDropView(Unquote(match.Groups["name"].Value), out violation);
        }

        public static bool TryValidateCreateTrigger(string sql, out SqlSchemaViolation violation)
        {
            var match = CreateTriggerRegex.Match(sql ?? string.Empty);
            if (!match.Success)
                return Fail(SqlSchemaViolation.InvalidCreateTrigger, out violation);

            // Order decides the message: an invalid table name is reported before a protected one,
            // and both before any problem with the trigger name. A trigger on the settings table
            // is refused as SystemObject.
            var table = Unquote(match.Groups["table"].Value);
            if (!IsValidIdentifier(table))
                return Fail(SqlSchemaViolation.InvalidName, out violation);
            if (IsProtectedTable(table))
                return Fail(SqlSchemaViolation.SystemObject, out violation);
            return TryValidateDropTrigger(Unquote(match.Groups["name"].Value), out violation);
        }

        public static string FormatViolation(SqlSchemaViolation violation)
        {
            return Loc.Get("SqlAdmin.Schema.Policy." + violation);
        }

        private static bool Validate(string name, bool isSystemObject, out SqlSchemaViolation violation)
        {
            // The name test comes first, so "sqlite_x y" is reported as InvalidName rather than
            // SystemObject.
            if (!IsValidIdentifier(name))
                return Fail(SqlSchemaViolation.InvalidName, out violation);
            if (isSystemObject)
                return Fail(SqlSchemaViolation.SystemObject, out violation);

            // On success the out value is the enum's zero member, InvalidName; it has no meaning
            // when the method returns true.
            violation = default(SqlSchemaViolation);
            return true;
        }

        private static bool Fail(SqlSchemaViolation kind, out SqlSchemaViolation violation)
        {
            violation = kind;
            return false;
        }

        private static bool IsSqliteObject(string name) =>
            name != null && name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase);

        private static bool IsAlertFtsObject(string name) =>
            name != null && name.StartsWith(HardwareReadingTables.AlertsFts, StringComparison.OrdinalIgnoreCase);

        private static bool IsProtectedTable(string table) =>
            IsSqliteObject(table)
            || IsAlertFtsObject(table)
            || string.Equals(table, HardwareReadingTables.Settings, StringComparison.OrdinalIgnoreCase);

        private static string Unquote(string name) =>
            name.Length > 1 && name[0] == '"' && name[name.Length - 1] == '"' ? name.Substring(1, name.Length - 2) : name;
    }
}
