using System;
using System.Text;
using System.Windows;
using SensorPulse.Helpers;
using SensorPulse.Services;

namespace SensorPulse
{
    /// <summary>
    /// Shows an unexpected error with its technical details (saved locally in the log). With
    /// allowContinue the user may close the dialog and go on; otherwise only Exit is offered.
    /// </summary>
    public partial class ExceptionReportWindow : Window
    {
        public ExceptionReportWindow(Exception exception, string source, Window owner, bool allowContinue)
        {
            InitializeComponent();
            if (owner != null && owner.IsVisible)
                Owner = owner;

            IntroText.Text = Loc.Format("ExceptionReport.SavedLocally.Intro", ApplicationLogger.LogFolder);
            CloseButton.Visibility = allowContinue ? Visibility.Visible : Visibility.Collapsed;
            DetailsBox.Text = BuildDetails(exception, source);
            WindowThemeHelper.Attach(this);
        }

        private static string BuildDetails(Exception exception, string source)
        {
            var draft = new ExceptionReportDraft
            {
                Message = exception?.Message ?? Loc.Get("ExceptionReport.Error.Empty"),
                ExceptionType = exception?.GetType().FullName ?? string.Empty,
                StackTrace = exception?.ToString() ?? string.Empty,
                AppVersion = AppPaths.ApplicationVersion,
                OsVersion = Environment.OSVersion.VersionString,
                Source = source ?? string.Empty,
            };

            // The native formatter is used where SensorPulse.Native.dll is present; else the same
            // fields are written here.
            if (NativeCrashReportInterop.TryFormatDetails(draft, null, out var details) && !string.IsNullOrEmpty(details))
                return details;

            var sb = new StringBuilder();
            sb.AppendLine(Loc.Format("ExceptionReport.Detail.TypeLine", draft.ExceptionType));
            sb.AppendLine(Loc.Get("ExceptionReport.Detail.Message") + ": " + draft.Message);
            sb.AppendLine(Loc.Format("ExceptionReport.Detail.SourceLine", draft.Source));
            sb.AppendLine(Loc.Get("ExceptionReport.Detail.AppVersion") + ": " + draft.AppVersion);
            sb.AppendLine(Loc.Get("ExceptionReport.Detail.OsVersion") + ": " + draft.OsVersion);
            sb.AppendLine();
            sb.AppendLine(Loc.Get("ExceptionReport.Detail.StackTraceHeader"));
            sb.AppendLine(draft.StackTrace);
            return sb.ToString();
        }

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(DetailsBox.Text);
                CopiedText.Text = Loc.Get("ExceptionReport.Copied");
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // The clipboard is held by another program; nothing is copied.
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            Close();
            Application.Current?.Shutdown(1);
        }
    }
}
