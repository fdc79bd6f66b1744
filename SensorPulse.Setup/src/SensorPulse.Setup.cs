using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SensorPulse.Setup.Services;
using WinForms = System.Windows.Forms;

namespace SensorPulse.Setup.Localization
{
    internal enum SetupLanguage
    {
        German,
        English,
        Italian,
    }
}

namespace SensorPulse.Setup.Localization
{
    internal static class SetupStringTablesItalian
    {
        /// <summary>
        /// Keys must match the keys looked up in the view model. {0} placeholders are filled
        /// through SetupLoc.Format.
        /// </summary>
        public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>
        {
            ["Setup.WindowTitle"] = "SensorPulse Setup",
            ["Setup.WindowTitle.Offline"] = "SensorPulse Setup offline",
            ["Setup.Step.Configure"] = "Opzioni di installazione",
            ["Setup.Step.Progress"] = "Installazione in corso",
            ["Setup.Step.Complete"] = "Installazione completata",
            ["Setup.Desc.Welcome.Online"] = "Questa procedura guidata installa SensorPulse sul PC – il pacchetto applicazione è incluso nel file di setup.",
            ["Setup.Desc.Welcome.Offline"] = "Questa procedura guidata installa SensorPulse sul PC – il pacchetto applicazione è incluso nel setup offline, senza connessione Internet.",
            ["Setup.Desc.Configure"] = "Scegli la cartella di destinazione e i collegamenti opzionali. Senza diritti di amministratore l'impostazione predefinita è la cartella utente in %LocalAppData%\\Programs.",
            ["Setup.Desc.Complete.Success"] = "SensorPulse è stato installato correttamente.",
            ["Setup.Welcome.Heading"] = "Benvenuto nella procedura guidata di installazione di SensorPulse",
            ["Setup.Welcome.Body.Online"] = "La procedura guidata estrae il pacchetto di installazione incorporato nella cartella scelta e crea facoltativamente collegamenti nel menu Start e sul desktop.",
            ["Setup.Welcome.Body.Offline"] = "La procedura guidata estrae il pacchetto di installazione locale nella cartella scelta e crea facoltativamente collegamenti nel menu Start e sul desktop.",
            ["Setup.Welcome.Requirement.Online"] = "Nessuna connessione Internet necessaria durante l'installazione.",
            ["Setup.Welcome.Requirement.Offline"] = "Nessuna connessione Internet necessaria.",
            ["Setup.Progress.Hint.Online"] = "Attendere – i file vengono estratti.",
            ["Setup.Progress.Hint.Offline"] = "Attendere – i file vengono estratti.",
            ["Setup.PackageInfo"] = "Versione {0}",
            ["Setup.PackageSource.Embedded"] = "Pacchetto incorporato: {0}",
            ["Setup.Hint.ProgramFiles"] = "Tutti gli utenti (richiede amministratore): {0}",
            ["Setup.Hint.UserPrograms"] = "Consigliato senza diritti di amministratore: {0}",
            ["Setup.Btn.Next"] = "Avanti",
            ["Setup.Btn.Install"] = "Installa",
            ["Setup.Btn.Back"] = "Indietro",
            ["Setup.Btn.Cancel"] = "Annulla",
            ["Setup.Btn.Finish"] = "Fine",
            ["Setup.Btn.Browse"] = "Sfoglia …",
            ["Setup.Label.InstallFolder"] = "Cartella di installazione",
            ["Setup.Btn.ProgramFiles"] = "Program Files",
            ["Setup.Btn.UserPrograms"] = "Programmi utente",
            ["Setup.Check.StartMenu"] = "Crea collegamento nel menu Start",
            ["Setup.Check.Desktop"] = "Crea collegamento sul desktop",
            ["Setup.Check.LaunchAfter"] = "Avvia SensorPulse dopo l'installazione",
            ["Setup.Status.Ready"] = "Pronto.",
            ["Setup.Status.PreparingFolder"] = "Preparazione cartella di installazione …",
            ["Setup.Status.PreparingPackage"] = "Preparazione pacchetto di installazione …",
            ["Setup.Status.Extracting"] = "Estrazione file …",
            ["Setup.Status.InstallingPawnIo"] = "Installazione silenziosa del driver PawnIO …",
            ["Setup.Status.CreatingShortcuts"] = "Creazione collegamenti …",
            ["Setup.Status.Complete"] = "Installazione completata.",
            ["Setup.Status.Failed"] = "Installazione non riuscita.",
            ["Setup.Error.EmptyFolder"] = "Specificare una cartella di installazione.",
            ["Setup.Error.NoWriteAccess"] = "Nessun permesso di scrittura per la cartella selezionata.\nScegliere \"Programmi utente\" o avviare il setup con clic destro come amministratore.",
            ["Setup.Warning.NoWriteAccess"] = "Nessun accesso in scrittura a questa cartella. Scegliere \"Programmi utente\" o avviare il setup come amministratore.",
            ["Setup.Error.ProgramFilesNeedsAdmin"] = "L'installazione in Program Files richiede diritti di amministratore.\n\nAvviare il setup con clic destro → \"Esegui come amministratore\", oppure scegliere \"Programmi utente\".",
            ["Setup.Error.CreateFolder"] = "Impossibile creare la cartella di installazione:\n{0}",
            ["Setup.Error.LaunchFailed"] = "SensorPulse è stato installato ma non è stato possibile avviarlo:\n{0}",
            ["Setup.Fatal.Title"] = "SensorPulse Setup",
            ["Setup.Fatal.Message"] = "Impossibile avviare SensorPulse Setup:\n\n{0}",
            ["Setup.FolderPicker.Description"] = "Scegli la cartella di installazione per SensorPulse",
        };
    }
}

