/*
 * Holds read-only data for showing one table row's details: each field item has a name, preview,
 * full text and child items that can nest into a tree, and the row view model wraps that field
 * list with a title and summary built once when it is created. Null arguments become empty strings
 * or empty lists.
 */
using System.Collections.Generic;

namespace SensorPulse.ViewModels
{
    public sealed class SqlAdminRowDetailFieldItem
    {
        public SqlAdminRowDetailFieldItem(string name, string preview, string fullText, bool isExpandable, IReadOnlyList<SqlAdminRowDetailFieldItem> children)
        {
            Name = name ?? string.Empty;
            Preview = preview ?? string.Empty;
            FullText = fullText ?? string.Empty;
            IsExpandable = isExpandable;
            Children = children ?? new SqlAdminRowDetailFieldItem[0];
        }

        public string Name { get; }
        public string Preview { get; }
        public string FullText { get; }
        /// <summary>
        /// Set on its own from the children list, so an item can be expandable while HasChildren is
        /// false.
        /// </summary>
        public bool IsExpandable { get; }
        public bool HasChildren => Children != null && Children.Count > 0;
        public IReadOnlyList<SqlAdminRowDetailFieldItem> Children { get; }
    }

    public sealed class SqlAdminRowDetailViewModel : ObservableObject
    {
        public SqlAdminRowDetailViewModel(string tableName, int rowNumber, IReadOnlyList<SqlAdminRowDetailFieldItem> fields)
        {
            TableName = tableName ?? string.Empty;
            RowNumber = rowNumber;
            Fields = fields ?? new SqlAdminRowDetailFieldItem[0];
            Title = SensorPulse.Helpers.Loc.Format("SqlAdmin.Detail.Title", rowNumber);
            // Whitespace-only names such as "  " pick the row-index-only text, though TableName
            // keeps them unchanged.
            Summary = string.IsNullOrWhiteSpace(tableName)
                ? SensorPulse.Helpers.Loc.Format("SqlAdmin.Detail.RowIndex", rowNumber)
                : SensorPulse.Helpers.Loc.Format("SqlAdmin.Detail.RowSummary", rowNumber, tableName);
        }

        public string Title { get; }
        public string Summary { get; }
        public string TableName { get; }
        public int RowNumber { get; }
        public IReadOnlyList<SqlAdminRowDetailFieldItem> Fields { get; }
    }
}
