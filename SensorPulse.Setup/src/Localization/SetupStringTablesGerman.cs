/*
 * Holds the German setup texts. SetupLoc.Get consults this table first when the current UI
 * culture's two-letter language name is "de"; a key missing here falls back to the English table
 * and then to the key itself. The keys match the English table one for one, and the {0}
 * placeholders sit in the same entries, so SetupLoc.Format fills them the same way in both
 * languages. For instance, Format("Setup.Error.CreateFolder", path) gives the sentence, a line
 * break and then the path.
 */
using System.Collections.Generic;

namespace SensorPulse.Setup.Localization
{
    /// <summary>
    /// Like the English table, this is a Dictionary built once in the type initializer and exposed
    /// read-only. Keys match ordinally and case-sensitively, and because entries are assigned
    /// through the indexer, a repeated key overwrites the earlier text without error. Button labels
    /// such as "Programme" and "Benutzerprogramme" are quoted inside the error and warning texts,
    /// so changing a label here means changing those quotes too. A key added only here still shows
    /// in German, but every other language, whose lookups end in the English table, would show the
    /// bare key instead.
    /// </summary>
    internal static class SetupStringTablesGerman
    {
        /// <summary>
        /// The same keys as the Italian table.
        /// </summary>
        public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>
        {
            ["Setup.WindowTitle"] = "SensorPulse Setup",
            ["Setup.WindowTitle.Offline"] = "SensorPulse Offline-Setup",
            ["Setup.Step.Configure"] = "Installationsoptionen",
            ["Setup.Step.Progress"] = "Installation läuft",
            ["Setup.Step.Complete"] = "Installation abgeschlossen",
            ["Setup.Desc.Welcome.Online"] = "Dieser Assistent installiert SensorPulse auf Ihrem PC – das Anwendungspaket ist in der Setup-Datei enthalten.",
            ["Setup.Desc.Welcome.Offline"] = "Dieser Assistent installiert SensorPulse auf Ihrem PC – das Anwendungspaket ist im Offline-Setup enthalten, eine Internetverbindung ist nicht nötig.",
            ["Setup.Desc.Configure"] = "Wählen Sie den Zielordner und optionale Verknüpfungen. Ohne Administratorrechte ist der Benutzerordner unter %LocalAppData%\\Programs voreingestellt.",
            ["Setup.Desc.Complete.Success"] = "SensorPulse wurde erfolgreich installiert.",
            ["Setup.Welcome.Heading"] = "Willkommen beim SensorPulse-Setup-Assistenten",
            ["Setup.Welcome.Body.Online"] = "Der Assistent entpackt das eingebettete Installationspaket in den gewählten Ordner und legt optional Verknüpfungen im Startmenü und auf dem Desktop an.",
            ["Setup.Welcome.Body.Offline"] = "Der Assistent entpackt das lokale Installationspaket in den gewählten Ordner und legt optional Verknüpfungen im Startmenü und auf dem Desktop an.",
            ["Setup.Welcome.Requirement.Online"] = "Während der Installation ist keine Internetverbindung nötig.",
            ["Setup.Welcome.Requirement.Offline"] = "Keine Internetverbindung nötig.",
            ["Setup.Progress.Hint.Online"] = "Bitte warten – Dateien werden entpackt.",
            ["Setup.Progress.Hint.Offline"] = "Bitte warten – Dateien werden entpackt.",
            ["Setup.PackageInfo"] = "Version {0}",
            ["Setup.PackageSource.Embedded"] = "Eingebettetes Paket: {0}",
            ["Setup.Hint.ProgramFiles"] = "Alle Benutzer (erfordert Administrator): {0}",
            ["Setup.Hint.UserPrograms"] = "Empfohlen ohne Administratorrechte: {0}",
            ["Setup.Btn.Next"] = "Weiter",
            ["Setup.Btn.Install"] = "Installieren",
            ["Setup.Btn.Back"] = "Zurück",
            ["Setup.Btn.Cancel"] = "Abbrechen",
            ["Setup.Btn.Finish"] = "Fertig stellen",
            ["Setup.Btn.Browse"] = "Durchsuchen …",
            ["Setup.Label.InstallFolder"] = "Installationsordner",
            ["Setup.Btn.ProgramFiles"] = "Programme",
            ["Setup.Btn.UserPrograms"] = "Benutzerprogramme",
            ["Setup.Check.StartMenu"] = "Verknüpfung im Startmenü erstellen",
            ["Setup.Check.Desktop"] = "Verknüpfung auf dem Desktop erstellen",
            ["Setup.Check.LaunchAfter"] = "SensorPulse nach der Installation starten",
            ["Setup.Status.Ready"] = "Bereit.",
            ["Setup.Status.PreparingFolder"] = "Installationsordner wird vorbereitet …",
            ["Setup.Status.PreparingPackage"] = "Installationspaket wird vorbereitet …",
            ["Setup.Status.Extracting"] = "Dateien werden entpackt …",
            ["Setup.Status.InstallingPawnIo"] = "PawnIO-Treiber wird im Hintergrund installiert …",
            ["Setup.Status.CreatingShortcuts"] = "Verknüpfungen werden erstellt …",
            ["Setup.Status.Complete"] = "Installation abgeschlossen.",
            ["Setup.Status.Failed"] = "Installation fehlgeschlagen.",
            ["Setup.Error.EmptyFolder"] = "Bitte geben Sie einen Installationsordner an.",
            ["Setup.Error.NoWriteAccess"] = "Keine Schreibberechtigung für den gewählten Ordner.\nWählen Sie \"Benutzerprogramme\" oder starten Sie das Setup per Rechtsklick als Administrator.",
            ["Setup.Warning.NoWriteAccess"] = "Kein Schreibzugriff auf diesen Ordner. Wählen Sie \"Benutzerprogramme\" oder starten Sie das Setup als Administrator.",
            ["Setup.Error.ProgramFilesNeedsAdmin"] = "Die Installation unter \"Programme\" erfordert Administratorrechte.\n\nSetup per Rechtsklick → \"Als Administrator ausführen\" starten oder \"Benutzerprogramme\" wählen.",
            ["Setup.Error.CreateFolder"] = "Der Installationsordner konnte nicht erstellt werden:\n{0}",
            ["Setup.Error.LaunchFailed"] = "SensorPulse wurde installiert, konnte aber nicht gestartet werden:\n{0}",
            ["Setup.Fatal.Title"] = "SensorPulse Setup",
            ["Setup.Fatal.Message"] = "SensorPulse Setup konnte nicht gestartet werden:\n\n{0}",
            ["Setup.FolderPicker.Description"] = "Installationsordner für SensorPulse auswählen",
        };
    }
}
