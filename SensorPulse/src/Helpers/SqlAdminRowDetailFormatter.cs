/*
 * Builds the detail view of one SQL Admin result row, where each column value becomes a field with
 * a name, a short summary and the full text. BuildField picks the handling by the value's type.
 * Text that parses as a JSON object or array goes through BuildJsonField, which recurses into
 * child fields; other text and JSON scalars go through the preview rules of BuildTextField.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Turns one results row into the row-detail fields: NULL and byte arrays get a label, JSON
    /// text opens as a tree, and long or multi-line text shows a one-line preview.
    /// </summary>
    internal static class SqlAdminRowDetailFormatter
    {
        /// <summary>
        /// Maximum number of characters in a one-line preview; longer text is cut here and marked
        /// with an ellipsis.
        /// </summary>
        private const int PreviewLength = 120;

        public static SqlAdminRowDetailViewModel Build(DataRowView row, int rowIndex)
        {
            var table = row?.Row?.Table;
            var fields = new List<SqlAdminRowDetailFieldItem>();
            if (table != null)
            {
                foreach (DataColumn column in table.Columns)
                    fields.Add(BuildField(column.ColumnName, row.Row[column]));
            }

            // The row number is shown one-based, so rowIndex 0 becomes 1; a null row gives no
            // fields and a null table name.
            return new SqlAdminRowDetailViewModel(table?.TableName, rowIndex + 1, fields);
        }

        private static SqlAdminRowDetailFieldItem BuildField(string name, object value)
        {
            if (value == null || value == DBNull.Value)
                return new SqlAdminRowDetailFieldItem(name, Loc.Get("SqlAdmin.Detail.Null"), string.Empty, false, null);

            if (value is byte[] bytes)
            {
                // Bytes become hex pairs separated by spaces, e.g. {10, 255} gives "0A FF"; the
                // summary shows only the length.
                var hex = BitConverter.ToString(bytes).Replace("-", " ");
                return new SqlAdminRowDetailFieldItem(name, Loc.Format("SqlAdmin.Detail.ByteArrayPreview", bytes.Length), hex, true, null);
            }

            // Non-text values are formatted in the current culture before the JSON test, so a
            // decimal may show a comma separator in some locales.
            var text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
            if (TryParseJson(text, out var json))
                return BuildJsonField(name, json, text);

            return BuildTextField(name, text);
        }

        private static SqlAdminRowDetailFieldItem BuildTextField(string name, string text)
        {
            bool multiLine = text.IndexOfAny(new[] { '\r', '\n' }) >= 0;
            if (!multiLine && text.Length <= PreviewLength)
                return new SqlAdminRowDetailFieldItem(name, text, text, false, null);

            var firstLine = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            // Example: a 200-character single line shows its first 120 characters plus …, and
            // "abc", a line break, "def" shows "abc …". Leading blank lines are skipped because
            // empty pieces are dropped.
            var preview = firstLine.Length > PreviewLength ? firstLine.Substring(0, PreviewLength) + "…" : firstLine + (multiLine ? " …" : string.Empty);
            return new SqlAdminRowDetailFieldItem(name, preview, text, true, null);
        }

        private static SqlAdminRowDetailFieldItem BuildJsonField(string name, object json, string fullText)
        {
            if (json is IDictionary<string, object> map)
            {
                // Each child's full text is its value serialized back to JSON, or the raw string
                // for a string value, so a nested object shows as compact JSON.
                var children = map.Select(pair => BuildJsonField(pair.Key, pair.Value, Serialize(pair.Value))).ToList();
                return new SqlAdminRowDetailFieldItem(name, Loc.Format("SqlAdmin.Detail.ObjectPreview", map.Count), fullText, true, children);
            }

            if (json is IList list && !(json is string))
            {
                var children = new List<SqlAdminRowDetailFieldItem>();
                for (int i = 0; i < list.Count; i++)
                    children.Add(BuildJsonField(Loc.Format("SqlAdmin.Detail.ArrayItem", i), list[i], Serialize(list[i])));
                return new SqlAdminRowDetailFieldItem(name, Loc.Format("SqlAdmin.Detail.ArrayPreview", list.Count), fullText, true, children);
            }

            if (json == null)
                return new SqlAdminRowDetailFieldItem(name, Loc.Get("SqlAdmin.Detail.Null"), string.Empty, false, null);

            // Scalars are formatted with the invariant culture, so a JSON number 1.5 shows as
            // "1.5" in any locale.
            return BuildTextField(name, Convert.ToString(json, CultureInfo.InvariantCulture));
        }

        private static bool TryParseJson(string text, out object json)
        {
            json = null;
            var trimmed = text.Trim();
            // A cheap bracket test keeps the parser away from ordinary text; only text wrapped in
            // {} or [] is parsed.
            bool looksLikeJson = (trimmed.StartsWith("{", StringComparison.Ordinal) && trimmed.EndsWith("}", StringComparison.Ordinal))
                || (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal));
            if (!looksLikeJson)
                return false;

            try
            {
                json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(trimmed);
                // Only objects and arrays count as JSON here. Malformed text throws and is caught
                // below, so the field stays plain text.
                return json is IDictionary<string, object> || json is IList;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static string Serialize(object value)
        {
            if (value is string s)
                return s;

            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }
    }
}
