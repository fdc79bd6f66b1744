/*
 * Wraps one InstalledAppEntry for display: its data is copied once in the constructor and stays
 * fixed, while the category name, the disk size bar value and the localized labels can change.
 * Labels such as TypeLabel are computed from Loc on each read, so RefreshLocalizedText raises
 * their change notices when the language switches.
 */
using System;
using System.Globalization;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    public sealed class InstalledAppViewModel : ObservableObject
    {
        private string _categoryDisplayName;
        private double? _diskSizeBarPercent;

        public InstalledAppViewModel(InstalledAppEntry entry, string categoryDisplayName)
        {
            Name = entry.Name;
            LaunchPath = entry.LaunchPath;
            IsGame = entry.IsGame;
            SourceKind = entry.SourceKind;
            // A null category name is stored as an empty string, here and in RefreshLocalizedText,
            // so bindings do not get null from this property.
            _categoryDisplayName = categoryDisplayName ?? string.Empty;
            Publisher = entry.Publisher;
            Version = entry.Version;
            InstallDate = entry.InstallDate;
            DiskBytes = entry.DiskBytes;
        }

        public string Name { get; }

        public string LaunchPath { get; }

        public bool IsGame { get; }

        public InstalledAppSourceKind SourceKind { get; }

        public string CategoryDisplayName
        {
            get => _categoryDisplayName;
            private set => SetProperty(ref _categoryDisplayName, value);
        }

        public string Publisher { get; }

        public string Version { get; }

        public DateTime? InstallDate { get; }

        public long? DiskBytes { get; }

        public string TypeLabel => IsGame ? Loc.Get("Main.Programs.Type.Game") : Loc.Get("Main.Programs.Type.Program");

        public string SourceKindLabel =>
            SourceKind == InstalledAppSourceKind.App
                ? Loc.Get("Main.Programs.SourceKind.App")
                : Loc.Get("Main.Programs.SourceKind.Program");

        /// <summary>
        /// "d" is the current culture's short date pattern; a missing date shows the localized
        /// unknown text.
        /// </summary>
        public string DisplayInstallDate =>
            InstallDate.HasValue
                ? InstallDate.Value.ToString("d", CultureInfo.CurrentCulture)
                : Loc.Get("Main.Programs.InstallDate.Unknown");

        public string DisplayDiskSize => DiskSizeFormatter.Format(DiskBytes);

        public double? DiskSizeBarPercent
        {
            get => _diskSizeBarPercent;
            private set => SetProperty(ref _diskSizeBarPercent, value);
        }

        /// <summary>
        /// Internal so only code in this assembly can set the bar value, which raises a change
        /// notice when it differs.
        /// </summary>
        internal void SetDiskSizeBarPercent(double? percent) => DiskSizeBarPercent = percent;

        internal void RefreshLocalizedText(string categoryDisplayName)
        {
            CategoryDisplayName = categoryDisplayName ?? string.Empty;
            // These three have no backing field, so their notices must be raised by hand to make
            // the view read them again.
            OnPropertyChanged(nameof(TypeLabel));
            OnPropertyChanged(nameof(SourceKindLabel));
            OnPropertyChanged(nameof(DisplayInstallDate));
        }
    }
}
