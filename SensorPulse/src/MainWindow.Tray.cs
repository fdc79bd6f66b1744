/*
 * Runs the notification-area side of the main window and the global overlay hotkey. CreateTrayIcon
 * builds the icon and hooks window and language events, and DisposeTrayIcon undoes that. The
 * shared _trayIcon field is null before the first call and after the second, and every tray method
 * that touches it checks for that. Balloons share one click slot, _balloonClicked, so a click runs
 * the action of the balloon shown last. The hotkey is registered on the window handle, and a
 * message hook turns WM_HOTKEY for OverlayHotkeyId into the same overlay toggle the tray menu
 * uses.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Services;
using WinForms = System.Windows.Forms;

namespace SensorPulse
{
    /// <summary>
    /// The notification-area icon (status text, menu, balloons, minimise to tray), the update
    /// notices, and the global hotkey Ctrl+Alt+G that toggles the game overlay.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Identifier passed to RegisterHotKey and matched against wParam of WM_HOTKEY;
        /// registering, unregistering and the hook must all use this same value.
        /// </summary>
        private const int OverlayHotkeyId = 0x5350;
        private const int WmHotkey = 0x0312;
        /// <summary>
        /// Win32 modifier flags for RegisterHotKey, combined with OR so that Ctrl and Alt are both
        /// required.
        /// </summary>
        private const uint ModAlt = 0x0001;
        private const uint ModControl = 0x0002;

        private WinForms.NotifyIcon _trayIcon;
        /// <summary>
        /// Action for the next balloon click; each ShowBalloon replaces it, and null makes a click
        /// do nothing.
        /// </summary>
        private Action _balloonClicked;
        /// <summary>
        /// Set once the minimise-to-tray notice has been shown, so later minimises hide the window
        /// without a balloon; it is not cleared here.
        /// </summary>
        private bool _backgroundBalloonShown;
        private HwndSource _hwndSource;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private void CreateTrayIcon()
        {
            _trayIcon = new WinForms.NotifyIcon
            {
                Icon = LoadTrayIcon(),
                ContextMenuStrip = BuildTrayMenu(),
                Visible = true
            };
            _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
            _trayIcon.BalloonTipClicked += (_, _) => _balloonClicked?.Invoke();
            // Sets the tooltip now; later updates come from the language event and from changes to
            // the view model's TrayStatusText.
            UpdateTrayText();
            LocalizationService.LanguageChanged += OnTrayLanguageChanged;
            StateChanged += OnWindowStateChanged;
            // Hiding to the tray changes visibility without a state change, so IsVisibleChanged is
            // needed as well as StateChanged.
            IsVisibleChanged += (_, _) => UpdateBackgroundState();
            UpdateBackgroundState();
        }

        private WinForms.ContextMenuStrip BuildTrayMenu()
        {
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add(Loc.Get("Tray.Menu.Open"), null, (_, _) => RestoreFromTray());
            // Restores the window before opening history, which is created as a window owned by
            // this one.
            menu.Items.Add(Loc.Get("Tray.Menu.ShowHistory"), null, (_, _) => { RestoreFromTray(); OpenHistory(null); });
            // Routed through ExecuteIfEnabled, so the item does nothing while the command cannot
            // execute.
            menu.Items.Add(Loc.Get("Tray.Menu.ToggleMonitoring"), null, (_, _) => ExecuteIfEnabled(_viewModel.ToggleMonitoringCommand));
            menu.Items.Add(Loc.Get("Tray.Menu.ToggleOverlay"), null, (_, _) => ToggleOverlay());
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add(Loc.Get("Tray.Menu.Exit"), null, (_, _) => Application.Current.Shutdown());
            return menu;
        }

        /// <summary>The menu is built anew in the new language.</summary>
        private void OnTrayLanguageChanged(object sender, EventArgs e)
        {
            // The old menu is disposed only after the new one is assigned, so the icon never holds
            // a disposed menu.
            var old = _trayIcon.ContextMenuStrip;
            _trayIcon.ContextMenuStrip = BuildTrayMenu();
            old?.Dispose();
            UpdateTrayText();
        }

        private static System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                // Uses the icon of the running executable; if reading the module or the icon
                // throws, the generic application icon is used.
                return System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
            }
            catch (Exception)
            {
                return System.Drawing.SystemIcons.Application;
            }
        }

        /// <summary>The tray tooltip holds at most 63 characters.</summary>
        private void UpdateTrayText()
        {
            if (_trayIcon == null)
                return;

            // Falls back to the localized default text when the view model has no status text.
            var text = string.IsNullOrWhiteSpace(_viewModel.TrayStatusText) ? Loc.Get("Tray.Text") : _viewModel.TrayStatusText;
            // Example: a 70-character status keeps only its first 63 characters.
            _trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void ShowBalloon(string title, string body, TrayNotificationIcon icon, Action onClick)
        {
            if (_trayIcon == null)
                return;

            // Overwrites any earlier action, so clicking an older balloon that is still on screen
            // runs this one.
            _balloonClicked = onClick;
            // Requests an 8000 ms timeout; any TrayNotificationIcon value not listed maps to no
            // icon.
            _trayIcon.ShowBalloonTip(8000, title, body, icon switch
            {
                TrayNotificationIcon.Info => WinForms.ToolTipIcon.Info,
                TrayNotificationIcon.Warning => WinForms.ToolTipIcon.Warning,
                TrayNotificationIcon.Error => WinForms.ToolTipIcon.Error,
                _ => WinForms.ToolTipIcon.None
            });
        }

        private void OnWindowStateChanged(object sender, EventArgs e)
        {
            // Runs first, so any minimise, with or without minimise-to-tray, marks the window as
            // in the background.
            UpdateBackgroundState();
            if (WindowState != WindowState.Minimized || !_viewModel.MinimizeToTray)
                return;

            // Hiding raises IsVisibleChanged, which updates the background state again.
            Hide();
            if (!_backgroundBalloonShown)
            {
                _backgroundBalloonShown = true;
                ShowBalloon(Loc.Get("Tray.Text"), Loc.Get("Tray.Balloon.Background"), TrayNotificationIcon.Info, RestoreFromTray);
            }
        }

        /// <summary>Hidden in the tray or minimised, the window counts as in the background (slower polling).</summary>
        private void UpdateBackgroundState() =>
            _viewModel.IsWindowInBackground = !IsVisible || WindowState == WindowState.Minimized;

        private void RestoreFromTray()
        {
            // Order matters: the window is shown, then un-minimised, then activated to come to the
            // front.
            if (!IsVisible)
                Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        private void DisposeTrayIcon()
        {
            if (_trayIcon == null)
                return;

            // Detaches from the static language event, which would otherwise keep calling into
            // this window after close.
            LocalizationService.LanguageChanged -= OnTrayLanguageChanged;
            // Hiding first takes the icon out of the notification area before it is disposed.
            _trayIcon.Visible = false;
            _trayIcon.ContextMenuStrip?.Dispose();
            _trayIcon.Dispose();
            // Nulling the field makes later UpdateTrayText and ShowBalloon calls return early.
            _trayIcon = null;
        }

        /// <summary>The daily update check; a click on the notice opens the download page and dismisses that version.</summary>
        private async Task ShowReleaseNotificationsAsync()
        {
            // ConfigureAwait(true) resumes on the UI thread, so the balloons below are shown from
            // that thread.
            var notices = await ReleaseCheckService.CollectNotificationsAsync(_viewModel.Database).ConfigureAwait(true);
            foreach (var notice in notices)
            {
                // Each notice replaces the previous click action, so with several notices a click
                // runs the last notice's action.
                ShowBalloon(notice.Title, notice.Body, notice.Icon, () =>
                {
                    OpenUrl(notice.OpenUrl);
                    ReleaseCheckService.DismissUpdateVersion(_viewModel.Database, notice.DismissVersion);
                });
            }
        }

        internal static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                // Shell execute lets the system open the URL with its default handler; the using
                // block disposes the returned Process object at once.
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
                {
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and not rethrown.
                ApplicationLogger.LogWarning("Could not open " + url + ": " + ex.Message, nameof(MainWindow));
            }
        }

        private static void ExecuteIfEnabled(System.Windows.Input.ICommand command)
        {
            if (command != null && command.CanExecute(null))
                command.Execute(null);
        }

        /// <summary>The view model debounces the toggle and shows or closes the overlay window.</summary>
        private void ToggleOverlay() => ExecuteIfEnabled(_viewModel.ToggleGameOverlayCommand);

        private void RegisterOverlayHotkey()
        {
            // Needs the window handle, which exists from SourceInitialized on; without a source
            // nothing is registered.
            _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (_hwndSource == null)
                return;

            // The hook is added before registering, so the first WM_HOTKEY is already handled.
            _hwndSource.AddHook(OnWindowMessage);
            try
            {
                // A false result is logged as the combination being taken by another program; the
                // window keeps working without the hotkey.
                if (!RegisterHotKey(_hwndSource.Handle, OverlayHotkeyId, ModControl | ModAlt, (uint)WinForms.Keys.G))
                    ApplicationLogger.LogWarning("Overlay hotkey Ctrl+Alt+G is taken by another program.", nameof(MainWindow));
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }
        }

        private void UnregisterOverlayHotkey()
        {
            if (_hwndSource == null)
                return;

            // Removes the hook and releases the hotkey; the field is then cleared so a second call
            // does nothing.
            _hwndSource.RemoveHook(OnWindowMessage);
            try
            {
                UnregisterHotKey(_hwndSource.Handle, OverlayHotkeyId);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }

            _hwndSource = null;
        }

        private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only WM_HOTKEY carrying this window's id toggles the overlay; every other message
            // passes through untouched.
            if (msg == WmHotkey && wParam.ToInt32() == OverlayHotkeyId)
            {
                ToggleOverlay();
                handled = true;
            }

            // Zero is returned whether or not the message was handled; the handled flag tells WPF
            // whether to stop processing it.
            return IntPtr.Zero;
        }
    }
}
