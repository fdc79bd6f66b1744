/*
 * Holds the licence dialog's state: purchase links for the website or Microsoft Store channel,
 * manual key entry with an optional list of earlier keys, and a status line. Every Show… flag is
 * computed from _storeLicensed, _manualKeyMode, the suggested key list and the distribution
 * channel. The view therefore only updates when RefreshDialogState raises change notifications for
 * them. The Store state is read by RefreshStoreLicenseAsync, which also runs after a successful
 * Store purchase; the purchase then calls the owner's callback unless Detach has cleared it.
 * Commands open a URL through the shell or run Activate and PurchaseInStoreAsync, and results are
 * reported through StatusMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// State of the licence dialog. This build has no key validation and no licence store, so the
    /// licence check always answers "not licensed" and the Store stand-in answers unpaid: the dialog
    /// shows the free edition, and an entered key is checked for its format only and never accepted.
    /// </summary>
    public sealed class ActivationViewModel : ObservableObject
    {
        private const string WebsiteUrl = "https://product-site.example/";
        private const string SupportMailUrl = "mailto:support@product-site.example";
        /// <summary>
        /// The pattern requires "SPUL" followed by exactly four groups of a hyphen plus four
        /// uppercase letters or digits, with nothing before or after.
        /// </summary>
        private static readonly Regex KeyFormat = new Regex("^SPUL(-[A-Z0-9]{4}){4}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Owner callback invoked after a successful Store purchase; Detach sets it to null.
        /// </summary>
        private Action _onLicenseChanged;
        private bool _storeLicensed;
        private bool _manualKeyMode;
        private string _licenseKey = string.Empty;
        private string _statusMessage = string.Empty;
        private string _transactionId = string.Empty;
        private bool _withdrawalConsentAccepted;
        private string _selectedSuggestedLicenseKey;

        public ActivationViewModel(Action onLicenseChanged)
        {
            _onLicenseChanged = onLicenseChanged;
            // Pay is enabled only while the withdrawal consent box is ticked; the
            // WithdrawalConsentAccepted setter re-queries it.
            PayCommand = new RelayCommand(_ => OpenUrl(WebsiteUrl, null), _ => WithdrawalConsentAccepted);
            RequestKeyAgainCommand = new RelayCommand(_ => OpenUrl(WebsiteUrl, "Activation.Status.RecoveryOpened"));
            // The subject carries the trimmed transaction id, escaped so spaces and symbols
            // survive in the mailto link. An empty id leaves only the product name.
            ContactSupportCommand = new RelayCommand(_ => OpenUrl(
                SupportMailUrl + "?subject=" + Uri.EscapeDataString("SensorPulse " + TransactionId.Trim()),
                "Activation.Status.EmailOpened"));
            // Activate is enabled once the key has any non-whitespace character; the format check
            // happens only inside Activate.
            ActivateCommand = new RelayCommand(_ => Activate(), _ => !string.IsNullOrWhiteSpace(LicenseKey));
            // Exceptions from the purchase are caught inside PurchaseInStoreAsync and shown as
            // status text rather than leaving the command.
            StorePurchaseCommand = new RelayCommand(async _ => await PurchaseInStoreAsync().ConfigureAwait(true));
            SwitchToManualKeyCommand = new RelayCommand(_ => SetManualKeyMode(true));
            SwitchToHistoryCommand = new RelayCommand(_ => SetManualKeyMode(false));
            RefreshDialogState();
        }

        public ICommand PayCommand { get; }
        public ICommand RequestKeyAgainCommand { get; }
        public ICommand ContactSupportCommand { get; }
        public ICommand ActivateCommand { get; }
        public ICommand StorePurchaseCommand { get; }
        public ICommand SwitchToManualKeyCommand { get; }
        public ICommand SwitchToHistoryCommand { get; }

        /// <summary>Keys used before on this PC. None is kept, so the list stays empty.</summary>
        public ObservableCollection<string> SuggestedLicenseKeys { get; } = new ObservableCollection<string>();

        /// <summary>No key-based licence exists; only the Store stand-in is asked, and it answers unpaid.</summary>
        public bool IsLicensed => _storeLicensed;

        public bool CanPurchase => !IsLicensed;
        /// <summary>
        /// While unlicensed, exactly one of the website and Store purchase flags is true, chosen by
        /// the distribution channel. Once licensed, both are false.
        /// </summary>
        public bool ShowWebsitePurchase => CanPurchase && !DistributionChannel.IsMicrosoftStore;
        public bool ShowStorePurchase => CanPurchase && DistributionChannel.IsMicrosoftStore;
        public bool ShowManualKeyActivation => !IsLicensed;
        public bool ShowStoreManualKeyHint => DistributionChannel.IsMicrosoftStore && ShowManualKeyActivation;
        public bool HasSuggestedLicenseKeys => SuggestedLicenseKeys.Count > 0;
        /// <summary>
        /// The combo box and text box flags are complements. With no suggested keys the text box
        /// shows; with keys, manual mode decides. For example, two keys and _manualKeyMode false
        /// show the combo box and the switch-to-manual link.
        /// </summary>
        public bool ShowLicenseKeyComboBox => HasSuggestedLicenseKeys && !_manualKeyMode;
        public bool ShowLicenseKeyTextBox => !HasSuggestedLicenseKeys || _manualKeyMode;
        public bool ShowSwitchToManualKeyLink => ShowManualKeyActivation && ShowLicenseKeyComboBox;
        public bool ShowSwitchToHistoryLink => ShowManualKeyActivation && ShowLicenseKeyTextBox && HasSuggestedLicenseKeys;

        /// <summary>A key-based licence is never active, so no active key is shown.</summary>
        public bool ShowActiveLicenseKey => false;
        public bool ShowStoreLicenseManageHint => IsLicensed;

        /// <summary>
        /// Both texts are looked up on every read, so RefreshLocalizedText only has to raise their
        /// notifications after a language change.
        /// </summary>
        public string IntroText => Loc.Get(IsLicensed ? "Activation.Licensed.Store.Intro" : "Activation.FreeEdition.Intro");
        public string LicenseStatusText => Loc.Get(IsLicensed ? "License.Status.Licensed" : "License.Status.Free");

        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                // Null is stored as empty, and Activate's CanExecute is re-queried only when the
                // value really changed.
                if (SetProperty(ref _licenseKey, value ?? string.Empty))
                    (ActivateCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public string SelectedSuggestedLicenseKey
        {
            get => _selectedSuggestedLicenseKey;
            set
            {
                // Choosing a suggestion copies it into LicenseKey; clearing the selection (null)
                // keeps the typed key.
                if (SetProperty(ref _selectedSuggestedLicenseKey, value) && value != null)
                    LicenseKey = value;
            }
        }

        public string TransactionId
        {
            get => _transactionId;
            // Null becomes empty, so the support mail subject can trim the id without a null
            // check.
            set => SetProperty(ref _transactionId, value ?? string.Empty);
        }

        public bool WithdrawalConsentAccepted
        {
            get => _withdrawalConsentAccepted;
            set
            {
                if (SetProperty(ref _withdrawalConsentAccepted, value))
                    (PayCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            // Null is stored as empty so bindings never see a null status.
            private set => SetProperty(ref _statusMessage, value ?? string.Empty);
        }

        /// <summary>Recomputes every flag the dialog shows from the current licence state.</summary>
        public void RefreshDialogState()
        {
            // These flags are computed properties with no notifications of their own, so each is
            // raised here by name. A new flag must be added to this array for the view to refresh
            // it.
            foreach (var name in new[]
            {
                nameof(IsLicensed), nameof(CanPurchase), nameof(ShowWebsitePurchase), nameof(ShowStorePurchase),
                nameof(ShowManualKeyActivation), nameof(ShowStoreManualKeyHint), nameof(HasSuggestedLicenseKeys),
                nameof(ShowLicenseKeyComboBox), nameof(ShowLicenseKeyTextBox), nameof(ShowSwitchToManualKeyLink),
                nameof(ShowSwitchToHistoryLink), nameof(ShowActiveLicenseKey), nameof(ShowStoreLicenseManageHint)
            })
            {
                OnPropertyChanged(name);
            }

            RefreshLocalizedText();
        }

        public async Task RefreshStoreLicenseAsync()
        {
            // ConfigureAwait(true) resumes on the calling context, so the notifications below are
            // raised there.
            _storeLicensed = await StoreLicenseService.IsActiveAsync().ConfigureAwait(true);
            RefreshDialogState();
        }

        /// <summary>No key history is kept on this PC, so nothing is suggested.</summary>
        public void ReloadSuggestedLicenseKeys()
        {
            // Resetting the selection to null leaves LicenseKey as it was.
            SuggestedLicenseKeys.Clear();
            SelectedSuggestedLicenseKey = null;
            RefreshDialogState();
        }

        public void RefreshLocalizedText()
        {
            OnPropertyChanged(nameof(IntroText));
            OnPropertyChanged(nameof(LicenseStatusText));
        }

        /// <summary>The closed dialog no longer calls back into its owner.</summary>
        public void Detach()
        {
            // After this, a Store purchase that is still finishing updates the dialog but skips
            // the owner callback.
            _onLicenseChanged = null;
        }

        /// <summary>
        /// The key's format is checked first; a well-formed key then meets the licence check, which
        /// answers "not licensed" because no key validation exists, so no key is ever accepted.
        /// </summary>
        internal void Activate()
        {
            // Null becomes empty, and trimming and uppercasing let lowercase input with
            // surrounding spaces still match the pattern. The LicenseKey property itself is left
            // unchanged.
            var key = (LicenseKey ?? string.Empty).Trim().ToUpperInvariant();
            // A match gives the invalid-key message; a mismatch gives the invalid-format message.
            StatusMessage = Loc.Get(KeyFormat.IsMatch(key) ? "License.Error.InvalidKey" : "License.Error.InvalidFormat");
        }

        private async Task PurchaseInStoreAsync()
        {
            // The purchasing note shows until the request returns. A false result replaces it with
            // the failure text and skips the refresh and the callback.
            StatusMessage = Loc.Get("Activation.Store.Purchasing");
            try
            {
                if (!await StoreLicenseService.RequestPurchaseAsync().ConfigureAwait(true))
                {
                    StatusMessage = Loc.Get("Activation.Store.PurchaseFailed");
                    return;
                }

                // The licence state is reread before the owner is told, so the flags are current
                // when the callback runs.
                await RefreshStoreLicenseAsync().ConfigureAwait(true);
                _onLicenseChanged?.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions from the request or the refresh are shown with their message instead
                // of propagating.
                StatusMessage = Loc.Format("Activation.Store.PurchaseError", ex.Message);
            }
        }

        private void SetManualKeyMode(bool manual)
        {
            _manualKeyMode = manual;
            RefreshDialogState();
        }

        private void OpenUrl(string url, string statusKey)
        {
            try
            {
                // UseShellExecute hands the URL or mailto link to the system's default handler.
                // The returned Process, if any, is disposed at once because nothing waits on it.
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
                {
                }

                // Status changes only after a successful start, and only for callers that pass a
                // key; Pay passes none.
                if (statusKey != null)
                    StatusMessage = Loc.Get(statusKey);
            }
            catch (Exception ex)
            {
                // A failed start is only logged, and the status line keeps its previous text.
                ApplicationLogger.LogWarning("Could not open " + url + ": " + ex.Message, nameof(ActivationViewModel));
            }
        }
    }
}
