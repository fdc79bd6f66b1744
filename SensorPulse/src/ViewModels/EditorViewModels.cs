/*
 * View models for a tabbed text editor: per-document state mirrored into a TextEditorControl,
 * panes that hold document lists, and a workspace that arranges one or two panes.
 * EditorDocumentViewModel pushes its text, rich XAML, font and syntax settings into an attached
 * control, and handlers on that control pull edits, caret moves and zoom changes back. Two
 * suppression flags keep those two directions from echoing each other and keep loads that the code
 * makes itself from flagging the document as modified. A pane syncs its outgoing active document
 * before switching. The workspace moves documents between panes and collapses a split by moving
 * everything into pane 0.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using SensorPulse.Controls;
using SensorPulse.Helpers;

namespace SensorPulse.ViewModels;

public sealed class EditorFindResultItemViewModel
{
    internal EditorFindResultItemViewModel(EditorFindMatchResult match)
    {
        FilePath = match?.FilePath ?? string.Empty;
        LineNumber = match?.LineNumber ?? 0;
        Preview = match?.Preview ?? string.Empty;
    }

    public string FilePath { get; }
    public int LineNumber { get; }
    public string Preview { get; }

    public string DisplayFile =>
        !string.IsNullOrWhiteSpace(FilePath)
            ? Path.GetFileName(FilePath)
            : string.Empty;

    /// <summary>
    /// Example: FilePath "C:\src\a.txt" with LineNumber 42 gives "a.txt:42"; a blank path gives an
    /// empty string whatever the line number.
    /// </summary>
    public string DisplayLocation =>
        !string.IsNullOrWhiteSpace(FilePath)
            ? DisplayFile + ":" + LineNumber
            : string.Empty;
}

/// <summary>
/// Holds one open document's state, whether or not a TextEditorControl is attached. While detached,
/// the state lives only here; once attached, the control is the live copy and this object is
/// refreshed from its events or by SyncFromEditor.
/// </summary>
public sealed class EditorDocumentViewModel : ObservableObject
{
    private string _text = string.Empty;
    private string _richDocumentXaml;
    private string _filePath;
    private bool _isModified;
    /// <summary>
    /// Defaults to a fresh GUID in "N" format (32 hex digits, no hyphens); the constructor replaces
    /// it only with a non-blank session id.
    /// </summary>
    private string _sessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// While true, the Text setter leaves IsModified alone; it is raised around programmatic loads
    /// and syncs.
    /// </summary>
    private bool _suppressModified;
    /// <summary>
    /// While true, the IsRichText and BaseFontSize setters do not write back to the control, and
    /// user font-size events are ignored, so values just read from the control are not echoed into
    /// it.
    /// </summary>
    private bool _suppressEditorPush;
    private double _baseFontSize = 13d;
    private string _baseFontFamilyName = "Consolas";
    private bool _isRichText;
    private TextSyntaxMode _syntaxMode;
    /// <summary>
    /// At most one attached control; when null, most commands below do nothing or return false/0.
    /// </summary>
    private TextEditorControl _editor;

    public EditorDocumentViewModel(string filePath, string text, string sessionId = null)
    {
        _filePath = filePath;
        _text = text ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(sessionId))
            _sessionId = sessionId;
    }

    public string SessionId => _sessionId;

    public string Text
    {
        get => _text;
        set
        {
            // Null is normalised to an empty string, so Text is never null; nothing happens when
            // SetProperty reports no change. This setter does not push text into the control.
            if (!SetProperty(ref _text, value ?? string.Empty))
                return;

            if (!_suppressModified)
                IsModified = true;

            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(CharacterCount));
        }
    }

    public string RichDocumentXaml
    {
        get => _richDocumentXaml;
        set => SetProperty(ref _richDocumentXaml, value);
    }

    public string FilePath
    {
        get => _filePath;
        set
        {
            if (!SetProperty(ref _filePath, value))
                return;

            if (_editor != null)
                _editor.FilePath = value;

            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(SyntaxModeDisplay));
        }
    }

    public bool IsModified
    {
        get => _isModified;
        set
        {
            if (!SetProperty(ref _isModified, value))
                return;

            OnPropertyChanged(nameof(DisplayTitle));
        }
    }

    public bool IsRichText
    {
        get => _isRichText;
        set
        {
            if (!SetProperty(ref _isRichText, value))
                return;

            // Skipped during SyncFromEditor so the rich flag just read from the control is not
            // written back to it.
            if (!_suppressEditorPush && _editor != null)
                _editor.IsRichTextMode = value;
        }
    }

    public TextSyntaxMode SyntaxMode
    {
        get => _syntaxMode;
        set
        {
            if (!SetProperty(ref _syntaxMode, value))
                return;

            if (_editor != null)
                _editor.SyntaxMode = value;

            OnPropertyChanged(nameof(SyntaxModeDisplay));
        }
    }

    public bool IsUntitled => string.IsNullOrWhiteSpace(FilePath);
    public int CharacterCount => Text?.Length ?? 0;

    public string DisplayTitle
    {
        get
        {
            // Example: "notes.txt" with unsaved edits shows "notes.txt *"; with no path the
            // localized "Editor.Untitled" text is used.
            var name = IsUntitled ? Loc.Get("Editor.Untitled") : Path.GetFileName(FilePath);
            return IsModified ? name + " *" : name;
        }
    }

    /// <summary>
    /// The localization key is built from the enum member name, e.g. "Editor.Syntax.Auto".
    /// </summary>
    public string SyntaxModeDisplay => Loc.Get("Editor.Syntax." + SyntaxMode);
    public int CaretLineDisplay { get; private set; } = 1;
    public int CaretColumnDisplay { get; private set; } = 1;
    /// <summary>
    /// Zoom is relative to the 13-point default: 19.5 gives 150, and 14 gives 107.69, which rounds
    /// to 108.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(BaseFontSize / 13d * 100d, MidpointRounding.AwayFromZero);
    public string ZoomDisplay => ZoomPercent + "%";

    public double BaseFontSize
    {
        get => _baseFontSize;
        set
        {
            // The value is clamped before the comparison, so an out-of-range request stores the
            // limit and counts as no change if that limit is already set.
            var clamped = EditorFontSizeLimits.ClampBase(value);
            if (!SetProperty(ref _baseFontSize, clamped))
                return;

            NotifyZoomPropertiesChanged();
            if (!_suppressEditorPush)
                _editor?.SetBaseFontSize(clamped);
        }
    }

    public string BaseFontFamilyName
    {
        get => _baseFontFamilyName;
        set
        {
            // A blank name falls back to "Consolas"; unlike the font size, the family is pushed to
            // the control even during a sync.
            var resolved = string.IsNullOrWhiteSpace(value) ? "Consolas" : value;
            if (!SetProperty(ref _baseFontFamilyName, resolved))
                return;

            OnPropertyChanged(nameof(BaseFontFamily));
            _editor?.SetBaseFontFamily(new FontFamily(resolved));
        }
    }

    public FontFamily BaseFontFamily => new(_baseFontFamilyName);

    public bool HasFormattingSelection() =>
        _editor?.HasFormattingSelection() == true;

    /// <summary>
    /// Resets both this object and the control. The control calls are needed because the
    /// RichDocumentXaml setter never reaches the control and the setters above skip unchanged
    /// values.
    /// </summary>
    public void ResetDefaultFormatting()
    {
        BaseFontSize = 13d;
        BaseFontFamilyName = "Consolas";
        IsRichText = false;
        RichDocumentXaml = null;
        if (_editor == null)
            return;

        _editor.ClearFormattingSelectionCache();
        _editor.IsRichTextMode = false;
        _editor.RichDocumentXaml = null;
        _editor.SetBaseFontSize(13d);
        _editor.SetBaseFontFamily(new FontFamily("Consolas"));
    }

    /// <summary>
    /// Ignores null and the control already attached, and detaches a previous control first, which
    /// syncs its content back. It then pushes path, syntax and fonts, loads stored content,
    /// refreshes the caret and focuses the control when this document should have focus.
    /// </summary>
    public void AttachEditor(TextEditorControl editor)
    {
        if (editor == null)
            return;

        if (ReferenceEquals(_editor, editor))
            return;

        if (_editor != null)
            DetachEditor(_editor);

        _editor = editor;
        // Removing each handler before adding it keeps a handler from being registered twice on
        // the same control.
        _editor.ContentChanged -= OnEditorContentChanged;
        _editor.ContentChanged += OnEditorContentChanged;
        _editor.CaretPositionChanged -= OnEditorCaretPositionChanged;
        _editor.CaretPositionChanged += OnEditorCaretPositionChanged;
        _editor.UserBaseFontSizeChanged -= OnEditorUserBaseFontSizeChanged;
        _editor.UserBaseFontSizeChanged += OnEditorUserBaseFontSizeChanged;
        _editor.FilePath = FilePath;
        _editor.SyntaxMode = SyntaxMode;
        _editor.SetBaseFontSize(BaseFontSize);
        _editor.SetBaseFontFamily(BaseFontFamily);
        _editor.ClearFormattingSelectionCache();
        // The flag covers any Text setter use during the load, and try/finally restores it even if
        // loading throws.
        _suppressModified = true;
        try
        {
            ApplyStoredContentToEditor();
        }
        finally
        {
            _suppressModified = false;
        }

        UpdateCaretFromEditor();

        if (ShouldFocusOnAttach())
            _editor.FocusEditor();
    }

    /// <summary>
    /// Focuses when no tools view model is found for the control, or when that view model's active
    /// editor document is this one, so attaching an inactive tab does not take focus.
    /// </summary>
    private bool ShouldFocusOnAttach()
    {
        if (_editor == null)
            return false;

        var tools = EditorViewHelper.FindToolsViewModel(_editor);
        return tools == null || ReferenceEquals(tools.ActiveEditorDocument, this);
    }

    private void ApplyStoredContentToEditor()
    {
        if (_editor == null)
            return;

        _editor.LoadDocumentContent(Text, RichDocumentXaml);
    }

    /// <summary>
    /// Only the currently attached control is detached. Handlers are removed first, then a final
    /// sync copies the control's content here before the reference is dropped.
    /// </summary>
    public void DetachEditor(TextEditorControl editor)
    {
        if (!ReferenceEquals(_editor, editor))
            return;

        editor.ContentChanged -= OnEditorContentChanged;
        editor.CaretPositionChanged -= OnEditorCaretPositionChanged;
        editor.UserBaseFontSizeChanged -= OnEditorUserBaseFontSizeChanged;
        SyncFromEditor(editor);
        _editor = null;
    }

    /// <summary>
    /// Copies the control's state into the backing fields and raises notifications directly, so
    /// nothing is marked modified or pushed back. Defaults to the attached control and does nothing
    /// when there is none.
    /// </summary>
    public void SyncFromEditor(TextEditorControl editor = null)
    {
        editor ??= _editor;
        if (editor == null)
            return;

        // Flushes pending edits first so the reads below see the control's latest content.
        editor.FlushToDocument();
        _suppressModified = true;
        _suppressEditorPush = true;

        try
        {
            var plain = editor.GetPlainText() ?? string.Empty;
            var xaml = editor.GetRichDocumentXaml();
            // A document counts as rich when the control is in rich mode or returned non-blank
            // XAML.
            var richText = editor.IsRichTextMode || !string.IsNullOrWhiteSpace(xaml);

            // Ordinal comparison; notifications fire only for real differences.
            if (!string.Equals(_text, plain, StringComparison.Ordinal))
            {
                _text = plain;
                OnPropertyChanged(nameof(Text));
                OnPropertyChanged(nameof(CharacterCount));
            }

            if (!string.Equals(_richDocumentXaml, xaml, StringComparison.Ordinal))
            {
                _richDocumentXaml = xaml;
                OnPropertyChanged(nameof(RichDocumentXaml));
            }

            if (_isRichText != richText)
            {
                _isRichText = richText;
                OnPropertyChanged(nameof(IsRichText));
            }

            SyncBaseFontSizeFromEditor(editor.FontSize);
        }
        finally
        {
            _suppressEditorPush = false;
            _suppressModified = false;
        }
    }

    /// <summary>
    /// Ignores events from any control other than the attached one, and events raised while a sync
    /// is running.
    /// </summary>
    private void OnEditorUserBaseFontSizeChanged(object sender, double fontSize)
    {
        if (sender != _editor || _suppressEditorPush)
            return;

        SyncBaseFontSizeFromEditor(fontSize);
    }

    private void SyncBaseFontSizeFromEditor(double fontSize)
    {
        var clamped = EditorFontSizeLimits.ClampBase(fontSize);
        // A difference under 0.01 is treated as equal: 13.004 against 13 changes nothing. The
        // field is written directly so the new size is not pushed back to the control.
        if (Math.Abs(_baseFontSize - clamped) < 0.01)
            return;

        _baseFontSize = clamped;
        OnPropertyChanged(nameof(BaseFontSize));
        NotifyZoomPropertiesChanged();
    }

    private void NotifyZoomPropertiesChanged()
    {
        OnPropertyChanged(nameof(ZoomPercent));
        OnPropertyChanged(nameof(ZoomDisplay));
    }

    /// <summary>
    /// Resets the document to plain text with default fonts and Auto syntax under a new path, then
    /// clears IsModified. If a control is attached, its state is set to match and it receives the
    /// text directly.
    /// </summary>
    public void LoadFromFile(string filePath, string text)
    {
        _suppressModified = true;
        try
        {
            FilePath = filePath;
            // Written to the field so the Text setter's modified marking is bypassed; Text is
            // notified further down.
            _text = text ?? string.Empty;
            RichDocumentXaml = null;
            BaseFontSize = 13d;
            BaseFontFamilyName = "Consolas";
            IsRichText = false;
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(CharacterCount));
            OnPropertyChanged(nameof(SyntaxModeDisplay));
            // Cleared after the setters above so the document ends unmodified.
            IsModified = false;
            if (_editor != null)
            {
                _editor.FilePath = filePath;
                _editor.SyntaxMode = TextSyntaxMode.Auto;
                _editor.IsRichTextMode = false;
                _editor.RichDocumentXaml = null;
                _editor.ClearFormattingSelectionCache();
                _editor.SetBaseFontSize(BaseFontSize);
                _editor.SetBaseFontFamily(BaseFontFamily);
                _editor.Text = _text;
            }
            SyntaxMode = TextSyntaxMode.Auto;
        }
        finally
        {
            _suppressModified = false;
        }
    }

    /// <summary>
    /// Unlike SyncFromEditor, this path marks the document modified. It does so only when at least
    /// one of text, XAML or rich flag actually differs from what is stored.
    /// </summary>
    private void OnEditorContentChanged(object sender, EventArgs e)
    {
        if (_editor == null)
            return;

        var changed = false;
        var plain = _editor.GetPlainText();
        if (!string.Equals(_text, plain, StringComparison.Ordinal))
        {
            _text = plain;
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(CharacterCount));
            changed = true;
        }

        var xaml = _editor.GetRichDocumentXaml();
        if (!string.Equals(_richDocumentXaml, xaml, StringComparison.Ordinal))
        {
            _richDocumentXaml = xaml;
            OnPropertyChanged(nameof(RichDocumentXaml));
            changed = true;
        }

        var richText = _editor.IsRichTextMode || !string.IsNullOrWhiteSpace(xaml);
        if (_isRichText != richText)
        {
            _isRichText = richText;
            OnPropertyChanged(nameof(IsRichText));
            changed = true;
        }

        if (!changed)
            return;

        IsModified = true;
        OnPropertyChanged(nameof(DisplayTitle));
    }

    private void OnEditorCaretPositionChanged(object sender, EventArgs e)
    {
        UpdateCaretFromEditor();
    }

    /// <summary>
    /// Copies the control's caret line and column and notifies both; the displayed values stay at
    /// their last value (initially 1) while no control is attached.
    /// </summary>
    private void UpdateCaretFromEditor()
    {
        if (_editor == null)
            return;

        CaretLineDisplay = _editor.CaretLine;
        CaretColumnDisplay = _editor.CaretColumn;
        OnPropertyChanged(nameof(CaretLineDisplay));
        OnPropertyChanged(nameof(CaretColumnDisplay));
    }

    /// <summary>
    /// Restores a saved tab. Fields are written directly so no setter pushes partial state into the
    /// control; notifications are raised afterwards, then the control receives path, syntax, fonts
    /// and content.
    /// </summary>
    public void LoadFromSession(string filePath, string text, string richDocumentXaml, bool isRichText, TextSyntaxMode syntaxMode, bool isModified, double baseFontSize = 13d, string baseFontFamilyName = null)
    {
        _suppressModified = true;
        try
        {
            _filePath = filePath;
            _text = text ?? string.Empty;
            RichDocumentXaml = richDocumentXaml;
            _isRichText = isRichText;
            _syntaxMode = syntaxMode;
            // A size of zero or below falls back to 13, and anything else is clamped: 0 gives 13.
            _baseFontSize = baseFontSize > 0 ? EditorFontSizeLimits.ClampBase(baseFontSize) : 13d;
            _baseFontFamilyName = string.IsNullOrWhiteSpace(baseFontFamilyName) ? "Consolas" : baseFontFamilyName;
            // The saved modified state is restored as-is, so a tab saved with unsaved edits
            // reopens still marked modified.
            IsModified = isModified;
            OnPropertyChanged(nameof(FilePath));
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(CharacterCount));
            OnPropertyChanged(nameof(IsRichText));
            OnPropertyChanged(nameof(SyntaxModeDisplay));
            OnPropertyChanged(nameof(IsUntitled));
            OnPropertyChanged(nameof(BaseFontSize));
            OnPropertyChanged(nameof(BaseFontFamilyName));
            OnPropertyChanged(nameof(BaseFontFamily));
            NotifyZoomPropertiesChanged();
            if (_editor != null)
            {
                _editor.FilePath = filePath;
                _editor.SyntaxMode = syntaxMode;
                _editor.SetBaseFontSize(_baseFontSize);
                _editor.SetBaseFontFamily(BaseFontFamily);
                _editor.ClearFormattingSelectionCache();
                ApplyStoredContentToEditor();
            }
        }
        finally
        {
            _suppressModified = false;
        }
    }

    public void MarkSaved()
    {
        IsModified = false;
        OnPropertyChanged(nameof(DisplayTitle));
    }

    public void FocusEditor() => _editor?.FocusEditor();

    public void ApplyForegroundColor(Brush brush) => _editor?.ApplyForegroundColor(brush);

    public void ToggleBold() => _editor?.ToggleBold();

    public void ToggleItalic() => _editor?.ToggleItalic();

    public void ToggleUnderline() => _editor?.ToggleUnderline();

    public void ApplyFontFamily(FontFamily fontFamily) => _editor?.ApplyFontFamily(fontFamily);

    /// <summary>
    /// With a selection, only the selection changes; otherwise the size becomes the document's base
    /// size. Without a control, nothing changes, not even BaseFontSize.
    /// </summary>
    public void ApplyFontSize(double fontSize)
    {
        if (_editor == null)
            return;

        if (_editor.HasFormattingSelection())
            _editor.ApplyFontSizeToSelection(fontSize);
        else
            BaseFontSize = fontSize;
    }

    public void ApplyFontSizeToSelection(double fontSize) =>
        _editor?.ApplyFontSizeToSelection(fontSize);

    /// <summary>
    /// Without a selection, the base size moves by delta within the limits: 13 with delta 2 gives
    /// 15.
    /// </summary>
    public void AdjustFontSize(double delta)
    {
        if (_editor == null)
            return;

        if (_editor.HasFormattingSelection())
            _editor.AdjustFontSize(delta);
        else
            BaseFontSize = EditorFontSizeLimits.ClampBase(BaseFontSize + delta);
    }

    public bool IsEditorAttached => _editor != null;

    /// <summary>
    /// Find and replace methods return false or 0 without a control and pass EditorFindUseRegex
    /// through to the control.
    /// </summary>
    public bool FindNext(string query, bool matchCase, bool wholeWord, bool fromStart) =>
        _editor != null && _editor.FindNext(query, matchCase, wholeWord, fromStart, EditorFindUseRegex);

    public bool FindPrevious(string query, bool matchCase, bool wholeWord) =>
        _editor != null && _editor.FindPrevious(query, matchCase, wholeWord, EditorFindUseRegex);

    public int ReplaceNext(string query, string replacement, bool matchCase, bool wholeWord) =>
        _editor?.ReplaceNext(query, replacement, matchCase, wholeWord, EditorFindUseRegex) ?? 0;

    public int ReplaceAll(string query, string replacement, bool matchCase, bool wholeWord) =>
        _editor?.ReplaceAll(query, replacement, matchCase, wholeWord, EditorFindUseRegex) ?? 0;

    public bool EditorFindUseRegex { get; set; }

    public void GoToLine(int lineNumber) => _editor?.GoToLine(lineNumber);

    public void DuplicateLine() => _editor?.DuplicateLine();

    public void ToggleLineComment() => _editor?.ToggleLineComment();
}

/// <summary>
/// Pairs a display name with the brush it applies.
/// </summary>
public sealed class EditorColorOption
{
    public EditorColorOption(string name, Brush brush)
    {
        Name = name;
        Brush = brush;
    }

    public string Name { get; }
    public Brush Brush { get; }
}

public sealed class EditorPaneViewModel : ObservableObject
{
    private EditorDocumentViewModel _activeDocument;

    /// <summary>
    /// The index identifies the pane's position; the workspace creates pane 0 first and pane 1 as
    /// the secondary pane.
    /// </summary>
    public EditorPaneViewModel(int paneIndex)
    {
        PaneIndex = paneIndex;
    }

    public int PaneIndex { get; }
    public ObservableCollection<EditorDocumentViewModel> Documents { get; } = new();

    /// <summary>
    /// Setting the same document again does nothing. Otherwise the outgoing document is synced from
    /// its control first, so its latest edits are kept before the switch.
    /// </summary>
    public EditorDocumentViewModel ActiveDocument
    {
        get => _activeDocument;
        set
        {
            if (ReferenceEquals(_activeDocument, value))
                return;

            _activeDocument?.SyncFromEditor();
            SetProperty(ref _activeDocument, value);
        }
    }

    public bool ContainsDocument(EditorDocumentViewModel document) =>
        document != null && Documents.Contains(document);

    /// <summary>
    /// Documents not in this pane are ignored.
    /// </summary>
    public void ActivateDocument(EditorDocumentViewModel document)
    {
        if (document != null && Documents.Contains(document))
            ActiveDocument = document;
    }
}

/// <summary>
/// Manages editor pane layout and document placement.
/// </summary>
public sealed class EditorWorkspaceViewModel : ObservableObject
{
    private EditorSplitLayout _splitLayout = EditorSplitLayout.None;
    private double _splitRatio = 0.5;
    private EditorPaneViewModel _activePane;

    public EditorWorkspaceViewModel()
    {
        Panes = new ObservableCollection<EditorPaneViewModel>();
        var primaryPane = new EditorPaneViewModel(0);
        Panes.Add(primaryPane);
        ActivePane = primaryPane;
    }

    public ObservableCollection<EditorPaneViewModel> Panes { get; }

    public EditorSplitLayout SplitLayout
    {
        get => _splitLayout;
        set
        {
            if (!SetProperty(ref _splitLayout, value))
                return;

            OnPropertyChanged(nameof(IsSplit));
        }
    }

    public double SplitRatio
    {
        get => _splitRatio;
        // Clamped to 0.2–0.8: 0.95 becomes 0.8 and 0.1 becomes 0.2.
        set => SetProperty(ref _splitRatio, Math.Max(0.2, Math.Min(0.8, value)));
    }

    public EditorPaneViewModel ActivePane
    {
        get => _activePane;
        set => SetProperty(ref _activePane, value);
    }

    public EditorPaneViewModel PrimaryPane => Panes.Count > 0 ? Panes[0] : null;

    public EditorPaneViewModel SecondaryPane => Panes.Count > 1 ? Panes[1] : null;

    /// <summary>
    /// Needs both a split layout and a second pane; either one alone does not count as split.
    /// </summary>
    public bool IsSplit => SplitLayout != EditorSplitLayout.None && Panes.Count > 1;

    public EditorPaneViewModel FindPaneContaining(EditorDocumentViewModel document)
    {
        return Panes.FirstOrDefault(pane => pane.ContainsDocument(document));
    }

    /// <summary>
    /// Removes the document from a different source pane, choosing the tab at the same index, or
    /// the new last tab, as that pane's active document. It then adds the document to the target if
    /// absent and activates both. Example: removing index 2 of 3 leaves 2 tabs, so index 1 becomes
    /// active.
    /// </summary>
    public void MoveDocument(EditorDocumentViewModel document, EditorPaneViewModel sourcePane, EditorPaneViewModel targetPane)
    {
        if (document == null || targetPane == null)
            return;

        if (sourcePane != null && !ReferenceEquals(sourcePane, targetPane) && sourcePane.Documents.Contains(document))
        {
            var index = sourcePane.Documents.IndexOf(document);
            sourcePane.Documents.Remove(document);
            if (ReferenceEquals(sourcePane.ActiveDocument, document))
                sourcePane.ActiveDocument = sourcePane.Documents.Count > 0
                    ? sourcePane.Documents[Math.Max(0, Math.Min(index, sourcePane.Documents.Count - 1))]
                    : null;
        }

        if (!targetPane.Documents.Contains(document))
            targetPane.Documents.Add(document);

        targetPane.ActiveDocument = document;
        ActivePane = targetPane;
    }

    /// <summary>
    /// Adds pane 1 only when there is just the primary pane; it never creates a third pane.
    /// </summary>
    public void EnsureSecondaryPane()
    {
        if (Panes.Count > 1)
            return;

        Panes.Add(new EditorPaneViewModel(1));
    }

    public void EnableSplit(EditorSplitLayout layout)
    {
        if (layout == EditorSplitLayout.None)
        {
            CollapseToPrimaryPane();
            return;
        }

        EnsureSecondaryPane();
        SplitLayout = layout;
    }

    /// <summary>
    /// Empties the last pane into pane 0 until one pane remains. ToList takes a snapshot because
    /// MoveDocument removes from source.Documents during the loop.
    /// </summary>
    public void CollapseToPrimaryPane()
    {
        while (Panes.Count > 1)
        {
            var source = Panes[Panes.Count - 1];
            var target = Panes[0];
            foreach (var document in source.Documents.ToList())
                MoveDocument(document, source, target);

            Panes.RemoveAt(Panes.Count - 1);
        }

        SplitLayout = EditorSplitLayout.None;
        ActivePane = Panes[0];
    }

    /// <summary>
    /// Removes pane 1 only when it has no documents. IsSplit is raised explicitly because it
    /// changes with the pane count even when SplitLayout was already None and the setter raises
    /// nothing.
    /// </summary>
    public void RemoveEmptySecondaryPane()
    {
        if (Panes.Count <= 1 || SecondaryPane == null)
            return;

        if (SecondaryPane.Documents.Count > 0)
            return;

        Panes.RemoveAt(1);
        SplitLayout = EditorSplitLayout.None;
        OnPropertyChanged(nameof(IsSplit));

        if (ActivePane == null || !Panes.Contains(ActivePane))
            ActivePane = PrimaryPane;
    }
}
