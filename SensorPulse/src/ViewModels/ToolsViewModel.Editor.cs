/*
 * Runs the text editor tab of the tools window. Documents live in one or two panes of
 * EditorWorkspace, and ActiveEditorDocument mirrors the active pane's active document through
 * SyncActiveEditorFromPane, which also refreshes command states after each open, close, move or
 * split. Opening refuses binary content and activates a path that is already open instead of
 * loading it again; saving writes UTF-8 without a byte-order mark. Find and replace act on the
 * active document through its own methods. Find in open documents and find in folder share one
 * line matcher and fill EditorFindResults; the folder search runs on the thread pool with
 * cancellation, progress reports and a cap of MaxFindResults matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using SensorPulse.Controls;
using SensorPulse.Helpers;

namespace SensorPulse.ViewModels
{
    /// <summary>The Tools → Editor tab: documents in one or two panes, find and replace, find in files.</summary>
    public sealed partial class ToolsViewModel
    {
        /// <summary>
        /// Caps the number of result rows; the cap is checked per line and per file, so a search
        /// stops once it is reached.
        /// </summary>
        private const int MaxFindResults = 2000;
        /// <summary>
        /// The folder search skips files larger than 16 MiB (16,777,216 bytes).
        /// </summary>
        private const long MaxSearchFileBytes = 16 * 1024 * 1024;

        public EditorWorkspaceViewModel EditorWorkspace { get; }
        public IReadOnlyList<EditorColorOption> EditorColors { get; }
        public ObservableCollection<EditorFindResultItemViewModel> EditorFindResults { get; } = new ObservableCollection<EditorFindResultItemViewModel>();
        /// <summary>
        /// Lists every TextSyntaxMode value, in declaration order.
        /// </summary>
        public IReadOnlyList<TextSyntaxMode> EditorSyntaxModes { get; } = (TextSyntaxMode[])Enum.GetValues(typeof(TextSyntaxMode));
        public IReadOnlyList<double> EditorFontSizes { get; } = new[] { 8d, 9, 10, 11, 12, 13, 14, 16, 18, 20, 24, 28, 32, 40, 48, 64 };

        public EditorDocumentViewModel ActiveEditorDocument
        {
            get => _activeEditorDocument;
            private set
            {
                // HasActiveEditorDocument is raised only on a real change.
                if (SetProperty(ref _activeEditorDocument, value))
                    OnPropertyChanged(nameof(HasActiveEditorDocument));
            }
        }

        public bool HasActiveEditorDocument => ActiveEditorDocument != null;

        public string EditorStatus
        {
            get => _editorStatus;
            private set => SetProperty(ref _editorStatus, value);
        }

        public string EditorFindText
        {
            get => _editorFindText;
            set => SetProperty(ref _editorFindText, value);
        }

        public string EditorReplaceText
        {
            get => _editorReplaceText;
            set => SetProperty(ref _editorReplaceText, value);
        }

        public bool EditorMatchCase
        {
            get => _editorMatchCase;
            set => SetProperty(ref _editorMatchCase, value);
        }

        public bool EditorWholeWord
        {
            get => _editorWholeWord;
            set => SetProperty(ref _editorWholeWord, value);
        }

        public bool EditorUseRegex
        {
            get => _editorUseRegex;
            set => SetProperty(ref _editorUseRegex, value);
        }

        public bool IsEditorFindVisible
        {
            get => _isEditorFindVisible;
            set => SetProperty(ref _isEditorFindVisible, value);
        }

        public bool IsEditorReplaceVisible
        {
            get => _isEditorReplaceVisible;
            set => SetProperty(ref _isEditorReplaceVisible, value);
        }

        public string EditorFindFolderPath
        {
            get => _editorFindFolderPath;
            set => SetProperty(ref _editorFindFolderPath, value);
        }

        public string EditorFindSummary
        {
            get => _editorFindSummary;
            private set => SetProperty(ref _editorFindSummary, value);
        }

        public string EditorGoToLineText
        {
            get => _editorGoToLineText;
            set => SetProperty(ref _editorGoToLineText, value);
        }

        /// <summary>Word wrap and line numbers of every open editor (the toolbar toggles).</summary>
        public bool EditorWordWrap
        {
            get => _editorWordWrap;
            set => SetProperty(ref _editorWordWrap, value);
        }

        public bool EditorShowLineNumbers
        {
            get => _editorShowLineNumbers;
            set => SetProperty(ref _editorShowLineNumbers, value);
        }

        public bool IsEditorFolderSearchRunning
        {
            get => _isEditorFolderSearchRunning;
            private set
            {
                // A real change re-evaluates the cancel command.
                if (SetProperty(ref _isEditorFolderSearchRunning, value))
                    (CancelEditorFindInFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public ICommand NewEditorDocumentCommand { get; private set; }
        public ICommand OpenEditorDocumentCommand { get; private set; }
        public ICommand SaveEditorDocumentCommand { get; private set; }
        public ICommand SaveEditorDocumentAsCommand { get; private set; }
        public ICommand CloseEditorDocumentCommand { get; private set; }
        public ICommand ShowEditorFindCommand { get; private set; }
        public ICommand ShowEditorReplaceCommand { get; private set; }
        public ICommand EditorFindNextCommand { get; private set; }
        public ICommand EditorFindPreviousCommand { get; private set; }
        public ICommand EditorReplaceCommand { get; private set; }
        public ICommand EditorReplaceAllCommand { get; private set; }
        public ICommand EditorGoToLineCommand { get; private set; }
        public ICommand EditorDuplicateLineCommand { get; private set; }
        public ICommand EditorToggleCommentCommand { get; private set; }
        public ICommand EditorSetFontSizeCommand { get; private set; }
        public ICommand EditorBoldCommand { get; private set; }
        public ICommand EditorItalicCommand { get; private set; }
        public ICommand EditorUnderlineCommand { get; private set; }
        public ICommand EditorApplyColorCommand { get; private set; }
        public ICommand EditorSplitHorizontalCommand { get; private set; }
        public ICommand EditorSplitVerticalCommand { get; private set; }
        public ICommand EditorCloseSplitCommand { get; private set; }
        public ICommand EditorFindInOpenDocumentsCommand { get; private set; }
        public ICommand EditorFindInFolderCommand { get; private set; }
        public ICommand BrowseEditorFindFolderCommand { get; private set; }
        public ICommand CancelEditorFindInFolderCommand { get; private set; }
        public ICommand ClearEditorFindResultsCommand { get; private set; }
        public ICommand OpenEditorFindResultCommand { get; private set; }
        public ICommand OpenEditorLocationCommand { get; private set; }

        private void CreateEditorCommands()
        {
            // The shared can-execute check for commands that need an active document;
            // RaiseEditorCommandStates re-evaluates them.
            Func<object, bool> hasDocument = _ => ActiveEditorDocument != null;
            NewEditorDocumentCommand = new RelayCommand(_ => NewEditorDocument());
            OpenEditorDocumentCommand = new RelayCommand(_ => OpenEditorDocument());
            SaveEditorDocumentCommand = new RelayCommand(_ => SaveEditorDocument(ActiveEditorDocument, false), hasDocument);
            SaveEditorDocumentAsCommand = new RelayCommand(_ => SaveEditorDocument(ActiveEditorDocument, true), hasDocument);
            // A document passed as the parameter takes precedence over the active one.
            CloseEditorDocumentCommand = new RelayCommand(p => CloseEditorDocument(p as EditorDocumentViewModel ?? ActiveEditorDocument));
            ShowEditorFindCommand = new RelayCommand(_ => ShowEditorFind(false));
            ShowEditorReplaceCommand = new RelayCommand(_ => ShowEditorFind(true));
            EditorFindNextCommand = new RelayCommand(_ => EditorFind(true), hasDocument);
            EditorFindPreviousCommand = new RelayCommand(_ => EditorFind(false), hasDocument);
            EditorReplaceCommand = new RelayCommand(_ => EditorReplace(false), hasDocument);
            EditorReplaceAllCommand = new RelayCommand(_ => EditorReplace(true), hasDocument);
            // A command parameter, when given, is used instead of EditorGoToLineText.
            EditorGoToLineCommand = new RelayCommand(p => EditorGoToLine(p?.ToString() ?? EditorGoToLineText), hasDocument);
            EditorDuplicateLineCommand = new RelayCommand(_ => ActiveEditorDocument?.DuplicateLine(), hasDocument);
            EditorToggleCommentCommand = new RelayCommand(_ => ActiveEditorDocument?.ToggleLineComment(), hasDocument);
            EditorSetFontSizeCommand = new RelayCommand(SetEditorFontSize, hasDocument);
            EditorBoldCommand = new RelayCommand(_ => ActiveEditorDocument?.ToggleBold(), hasDocument);
            EditorItalicCommand = new RelayCommand(_ => ActiveEditorDocument?.ToggleItalic(), hasDocument);
            EditorUnderlineCommand = new RelayCommand(_ => ActiveEditorDocument?.ToggleUnderline(), hasDocument);
            // A parameter that is not a colour option falls back to the default text brush.
            EditorApplyColorCommand = new RelayCommand(p => ActiveEditorDocument?.ApplyForegroundColor((p as EditorColorOption)?.Brush ?? EditorRichTextHelper.GetDefaultTextBrush()), hasDocument);
            EditorSplitHorizontalCommand = new RelayCommand(_ => SplitEditor(EditorSplitLayout.Horizontal), hasDocument);
            EditorSplitVerticalCommand = new RelayCommand(_ => SplitEditor(EditorSplitLayout.Vertical), hasDocument);
            // Available only while the workspace is split.
            EditorCloseSplitCommand = new RelayCommand(_ => EditorWorkspace.CollapseToPrimaryPane(), _ => EditorWorkspace.IsSplit);
            EditorFindInOpenDocumentsCommand = new RelayCommand(_ => FindInOpenDocuments());
            EditorFindInFolderCommand = new RelayCommand(_ => FindInFolder(), _ => !IsEditorFolderSearchRunning);
            BrowseEditorFindFolderCommand = new RelayCommand(_ => BrowseEditorFindFolder());
            // Cancel only signals the token; the search notices it when it reaches the next file.
            CancelEditorFindInFolderCommand = new RelayCommand(_ => _editorFolderSearchCancellation?.Cancel(), _ => IsEditorFolderSearchRunning);
            ClearEditorFindResultsCommand = new RelayCommand(_ =>
            {
                EditorFindResults.Clear();
                EditorFindSummary = string.Empty;
            });
            OpenEditorFindResultCommand = new RelayCommand(p => OpenEditorFindResult(p as EditorFindResultItemViewModel), p => p is EditorFindResultItemViewModel);
            // Enabled only for documents that have a file path.
            OpenEditorLocationCommand = new RelayCommand(_ => OpenEditorLocation(), _ => !string.IsNullOrWhiteSpace(ActiveEditorDocument?.FilePath));
        }

        /// <summary>
        /// The first entry is the default text brush; the others are fixed RGB brushes frozen by
        /// Frozen.
        /// </summary>
        private static IReadOnlyList<EditorColorOption> CreateEditorColors()
        {
            return new[]
            {
                new EditorColorOption(Loc.Get("Editor.Color.Default"), EditorRichTextHelper.GetDefaultTextBrush()),
                new EditorColorOption(Loc.Get("Editor.Color.Accent"), Frozen(0x60, 0xA5, 0xFA)),
                new EditorColorOption(Loc.Get("Editor.Color.Warning"), Frozen(0xFB, 0xBF, 0x24)),
                new EditorColorOption(Loc.Get("Editor.Color.Error"), Frozen(0xF8, 0x71, 0x71)),
                new EditorColorOption(Loc.Get("Editor.Color.Muted"), Frozen(0x9A, 0xA3, 0xB5)),
                new EditorColorOption(Loc.Get("Editor.Color.Red"), Frozen(0xEF, 0x44, 0x44)),
                new EditorColorOption(Loc.Get("Editor.Color.Green"), Frozen(0x22, 0xC5, 0x5E)),
                new EditorColorOption(Loc.Get("Editor.Color.Blue"), Frozen(0x3B, 0x82, 0xF6)),
                new EditorColorOption(Loc.Get("Editor.Color.Yellow"), Frozen(0xEA, 0xB3, 0x08))
            };
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            // A frozen brush is read-only, so one instance can be shared across elements and
            // threads.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// These are the commands whose can-execute reads the active document, the split state or
        /// the file path. New, open and find in open documents have no condition and are not
        /// listed.
        /// </summary>
        private void RaiseEditorCommandStates()
        {
            foreach (var command in new[]
                     {
                         SaveEditorDocumentCommand, SaveEditorDocumentAsCommand, EditorFindNextCommand, EditorFindPreviousCommand,
                         EditorReplaceCommand, EditorReplaceAllCommand, EditorGoToLineCommand, EditorDuplicateLineCommand,
                         EditorToggleCommentCommand, EditorSetFontSizeCommand,
                         EditorBoldCommand, EditorItalicCommand, EditorUnderlineCommand, EditorApplyColorCommand,
                         EditorSplitHorizontalCommand, EditorSplitVerticalCommand, EditorCloseSplitCommand, OpenEditorLocationCommand
                     })
            {
                (command as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public void SyncActiveEditorFromPane(EditorPaneViewModel pane)
        {
            // A null pane, or a pane with no active document, leaves ActiveEditorDocument null,
            // which disables the document commands.
            ActiveEditorDocument = pane?.ActiveDocument;
            RaiseEditorCommandStates();
        }

        public void ActivateEditorPane(EditorPaneViewModel pane)
        {
            // Panes that are not part of the workspace are ignored.
            if (pane == null || !EditorWorkspace.Panes.Contains(pane))
                return;
            EditorWorkspace.ActivePane = pane;
            SyncActiveEditorFromPane(pane);
        }

        /// <summary>An edge drop splits (left/right side by side, top/bottom stacked) and moves the tab there; the centre moves it into the pane under the cursor.</summary>
        public void DropEditorDocument(EditorDocumentViewModel document, EditorPaneViewModel sourcePane, EditorDropZone zone, EditorPaneViewModel targetPane)
        {
            if (document == null || zone == EditorDropZone.None)
                return;

            // When the drag did not report its source pane, the pane is looked up from the
            // document.
            sourcePane ??= EditorWorkspace.FindPaneContaining(document);
            switch (zone)
            {
                case EditorDropZone.Left:
                case EditorDropZone.Right:
                case EditorDropZone.Top:
                case EditorDropZone.Bottom:
                    EditorWorkspace.EnableSplit(zone == EditorDropZone.Left || zone == EditorDropZone.Right
                        ? EditorSplitLayout.Horizontal
                        : EditorSplitLayout.Vertical);
                    // Right and bottom drops target the secondary pane, left and top the primary
                    // one; dropping on the right edge, for example, moves the tab into the second
                    // pane.
                    var secondEdge = zone == EditorDropZone.Right || zone == EditorDropZone.Bottom;
                    EditorWorkspace.MoveDocument(document, sourcePane, secondEdge ? EditorWorkspace.SecondaryPane : EditorWorkspace.PrimaryPane);
                    break;
                default:
                    // A centre drop targets the pane under the cursor, or else the active pane, or
                    // else the primary pane.
                    EditorWorkspace.MoveDocument(document, sourcePane, targetPane ?? EditorWorkspace.ActivePane ?? EditorWorkspace.PrimaryPane);
                    break;
            }

            // RemoveEmptySecondaryPane runs before the resync, so a move that empties the second
            // pane does not leave it showing.
            EditorWorkspace.RemoveEmptySecondaryPane();
            SyncActiveEditorFromPane(EditorWorkspace.ActivePane);
        }

        private void SplitEditor(EditorSplitLayout layout)
        {
            var document = ActiveEditorDocument;
            var source = EditorWorkspace.FindPaneContaining(document);
            // EnableSplit runs before the move, which targets SecondaryPane.
            EditorWorkspace.EnableSplit(layout);
            // A pane with several tabs gives its active one to the new pane; a single tab stays.
            if (document != null && source != null && source.Documents.Count > 1 && ReferenceEquals(source, EditorWorkspace.PrimaryPane))
                EditorWorkspace.MoveDocument(document, source, EditorWorkspace.SecondaryPane);
            SyncActiveEditorFromPane(EditorWorkspace.ActivePane);
        }

        private void AddEditorDocument(EditorDocumentViewModel document)
        {
            // New and opened documents go to the active pane, or to the primary pane when none is
            // active, and become its selected tab.
            var pane = EditorWorkspace.ActivePane ?? EditorWorkspace.PrimaryPane;
            pane.Documents.Add(document);
            pane.ActiveDocument = document;
            ActivateEditorPane(pane);
        }

        private void NewEditorDocument()
        {
            // With no path and empty text, the document is untitled until its first save.
            AddEditorDocument(new EditorDocumentViewModel(null, string.Empty));
        }

        private void OpenEditorDocument()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Loc.Get("Editor.Open.Filter"),
                Multiselect = true,
                CheckFileExists = true
            };
            // Several files can be picked, and all of them go through OpenEditorFilesFromPaths.
            if (dialog.ShowDialog(_ownerWindow) == true)
                OpenEditorFilesFromPaths(dialog.FileNames);
        }

        /// <summary>Binary files are refused; an already open file is brought to the front instead of opened twice.</summary>
        public void OpenEditorFilesFromPaths(string[] paths)
        {
            // A null array is treated as empty; blank or missing paths are skipped without a
            // message.
            foreach (var path in paths ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    continue;

                var name = Path.GetFileName(path);
                // Paths are compared case-insensitively. A path that is already open is activated
                // instead of reloaded, so unsaved edits in it are kept.
                var open = EditorWorkspace.Panes.SelectMany(p => p.Documents)
                    .FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
                if (open != null)
                {
                    var pane = EditorWorkspace.FindPaneContaining(open);
                    pane.ActiveDocument = open;
                    ActivateEditorPane(pane);
                    continue;
                }

                try
                {
                    // A refused file only sets the status; when several paths are opened, each
                    // later message overwrites EditorStatus, so the last one wins.
                    if (LooksBinary(path))
                    {
                        EditorStatus = Loc.Format("Editor.OpenRejected", name);
                        continue;
                    }

                    var document = new EditorDocumentViewModel(path, string.Empty);
                    // The text is read before the document is added, so a read error adds nothing.
                    document.LoadFromFile(path, ReadEditorText(path));
                    AddEditorDocument(document);
                    EditorStatus = Loc.Format("Editor.Opened", name);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only IO and access errors are caught here; any other exception leaves the
                    // loop.
                    EditorStatus = Loc.Format("Editor.OpenFailed", name, ex.Message);
                }
            }
        }

        /// <summary>The native check when present, else a NUL byte in the first 8 KB.</summary>
        internal static bool LooksBinary(string path)
        {
            // When the native check gives an answer, that answer is final.
            if (NativeEditorInterop.TryLooksBinary(path, out var isBinary))
                return isBinary;

            var buffer = new byte[8192];
            using (var stream = File.OpenRead(path))
            {
                // Only this one read is inspected, so a short file yields fewer than 8192 bytes.
                var read = stream.Read(buffer, 0, buffer.Length);
                // UTF-16 text has NULs in every other byte; its byte-order mark tells it apart.
                if (read >= 2 && ((buffer[0] == 0xFF && buffer[1] == 0xFE) || (buffer[0] == 0xFE && buffer[1] == 0xFF)))
                    return false;
                // Any NUL byte among the bytes read means binary; an empty file reads 0 bytes and
                // counts as text.
                return Array.IndexOf(buffer, (byte)0, 0, read) >= 0;
            }
        }

        private static string ReadEditorText(string path)
        {
            // The native read is tried first. If it fails or returns null, .NET reads the file,
            // using the native encoding guess when there is one and File.ReadAllText's own
            // detection otherwise.
            if (NativeEditorInterop.TryReadAllText(path, out var text) && text != null)
                return text;
            return NativeEditorInterop.TryDetectEncoding(path, out var encoding)
                ? File.ReadAllText(path, encoding)
                : File.ReadAllText(path);
        }

        private bool SaveEditorDocument(EditorDocumentViewModel document, bool saveAs)
        {
            if (document == null)
                return false;

            // Pulls the editor control's current text into the document before Text is read.
            document.SyncFromEditor();
            var path = document.FilePath;
            // An untitled document always asks for a path, as Save As does.
            if (saveAs || string.IsNullOrWhiteSpace(path))
            {
                // An untitled document suggests the localized untitled name plus .txt; any other
                // suggests its current file name.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = Loc.Get("Editor.Open.Filter"),
                    FileName = string.IsNullOrWhiteSpace(path) ? Loc.Get("Editor.Untitled") + ".txt" : Path.GetFileName(path),
                    OverwritePrompt = true
                };
                // Cancelling the dialog returns false, which CloseEditorDocument takes as keeping
                // the document open.
                if (dialog.ShowDialog(_ownerWindow) != true)
                    return false;
                path = dialog.FileName;
            }

            try
            {
                // The file is written as UTF-8 without a byte-order mark, whatever encoding it was
                // read in; null text writes an empty file.
                File.WriteAllText(path, document.Text ?? string.Empty, new UTF8Encoding(false));
                // The path and the saved state change only after the write succeeds, so a failed
                // Save As keeps the old path.
                document.FilePath = path;
                document.MarkSaved();
                EditorStatus = Loc.Format("Editor.Saved", Path.GetFileName(path));
                // Refreshes OpenEditorLocationCommand, among others, since its state depends on
                // FilePath.
                RaiseEditorCommandStates();
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                EditorStatus = Loc.Format("Editor.SaveFailed", Path.GetFileName(path), ex.Message);
                return false;
            }
        }

        private void CloseEditorDocument(EditorDocumentViewModel document)
        {
            if (document == null)
                return;

            document.SyncFromEditor();
            // A modified document asks first, with the title's trailing spaces and asterisks
            // trimmed for the message. After a confirmation, a failed or cancelled save keeps the
            // document open; if Confirm returns false, the document closes without saving.
            if (document.IsModified
                && Confirm("Editor.CloseConfirm.Title", Loc.Format("Editor.CloseConfirm.Message", document.DisplayTitle.TrimEnd(' ', '*')))
                && !SaveEditorDocument(document, false))
                return;

            var pane = EditorWorkspace.FindPaneContaining(document);
            if (pane == null)
                return;

            // The index is taken before removal so that a neighbouring tab can be chosen.
            var index = pane.Documents.IndexOf(document);
            pane.Documents.Remove(document);
            // Closing the selected tab selects the tab that moved into its place, or the new last
            // tab. With tabs A, B, C: closing C (index 2) selects B, and closing B selects C.
            if (ReferenceEquals(pane.ActiveDocument, document))
                pane.ActiveDocument = pane.Documents.Count > 0 ? pane.Documents[Math.Min(index, pane.Documents.Count - 1)] : null;
            // An emptied secondary pane is removed, and then the active document is resynced.
            EditorWorkspace.RemoveEmptySecondaryPane();
            SyncActiveEditorFromPane(EditorWorkspace.ActivePane);
        }

        private void ShowEditorFind(bool replace)
        {
            IsEditorFindVisible = true;
            IsEditorReplaceVisible = replace;
            // Focus is requested only if the view subscribed to the event.
            RequestEditorFindFocus?.Invoke();
        }

        private bool PrepareEditorFind()
        {
            // Find needs an active document and a non-empty query.
            if (ActiveEditorDocument == null || string.IsNullOrEmpty(EditorFindText))
                return false;
            // An invalid pattern is caught here, before the document's own search runs.
            if (EditorUseRegex && !IsValidRegex(EditorFindText))
            {
                EditorStatus = Loc.Get("Editor.Find.RegexInvalid");
                return false;
            }

            // Regex mode is handed to the document as a property, while match case and whole word
            // go as arguments.
            ActiveEditorDocument.EditorFindUseRegex = EditorUseRegex;
            return true;
        }

        private void EditorFind(bool forward)
        {
            if (!PrepareEditorFind())
                return;
            var found = forward
                ? ActiveEditorDocument.FindNext(EditorFindText, EditorMatchCase, EditorWholeWord, false)
                : ActiveEditorDocument.FindPrevious(EditorFindText, EditorMatchCase, EditorWholeWord);
            // A hit clears the status line.
            EditorStatus = found ? string.Empty : Loc.Get("Editor.FindNotFound");
        }

        private void EditorReplace(bool all)
        {
            if (!PrepareEditorFind())
                return;
            // A null replacement is treated as empty, so the matches are deleted.
            var replacement = EditorReplaceText ?? string.Empty;
            if (all)
            {
                var count = ActiveEditorDocument.ReplaceAll(EditorFindText, replacement, EditorMatchCase, EditorWholeWord);
                EditorStatus = Loc.Format("Editor.ReplaceAll.Done", count);
            }
            else if (ActiveEditorDocument.ReplaceNext(EditorFindText, replacement, EditorMatchCase, EditorWholeWord) == 0)
            {
                EditorStatus = Loc.Get("Editor.FindNotFound");
            }
        }

        private void EditorGoToLine(string text)
        {
            // Accepts whole numbers from 1 upward; 0, negative numbers and non-numeric text are
            // refused.
            if (!int.TryParse(text, out var line) || line < 1)
            {
                EditorStatus = Loc.Get("Editor.GoToLine.Invalid");
                return;
            }

            ActiveEditorDocument?.GoToLine(line);
        }

        private void SetEditorFontSize(object parameter)
        {
            if (ActiveEditorDocument == null)
                return;
            // A double parameter is used as it is; anything else is parsed with the invariant
            // culture, so "10.5" works but "10,5" does not.
            if (parameter is double size || double.TryParse(parameter?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out size))
                ActiveEditorDocument.ApplyFontSize(size);
        }

        /// <summary>
        /// Constructs the pattern only to see whether it parses; an ArgumentException means it is
        /// invalid.
        /// </summary>
        private static bool IsValidRegex(string pattern)
        {
            try
            {
                _ = new Regex(pattern);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Plain text is escaped, so a.b matches only a literal a.b. Whole word wraps the pattern
        /// in \b, so cpu becomes \bcpu\b. The matcher tests one line at a time.
        /// </summary>
        private Func<string, bool> BuildLineMatcher()
        {
            var query = EditorFindText ?? string.Empty;
            var options = EditorMatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            var pattern = EditorUseRegex ? query : Regex.Escape(query);
            if (EditorWholeWord)
                pattern = @"\b" + pattern + @"\b";
            // CultureInvariant keeps case-insensitive matching independent of the current culture.
            var regex = new Regex(pattern, options | RegexOptions.CultureInvariant);
            return regex.IsMatch;
        }

        /// <summary>
        /// These find-in-files checks report in EditorFindSummary rather than EditorStatus.
        /// </summary>
        private bool ValidateFindQuery()
        {
            if (string.IsNullOrEmpty(EditorFindText))
            {
                EditorFindSummary = Loc.Get("Editor.FindInFolder.NeedQuery");
                RequestEditorFindFocus?.Invoke();
                return false;
            }

            if (EditorUseRegex && !IsValidRegex(EditorFindText))
            {
                EditorFindSummary = Loc.Get("Editor.Find.RegexInvalid");
                return false;
            }

            return true;
        }

        private void FindInOpenDocuments()
        {
            if (!ValidateFindQuery())
                return;

            var matcher = BuildLineMatcher();
            // A snapshot of every pane's documents, so each document is searched once.
            var documents = EditorWorkspace.Panes.SelectMany(p => p.Documents).ToList();
            var results = new List<EditorFindMatchResult>();
            foreach (var document in documents)
            {
                // The unsaved editor text is searched, not the file on disk.
                document.SyncFromEditor();
                // Untitled documents are keyed by their title. Lines are split on \n, and
                // AddLineMatches strips any trailing \r.
                AddLineMatches(results, document.FilePath ?? document.DisplayTitle, (document.Text ?? string.Empty).Split('\n'), matcher);
            }

            ShowFindResults(results);
            // Reports the matches against the number of documents searched.
            EditorFindSummary = Loc.Format("Editor.FindInFiles.OpenDocsResult", results.Count, documents.Count);
        }

        private void FindInFolder()
        {
            if (!ValidateFindQuery())
                return;
            var folder = EditorFindFolderPath;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                EditorFindSummary = Loc.Get("Editor.FindInFolder.NeedFolder");
                RequestEditorFindFolderFocus?.Invoke();
                return;
            }

            // The matcher is built on the UI thread from the current options, so edits to the find
            // box do not affect a running search.
            var matcher = BuildLineMatcher();
            var cancellation = new CancellationTokenSource();
            // The field lets the cancel command reach this run; it is cleared when the run ends.
            _editorFolderSearchCancellation = cancellation;
            IsEditorFolderSearchRunning = true;
            EditorFindSummary = Loc.Get("Editor.FindInFolder.Searching");
            // Progress is created on the UI thread, so its callback posts back there.
            var progress = new Progress<(int Files, int Matches)>(p =>
                EditorFindSummary = Loc.Format("Editor.FindInFolder.Progress", p.Files, p.Matches));

            // The continuation runs on the UI thread through the captured context, so it can
            // update bindings and the results list.
            Task.Run(() => SearchFolder(folder, matcher, cancellation.Token, progress), cancellation.Token).ContinueWith(task =>
            {
                IsEditorFolderSearchRunning = false;
                _editorFolderSearchCancellation = null;
                // A cancel request wins even if the search finished; a cancelled task comes from
                // ThrowIfCancellationRequested with the same token.
                if (task.IsCanceled || cancellation.IsCancellationRequested)
                    EditorFindSummary = Loc.Get("Editor.FindInFolder.Cancelled");
                else if (task.IsFaulted)
                    EditorFindSummary = Loc.Get("Editor.FindInFolder.Failed");
                else
                {
                    ShowFindResults(task.Result);
                    EditorFindSummary = task.Result.Count == 0
                        ? Loc.Get("Editor.FindInFolder.NoMatches")
                        : Loc.Format("Editor.FindInFiles.FolderResult", task.Result.Count, folder);
                }

                // The token source is disposed once the run is over, after it has been cleared
                // from the field above.
                cancellation.Dispose();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Every text file under the folder (subfolders included), line by line; binary files are skipped.</summary>
        internal static List<EditorFindMatchResult> SearchFolder(
            string folder,
            Func<string, bool> matcher,
            CancellationToken token,
            IProgress<(int Files, int Matches)> progress)
        {
            // files counts every path visited, skipped ones included.
            var results = new List<EditorFindMatchResult>();
            var files = 0;
            foreach (var path in EnumerateFilesSafe(folder))
            {
                // Cancellation is checked once per file, so a long file is finished before the
                // search stops.
                token.ThrowIfCancellationRequested();
                files++;
                // Files that cannot be read are skipped without a message.
                try
                {
                    var info = new FileInfo(path);
                    // Empty, oversized and binary files are skipped but still counted.
                    if (info.Length == 0 || info.Length > MaxSearchFileBytes || LooksBinary(path))
                        continue;
                    // File.ReadLines reads the file line by line, not whole.
                    AddLineMatches(results, path, File.ReadLines(path), matcher);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }

                // Progress is reported every 64 files: files & 63 is 0 at 64, 128, 192 and so on.
                if ((files & 63) == 0)
                    progress?.Report((files, results.Count));
                // AddLineMatches stops at the cap within a file, and this check ends the file loop
                // too, so at most MaxFindResults results come back.
                if (results.Count >= MaxFindResults)
                    break;
            }

            return results;
        }

        private static IEnumerable<string> EnumerateFilesSafe(string root)
        {
            // A depth-first walk with an explicit stack; a folder that cannot be listed is skipped
            // together with everything beneath it.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var directory = pending.Pop();
                string[] files;
                string[] children;
                try
                {
                    files = Directory.GetFiles(directory);
                    // Both listings are read before any file is yielded, so an error in either one
                    // skips the whole folder.
                    children = Directory.GetDirectories(directory);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    continue;
                }

                foreach (var file in files)
                    yield return file;
                // Subfolders are pushed after the folder's files are yielded, so the last
                // subfolder listed is searched first.
                foreach (var child in children)
                    pending.Push(child);
            }
        }

        private static void AddLineMatches(List<EditorFindMatchResult> results, string path, IEnumerable<string> lines, Func<string, bool> matcher)
        {
            // Line numbers are 1-based.
            var number = 0;
            foreach (var raw in lines)
            {
                number++;
                // Strips the \r left by splitting CRLF text on \n; the preview is trimmed on both
                // sides, but matching uses the untrimmed line.
                var line = raw.TrimEnd('\r');
                if (!matcher(line))
                    continue;
                results.Add(new EditorFindMatchResult { FilePath = path, LineNumber = number, Preview = line.Trim() });
                // Stops at the cap, even in the middle of a file.
                if (results.Count >= MaxFindResults)
                    return;
            }
        }

        private void ShowFindResults(IEnumerable<EditorFindMatchResult> results)
        {
            // ReplaceAll swaps the collection's contents for one view model per result.
            ReplaceAll(EditorFindResults, results.Select(r => new EditorFindResultItemViewModel(r)));
        }

        private void BrowseEditorFindFolder()
        {
            var folder = FolderBrowserHelper.PickFolder(EditorFindFolderPath);
            // A cancelled pick leaves the folder unchanged.
            if (string.IsNullOrWhiteSpace(folder))
                return;
            EditorFindFolderPath = folder;
            EditorFindSummary = Loc.Format("Editor.FindInFolder.Selected", folder);
        }

        private void OpenEditorFindResult(EditorFindResultItemViewModel result)
        {
            if (result == null)
                return;

            // An open document is matched by path, or by title when untitled, case-insensitively;
            // this is the same key FindInOpenDocuments stores.
            var document = EditorWorkspace.Panes.SelectMany(p => p.Documents)
                .FirstOrDefault(d => string.Equals(d.FilePath ?? d.DisplayTitle, result.FilePath, StringComparison.OrdinalIgnoreCase));
            // A result file that is not open is opened first; after a successful open,
            // OpenEditorFilesFromPaths leaves it as the active document.
            if (document == null && File.Exists(result.FilePath))
            {
                OpenEditorFilesFromPaths(new[] { result.FilePath });
                document = ActiveEditorDocument;
            }

            if (document == null)
            {
                EditorFindSummary = Loc.Get("Editor.FindInFolder.JumpFailed");
                return;
            }

            var pane = EditorWorkspace.FindPaneContaining(document);
            pane.ActiveDocument = document;
            ActivateEditorPane(pane);
            // Jumps to the line number stored when the search ran.
            document.GoToLine(result.LineNumber);
        }

        private void OpenEditorLocation()
        {
            var path = ActiveEditorDocument?.FilePath;
            try
            {
                // explorer.exe /select opens the folder with the file selected; the path is quoted
                // so that spaces survive.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to start Explorer only updates the status.
                EditorStatus = Loc.Format("Editor.OpenLocationFailed", ex.Message);
            }
        }
    }
}