namespace SensorPulse.Setup.ViewModels
{
    internal abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged. Callers rely on this to
        /// skip their dependent notifications.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    internal sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Change notification is routed through CommandManager.RequerySuggested. State changes
        /// that don't come from user input therefore need CommandManager.InvalidateRequerySuggested
        /// before bound buttons update.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke() ?? true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}

namespace SensorPulse.Setup.ViewModels
{
    internal enum SetupWizardStep
    {
        Welcome,
        Configure,
        Progress,
        Complete,
    }
}

namespace SensorPulse.Setup.Services
{
    internal enum SetupMode
    {
        Online,
        Offline,
    }

    internal static class InstallPackageInfo
    {
        public const string Version = "1.6.0";
        public const string PayloadFileName = "SensorPulse.Payload.zip";
        public const string EmbeddedPackageLabel = "SensorPulse";
    }
}

namespace SensorPulse.Setup.Services
{
    internal interface IPackageSource
    {
        string DisplayName { get; }

        Task<string> PreparePackageAsync(
            string targetZipPath,
            IProgress<double> progress,
            CancellationToken cancellationToken);
    }
}

namespace SensorPulse.Setup.ViewModels
{
    internal sealed class SetupWizardViewModel : ObservableObject, IDisposable
    {
        private readonly SetupMode _mode;
        private readonly IPackageSource _packageSource;

        private SetupWizardStep _currentStep;
        private string _installFolder;
        private bool _isBusy;
        private double _progress;
        private string _statusText;
        private string _errorMessage;
        private string _installedExecutablePath;
        private bool _createDesktopShortcut = true;
        private bool _createStartMenuShortcut = true;
        private bool _launchAfterInstall = true;

