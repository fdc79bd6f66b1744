/*
 * Exports every settings row to a JSON file and imports such a file back. Export asks for a target
 * through a save dialog, reads all rows, and writes a document holding a format marker and a list
 * of key/value entries. Import parses the chosen file and rejects any document whose marker
 * differs, then writes each pair through SetSetting. Rows missing from the file stay as they are,
 * so an import overwrites and adds but never deletes. Any exception from the dialogs' file work,
 * parsing or the database ends as an error message box rather than reaching the caller. BuildJson
 * and ParseJson work on strings alone, without dialogs or the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using SensorPulse.Services;

namespace SensorPulse.Helpers;

/// <summary>
/// Exports all settings rows of this installation to a JSON file and imports such a file back,
/// overwriting the rows it holds. Readings, alerts and the licence are not part of it.
/// </summary>
public static class SettingsBackupHelper
{
    /// <summary>
    /// Pairs of description and pattern; the second pair lets the user pick a file with any
    /// extension.
    /// </summary>
    private const string FileFilter = "JSON (*.json)|*.json|All files (*.*)|*.*";

    public static void Export(Window? owner, DatabaseService database)
    {
        // A null database ends Export silently, before any dialog opens.
        if (database == null)
            return;

        var dialog = new SaveFileDialog
        {
            Filter = FileFilter,
            FileName = ExportFileNameHelper.BuildDatedFileName("SensorPulse-Settings", "json"),
        };
        // ShowDialog returns bool?, so comparing with true treats both false (cancel) and null as
        // no choice.
        if (dialog.ShowDialog(owner) != true)
            return;

        try
        {
            // new UTF8Encoding(false) writes the text without a byte order mark.
            File.WriteAllText(dialog.FileName, BuildJson(ReadAllSettings(database)), new UTF8Encoding(false));
            ShowMessage(owner, Loc.Get("SettingsBackup.Export.Success"), ThemedDialogMode.Information);
        }
        catch (Exception ex)
        {
            // Errors use the Ok mode and success uses Information, so the two outcomes look
            // different.
            ShowMessage(owner, Loc.Format("SettingsBackup.Error", ex.Message), ThemedDialogMode.Ok);
        }
    }

    /// <summary>True when a file was imported; false when cancelled or on error.</summary>
    public static bool Import(Window? owner, DatabaseService database, bool showResult)
    {
        // A null database gives the same false as a cancelled dialog, with no message.
        if (database == null)
            return false;

        // CheckFileExists makes the dialog itself refuse the name of a file that does not exist.
        var dialog = new OpenFileDialog { Filter = FileFilter, CheckFileExists = true };
        if (dialog.ShowDialog(owner) != true)
            return false;

        try
        {
            // The whole file is parsed before the first write, so a malformed file throws here and
            // no setting is changed; an exception from SetSetting stops the loop with the keys
            // already written kept.
            var settings = ParseJson(File.ReadAllText(dialog.FileName, Encoding.UTF8));
            foreach (var pair in settings)
                database.SetSetting(pair.Key, pair.Value);

            // With showResult false the success box is skipped, but errors are still shown.
            if (showResult)
                ShowMessage(owner, Loc.Format("SettingsBackup.Import.Success", settings.Count), ThemedDialogMode.Information);
            // True also when the file held no entries and nothing was written.
            return true;
        }
        catch (Exception ex)
        {
            ShowMessage(owner, Loc.Format("SettingsBackup.Error", ex.Message), ThemedDialogMode.Ok);
            return false;
        }
    }

    /// <summary>"%" is the LIKE pattern for any key, so every settings row is read.</summary>
    private static Dictionary<string, string> ReadAllSettings(DatabaseService database) =>
        database.GetSettingsWithPrefix("%");

    /// <summary>
    /// Format is never set here, so it keeps its initializer value; DataMember Order puts "format"
    /// before "settings", e.g.
    /// {"format":"SensorPulse.Settings","settings":[{"key":"a","value":"1"}]}.
    /// </summary>
    internal static string BuildJson(IDictionary<string, string> settings)
    {
        var document = new BackupDocument { Settings = new List<BackupEntry>() };
        foreach (var pair in settings)
            document.Settings.Add(new BackupEntry { Key = pair.Key, Value = pair.Value });

        using var stream = new MemoryStream();
        new DataContractJsonSerializer(typeof(BackupDocument)).WriteObject(stream, document);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Throws on a file that is not a settings backup.</summary>
    internal static Dictionary<string, string> ParseJson(string json)
    {
        // A null json is treated as empty text.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty));
        // The serializer builds objects without running constructors or initializers, so a file
        // lacking "format" leaves Format null and is rejected below.
        var document = new DataContractJsonSerializer(typeof(BackupDocument)).ReadObject(stream) as BackupDocument;
        // The marker must match exactly, case included; a missing settings array is rejected the
        // same way.
        if (document?.Settings == null || !string.Equals(document.Format, BackupDocument.FormatName, StringComparison.Ordinal))
            throw new InvalidDataException("Not a SensorPulse settings backup.");

        // Ordinal keys, so names differing only in case stay separate entries.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in document.Settings)
        {
            // Entries with a null or empty key are dropped; for a repeated key the last entry
            // wins, and a missing value becomes "". For example,
            // [{"key":"a","value":"1"},{"key":"a"}] gives a = "".
            if (!string.IsNullOrEmpty(entry?.Key))
                result[entry.Key] = entry.Value ?? string.Empty;
        }

        // The count Import reports is this dictionary's size, after skips and duplicates.
        return result;
    }

    private static void ShowMessage(Window? owner, string message, ThemedDialogMode mode) =>
        ThemedDialogHelper.ShowOk(owner, Loc.Get("SettingsBackup.Title"), message, mode);

    /// <summary>
    /// Only DataMember properties are serialized, under the lower-case JSON names given.
    /// </summary>
    [DataContract]
    private sealed class BackupDocument
    {
        /// <summary>
        /// Written into every export and required by ParseJson.
        /// </summary>
        public const string FormatName = "SensorPulse.Settings";

        [DataMember(Name = "format", Order = 0)]
        public string Format { get; set; } = FormatName;

        [DataMember(Name = "settings", Order = 1)]
        public List<BackupEntry> Settings { get; set; }
    }

    /// <summary>
    /// One settings row: its key and its text value.
    /// </summary>
    [DataContract]
    private sealed class BackupEntry
    {
        [DataMember(Name = "key", Order = 0)]
        public string Key { get; set; }

        [DataMember(Name = "value", Order = 1)]
        public string Value { get; set; }
    }
}
