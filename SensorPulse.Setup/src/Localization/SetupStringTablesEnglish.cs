/*
 * Holds the English setup texts as a key-to-text table. SetupLoc reads it when a lookup misses in
 * the current language's table, or directly when the UI language is neither German nor Italian.
 * SetupLoc.Get returns the text, and SetupLoc.Format fills placeholders such as {0} with
 * string.Format under the current culture. For example, Format("Setup.Fatal.Message", "Access
 * denied") yields the heading sentence, a blank line and "Access denied", because each "\n" in the
 * literals is a real line break. A key missing both here and in the current table comes back
 * unchanged as the text itself.
 */
using System.Collections.Generic;

namespace SensorPulse.Setup.Localization
{
    /// <summary>
    /// The dictionary is built once in the type initializer and handed out as IReadOnlyDictionary.
    /// Its default comparer is ordinal and case-sensitive, so a key must match the caller's string
    /// exactly. The initializer assigns through the indexer, so a repeated key silently keeps the
    /// last text instead of throwing. Keys ending in Online and Offline come in pairs. In
    /// "%LocalAppData%\\Programs" the doubled backslash is the C# escape for one backslash, and the
    /// variable name is shown literally, not expanded. A literal brace in a text that gets
    /// arguments makes string.Format fail, and Format then returns the raw text.
    /// </summary>
    internal static class SetupStringTablesEnglish
    {
        /// <summary>
        /// The same keys as the Italian table. English is also the fallback for a key that another
        /// table lacks.
        /// </summary>
        public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>
        {
            ["Setup.WindowTitle"] = "SensorPulse Setup",
            ["Setup.WindowTitle.Offline"] = "SensorPulse Offline Setup",
            ["Setup.Step.Configure"] = "Installation options",
            ["Setup.Step.Progress"] = "Installing",
            ["Setup.Step.Complete"] = "Installation complete",
            ["Setup.Desc.Welcome.Online"] = "This wizard installs SensorPulse on your PC – the application package is included in the setup file.",
            ["Setup.Desc.Welcome.Offline"] = "This wizard installs SensorPulse on your PC – the application package is included in the offline setup, no internet connection required.",
            ["Setup.Desc.Configure"] = "Choose the destination folder and optional shortcuts. Without administrator rights the default is the user folder in %LocalAppData%\\Programs.",
            ["Setup.Desc.Complete.Success"] = "SensorPulse was installed successfully.",
            ["Setup.Welcome.Heading"] = "Welcome to the SensorPulse setup wizard",
            ["Setup.Welcome.Body.Online"] = "The wizard extracts the embedded installation package into the chosen folder and optionally creates shortcuts in the Start menu and on the desktop.",
            ["Setup.Welcome.Body.Offline"] = "The wizard extracts the local installation package into the chosen folder and optionally creates shortcuts in the Start menu and on the desktop.",
            ["Setup.Welcome.Requirement.Online"] = "No internet connection needed during installation.",
            ["Setup.Welcome.Requirement.Offline"] = "No internet connection needed.",
            ["Setup.Progress.Hint.Online"] = "Please wait – files are being extracted.",
            ["Setup.Progress.Hint.Offline"] = "Please wait – files are being extracted.",
            ["Setup.PackageInfo"] = "Version {0}",
            ["Setup.PackageSource.Embedded"] = "Embedded package: {0}",
            ["Setup.Hint.ProgramFiles"] = "All users (requires administrator): {0}",
            ["Setup.Hint.UserPrograms"] = "Recommended without administrator rights: {0}",
            ["Setup.Btn.Next"] = "Next",
            ["Setup.Btn.Install"] = "Install",
            ["Setup.Btn.Back"] = "Back",
            ["Setup.Btn.Cancel"] = "Cancel",
            ["Setup.Btn.Finish"] = "Finish",
            ["Setup.Btn.Browse"] = "Browse …",
            ["Setup.Label.InstallFolder"] = "Installation folder",
            ["Setup.Btn.ProgramFiles"] = "Program Files",
            ["Setup.Btn.UserPrograms"] = "User programs",
            ["Setup.Check.StartMenu"] = "Create Start menu shortcut",
            ["Setup.Check.Desktop"] = "Create desktop shortcut",
            ["Setup.Check.LaunchAfter"] = "Start SensorPulse after installation",
            ["Setup.Status.Ready"] = "Ready.",
            ["Setup.Status.PreparingFolder"] = "Preparing installation folder …",
            ["Setup.Status.PreparingPackage"] = "Preparing installation package …",
            ["Setup.Status.Extracting"] = "Extracting files …",
            ["Setup.Status.InstallingPawnIo"] = "Installing the PawnIO driver silently …",
            ["Setup.Status.CreatingShortcuts"] = "Creating shortcuts …",
            ["Setup.Status.Complete"] = "Installation complete.",
            ["Setup.Status.Failed"] = "Installation failed.",
            ["Setup.Error.EmptyFolder"] = "Please specify an installation folder.",
            ["Setup.Error.NoWriteAccess"] = "No write permission for the selected folder.\nChoose \"User programs\" or right-click the setup and run it as administrator.",
            ["Setup.Warning.NoWriteAccess"] = "No write access to this folder. Choose \"User programs\" or start the setup as administrator.",
            ["Setup.Error.ProgramFilesNeedsAdmin"] = "Installing to Program Files requires administrator rights.\n\nRight-click the setup → \"Run as administrator\", or choose \"User programs\".",
            ["Setup.Error.CreateFolder"] = "The installation folder could not be created:\n{0}",
            ["Setup.Error.LaunchFailed"] = "SensorPulse was installed but could not be started:\n{0}",
            ["Setup.Fatal.Title"] = "SensorPulse Setup",
            ["Setup.Fatal.Message"] = "SensorPulse Setup could not be started:\n\n{0}",
            ["Setup.FolderPicker.Description"] = "Choose the installation folder for SensorPulse",
        };
    }
}
