/*
 * Represents one named category of installed programs with its own app list, translating the
 * built-in keys Games, Apps and General into localized names and showing any other key unchanged.
 */
using System;
using System.Collections.ObjectModel;
using SensorPulse.Helpers;

namespace SensorPulse.ViewModels
{
    public sealed class InstalledAppCategoryViewModel : ObservableObject
    {
        private string _displayName;

        public InstalledAppCategoryViewModel(string categoryKey)
        {
            CategoryKey = categoryKey;
            _displayName = ResolveDisplayName(categoryKey);
            Apps = new ObservableCollection<InstalledAppViewModel>();
        }

        public string CategoryKey { get; }

        public string DisplayName
        {
            get => _displayName;
            private set => SetProperty(ref _displayName, value);
        }

        /// <summary>
        /// Called after a language change; DisplayName raises its change notice only when the
        /// resolved text differs.
        /// </summary>
        internal void RefreshLocalizedDisplayName() => DisplayName = ResolveDisplayName(CategoryKey);

        /// <summary>
        /// Created empty in the constructor and get-only, so the same collection instance stays
        /// bound for the object's lifetime.
        /// </summary>
        public ObservableCollection<InstalledAppViewModel> Apps { get; }

        private static string ResolveDisplayName(string categoryKey)
        {
            // Keys are compared ignoring case, so "games" and "GAMES" both get the localized Games
            // name.
            if (string.Equals(categoryKey, "Games", StringComparison.OrdinalIgnoreCase))
            {
                return Loc.Get("Main.Programs.Category.Games");
            }

            if (string.Equals(categoryKey, "Apps", StringComparison.OrdinalIgnoreCase))
            {
                return Loc.Get("Main.Programs.Category.Apps");
            }

            if (string.Equals(categoryKey, "General", StringComparison.OrdinalIgnoreCase))
            {
                return Loc.Get("Main.Programs.Category.General");
            }

            return categoryKey;
        }
    }
}