        public SetupWizardViewModel(SetupMode mode)
        {
            _mode = mode;
            _packageSource = CreatePackageSource(mode);
            _installFolder = Helpers.InstallPaths.GetRecommendedDefault();
            _statusText = Localization.SetupLoc.Get("Setup.Status.Ready");

            NextCommand = new RelayCommand(Next, CanGoNext);
            BackCommand = new RelayCommand(Back, CanGoBack);
            CancelCommand = new RelayCommand(Cancel, () => !IsBusy);
            BrowseInstallFolderCommand = new RelayCommand(BrowseInstallFolder, () => !IsBusy);
            FinishCommand = new RelayCommand(Finish, () => CurrentStep == SetupWizardStep.Complete && !IsBusy);
            UseProgramFilesCommand = new RelayCommand(UseProgramFiles, () => !IsBusy);
            UseUserProgramsCommand = new RelayCommand(() => { InstallFolder = Helpers.InstallPaths.DefaultUserProgramsPath; }, () => !IsBusy);
        }

        public bool IsOfflineMode => _mode == SetupMode.Offline;

        public string WindowTitle => IsOfflineMode
            ? Localization.SetupLoc.Get("Setup.WindowTitle.Offline")
            : Localization.SetupLoc.Get("Setup.WindowTitle");

        public SetupWizardStep CurrentStep
        {
            get => _currentStep;
            private set
            {
                // These computed properties have no backing fields of their own. They are raised
                // only when the step actually changes.
                if (!SetProperty(ref _currentStep, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsWelcomeStep));
                OnPropertyChanged(nameof(IsConfigureStep));
                OnPropertyChanged(nameof(IsProgressStep));
                OnPropertyChanged(nameof(IsCompleteStep));
                OnPropertyChanged(nameof(StepTitle));
                OnPropertyChanged(nameof(StepDescription));
                OnPropertyChanged(nameof(NextButtonText));
                OnPropertyChanged(nameof(ShowBackButton));
                OnPropertyChanged(nameof(ShowNextButton));
                OnPropertyChanged(nameof(ShowFinishButton));
            }
        }

        public bool IsWelcomeStep => CurrentStep == SetupWizardStep.Welcome;

        public bool IsConfigureStep => CurrentStep == SetupWizardStep.Configure;

        public bool IsProgressStep => CurrentStep == SetupWizardStep.Progress;

        public bool IsCompleteStep => CurrentStep == SetupWizardStep.Complete;

        public string StepTitle => CurrentStep switch
        {
            SetupWizardStep.Welcome => WindowTitle,
            SetupWizardStep.Configure => Localization.SetupLoc.Get("Setup.Step.Configure"),
            SetupWizardStep.Progress => Localization.SetupLoc.Get("Setup.Step.Progress"),
            SetupWizardStep.Complete => Localization.SetupLoc.Get("Setup.Step.Complete"),
            _ => WindowTitle,
        };

        public string StepDescription => CurrentStep switch
        {
            SetupWizardStep.Welcome => IsOfflineMode
                ? Localization.SetupLoc.Get("Setup.Desc.Welcome.Offline")
                : Localization.SetupLoc.Get("Setup.Desc.Welcome.Online"),
            SetupWizardStep.Configure => Localization.SetupLoc.Get("Setup.Desc.Configure"),
            SetupWizardStep.Progress => StatusText,
            SetupWizardStep.Complete => !string.IsNullOrWhiteSpace(ErrorMessage)
                ? ErrorMessage
                : Localization.SetupLoc.Get("Setup.Desc.Complete.Success"),
            _ => string.Empty,
        };

        public string WelcomeBodyText => IsOfflineMode
            ? Localization.SetupLoc.Get("Setup.Welcome.Body.Offline")
            : Localization.SetupLoc.Get("Setup.Welcome.Body.Online");

        public string WelcomeRequirementText => IsOfflineMode
            ? Localization.SetupLoc.Get("Setup.Welcome.Requirement.Offline")
            : Localization.SetupLoc.Get("Setup.Welcome.Requirement.Online");

        public string ProgressHintText => IsOfflineMode
            ? Localization.SetupLoc.Get("Setup.Progress.Hint.Offline")
            : Localization.SetupLoc.Get("Setup.Progress.Hint.Online");

        public string InstallFolder
        {
            get => _installFolder;
            set
            {
                if (!SetProperty(ref _installFolder, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(InstallFolderAccessWarning));
                OnPropertyChanged(nameof(CanInstallToCurrentFolder));
                OnPropertyChanged(nameof(ShowInstallFolderWarning));
                // CanGoNext depends on the folder's write access. Without this call, WPF would
                // only re-query the Next button on the next input event.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsRunningElevated => Helpers.InstallPaths.IsRunningElevated();

        /// <summary>
        /// Each read calls the write-access check again, so the result follows the current state of
        /// the file system.
        /// </summary>
        public bool CanInstallToCurrentFolder =>
            !string.IsNullOrWhiteSpace(InstallFolder) && Helpers.InstallPaths.CanWriteToFolder(InstallFolder);

        /// <summary>
        /// An empty folder shows no warning, even though Next stays disabled for it.
        /// </summary>
        public bool ShowInstallFolderWarning =>
            !string.IsNullOrWhiteSpace(InstallFolder) && !CanInstallToCurrentFolder;

        public string InstallFolderAccessWarning => ShowInstallFolderWarning
            ? Localization.SetupLoc.Get("Setup.Warning.NoWriteAccess")
            : null;

        public bool CreateDesktopShortcut
        {
            get => _createDesktopShortcut;
            set => SetProperty(ref _createDesktopShortcut, value);
        }

        public bool CreateStartMenuShortcut
        {
            get => _createStartMenuShortcut;
            set => SetProperty(ref _createStartMenuShortcut, value);
        }

        public bool LaunchAfterInstall
        {
            get => _launchAfterInstall;
            set => SetProperty(ref _launchAfterInstall, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Command availability depends on IsBusy, so commands are re-queried only when the
                // value really flips.
                if (SetProperty(ref _isBusy, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public double Progress
        {
            get => _progress;
            private set => SetProperty(ref _progress, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set
            {
                // On the Progress step StepDescription mirrors StatusText, so it has to be raised
                // as well.
                if (SetProperty(ref _statusText, value))
                {
                    OnPropertyChanged(nameof(StepDescription));
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                // On the Complete step StepDescription shows this error when one is set, so it has
                // to be raised as well.
                if (SetProperty(ref _errorMessage, value))
                {
                    OnPropertyChanged(nameof(StepDescription));
                }
            }
        }

        public string PackageInfoText => Localization.SetupLoc.Format("Setup.PackageInfo", InstallPackageInfo.Version);

        public string PackageSourceText => Localization.SetupLoc.Format("Setup.PackageSource.Embedded", InstallPackageInfo.EmbeddedPackageLabel);

        public string DefaultProgramFilesHint => Localization.SetupLoc.Format(
            "Setup.Hint.ProgramFiles",
            Helpers.InstallPaths.DefaultProgramFilesPath);

        public string DefaultUserProgramsHint => Localization.SetupLoc.Format(
            "Setup.Hint.UserPrograms",
            Helpers.InstallPaths.DefaultUserProgramsPath);

        public string NextButtonText => CurrentStep == SetupWizardStep.Configure
            ? Localization.SetupLoc.Get("Setup.Btn.Install")
            : Localization.SetupLoc.Get("Setup.Btn.Next");

        public bool ShowBackButton => CurrentStep == SetupWizardStep.Configure && !IsBusy;

        public bool ShowNextButton => CurrentStep != SetupWizardStep.Complete && CurrentStep != SetupWizardStep.Progress;

        public bool ShowFinishButton => CurrentStep == SetupWizardStep.Complete;

        public ICommand NextCommand { get; }

        public ICommand BackCommand { get; }

        public ICommand CancelCommand { get; }

        public ICommand BrowseInstallFolderCommand { get; }

        public ICommand FinishCommand { get; }

        public ICommand UseProgramFilesCommand { get; }

        public ICommand UseUserProgramsCommand { get; }

        private static IPackageSource CreatePackageSource(SetupMode mode)
        {
            return new EmbeddedPackageSource();
        }

        /// <summary>
        /// Only Welcome and Configure can move forward, and Configure requires a folder that can be
        /// written to.
        /// </summary>
        private bool CanGoNext()
        {
            if (IsBusy)
            {
                return false;
            }

            return CurrentStep switch
            {
                SetupWizardStep.Configure => CanInstallToCurrentFolder,
                SetupWizardStep.Welcome => true,
                _ => false,
            };
        }

        private bool CanGoBack()
        {
            return CurrentStep == SetupWizardStep.Configure && !IsBusy;
        }

        private void Next()
        {
            switch (CurrentStep)
            {
                case SetupWizardStep.Welcome:
                    CurrentStep = SetupWizardStep.Configure;
                    break;
                case SetupWizardStep.Configure:
                    RunInstallAsync();
                    break;
            }
        }

        private void Back()
        {
            CurrentStep = SetupWizardStep.Welcome;
        }

        private void Cancel()
        {
            // This repeats the command's CanExecute condition, so shutdown never happens in the
            // middle of an install.
            if (!IsBusy)
            {
                Application.Current.Shutdown();
            }
        }

        private void UseProgramFiles()
        {
            // Without elevation the folder stays unchanged and only an informational message is
            // shown.
            if (!Helpers.InstallPaths.IsRunningElevated())
            {
                MessageBox.Show(
                    Localization.SetupLoc.Get("Setup.Error.ProgramFilesNeedsAdmin"),
                    WindowTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            InstallFolder = Helpers.InstallPaths.DefaultProgramFilesPath;
        }

        private void BrowseInstallFolder()
        {
            var selected = Helpers.FolderPicker.PickInstallFolder(InstallFolder);
            // An empty result keeps the current folder.
            if (!string.IsNullOrWhiteSpace(selected))
            {
                InstallFolder = selected;
            }
        }

        private void Finish()
        {
            // A launch is attempted only when it was requested, an executable path was recorded
            // and the file still exists.
            if (LaunchAfterInstall
                && !string.IsNullOrWhiteSpace(_installedExecutablePath)
                && File.Exists(_installedExecutablePath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = _installedExecutablePath,
                        WorkingDirectory = Path.GetDirectoryName(_installedExecutablePath),
                        UseShellExecute = true,
                    });
                }
                catch (Exception ex)
                {
                    // A failed launch only shows a warning, and the shutdown below still happens.
                    MessageBox.Show(
                        Localization.SetupLoc.Format("Setup.Error.LaunchFailed", ex.Message),
                        WindowTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }

            Application.Current.Shutdown();
        }

        private async Task RunInstallAsync()
        {
            // ErrorMessage is cleared before the step changes, so a retry never shows a stale
            // error in StepDescription. IsBusy is set right after the step changes, which disables
            // every command while the install runs.
            ErrorMessage = null;
            CurrentStep = SetupWizardStep.Progress;
            IsBusy = true;
            Progress = 0;
            StatusText = Localization.SetupLoc.Get("Setup.Status.PreparingFolder");

            // The folder is trimmed before use, and one made only of whitespace fails here with
            // the empty-folder message.
            var installFolder = InstallFolder?.Trim();
            if (string.IsNullOrWhiteSpace(installFolder))
            {
                Fail(Localization.SetupLoc.Get("Setup.Error.EmptyFolder"));
                return;
            }

            // The archive lives at a fixed location under the temp folder, so the finally block
            // can find it and delete it again.
            var tempZipPath = Path.Combine(
                Path.GetTempPath(),
                "SensorPulse.Setup",
                InstallPackageInfo.PayloadFileName);

            try
            {
                // CreateDirectory does nothing when the folder already exists. An access-denied
                // error is turned into the write-permission hint; any other error shows its own
                // message.
                Directory.CreateDirectory(Path.GetDirectoryName(tempZipPath));
                Directory.CreateDirectory(installFolder);
            }
            catch (UnauthorizedAccessException)
            {
                Fail(Localization.SetupLoc.Get("Setup.Error.NoWriteAccess"));
                return;
            }
            catch (Exception ex)
            {
                Fail(Localization.SetupLoc.Format("Setup.Error.CreateFolder", ex.Message));
                return;
            }

            try
            {
                StatusText = Localization.SetupLoc.Get("Setup.Status.PreparingPackage");
                var prepareWeight = 0.35d;
                // The package-preparation phase is mapped onto the first 35% of the bar. For
                // example, a reported 0.5 becomes 0.175 and a reported 1.0 becomes 0.35. The clamp
                // keeps the bar within 0..1 even if the source reports values outside that range.
                // Progress<T> is created here on the UI thread, so its callbacks are posted back
                // to that thread.
                var prepareProgress = new Progress<double>(value => Progress = Math.Max(0d, Math.Min(1d, value * prepareWeight)));
                // ConfigureAwait(true) resumes on the UI thread. The steps after this set bound
                // properties and call CommandManager, and those must run on the dispatcher. No
                // cancellation token is passed, because Cancel is disabled for as long as IsBusy
                // is true.
                await _packageSource.PreparePackageAsync(tempZipPath, prepareProgress, CancellationToken.None).ConfigureAwait(true);

                StatusText = Localization.SetupLoc.Get("Setup.Status.Extracting");
                // From here on the bar jumps to fixed milestones (0.70, 0.85, 0.92, 1.0) instead
                // of fractional progress.
                Progress = 0.70d;

                // The returned executable path is needed later by both shortcut calls and by
                // Finish when it launches the app.
                _installedExecutablePath = await Task.Run(() => Services.InstallService.InstallFromZip(tempZipPath, installFolder)).ConfigureAwait(true);

                StatusText = Localization.SetupLoc.Get("Setup.Status.InstallingPawnIo");
                Progress = 0.85d;
                // The installer path is relative to the folder just extracted, so this call must
                // come after InstallFromZip.
                await Task.Run(() => Shared.PawnIoSilentInstall.TryRun(
                    Path.Combine(installFolder, "Redist", "PawnIO_setup.exe"),
                    true,
                    120_000)).ConfigureAwait(true);

                StatusText = Localization.SetupLoc.Get("Setup.Status.CreatingShortcuts");
                Progress = 0.92d;

                if (CreateStartMenuShortcut)
                {
                    Services.ShortcutService.CreateStartMenuShortcut(_installedExecutablePath, installFolder);
                }

                if (CreateDesktopShortcut)
                {
                    Services.ShortcutService.CreateDesktopShortcut(_installedExecutablePath, installFolder);
                }

                Progress = 1d;
                StatusText = Localization.SetupLoc.Get("Setup.Status.Complete");
                CurrentStep = SetupWizardStep.Complete;
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
            finally
            {
                // This runs on success and on any failure inside the try, so the temporary archive
                // is never left behind by those paths. Resetting IsBusy re-enables Finish on the
                // Complete step.
                TryDeleteFile(tempZipPath);
                IsBusy = false;
            }
        }

        /// <summary>
        /// This is the only place that clears IsBusy when setup fails before the main try block,
        /// because those early returns happen before the try/finally and skip its finally. It also
        /// moves to Complete, where StepDescription shows ErrorMessage instead of the success text.
        /// </summary>
        private void Fail(string message)
        {
            ErrorMessage = message;
            StatusText = Localization.SetupLoc.Get("Setup.Status.Failed");
            CurrentStep = SetupWizardStep.Complete;
            IsBusy = false;
        }

        private static void TryDeleteFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                // Failures are swallowed here; a leftover temp archive must not turn a finished
                // install into an error.
                File.Delete(path);
            }
            catch
            {
                // Ignore – the archive is only a temporary file.
            }
        }

        /// <summary>
        /// The package source is disposed only if it implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            (_packageSource as IDisposable)?.Dispose();
        }
    }
}
