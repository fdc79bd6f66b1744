/*
 * Hosts one editor with two editing surfaces: a plain TextBox (EditorBox) with a syntax-coloured
 * FlowDocument drawn in HighlightBox and scrolled in step with it, and a RichTextBox (EditRichBox)
 * for formatted text, chosen by IsRichTextMode. Edits go from the boxes' text-changed handlers
 * into three one-shot DispatcherTimers, which delay highlighting, line numbering and the write of
 * Text and RichDocumentXaml back to bindings, followed by ContentChanged. The _internalTextChange
 * and _loadingDocument flags keep programmatic writes from coming back through property callbacks
 * and handlers. Search, replace, go-to-line and formatting all work on plain-text offsets, which
 * rich mode maps to TextPointers by walking the document. Formatting a code-mode selection
 * switches the control to rich mode first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SensorPulse.Helpers;

namespace SensorPulse.Controls;

public partial class TextEditorControl : UserControl
{
    /// <summary>
    /// Delay before highlighting text longer than DebouncedHighlightMinLength; shorter text is
    /// highlighted on every change without waiting.
    /// </summary>
    private const int HighlightDelayMs = 450;
    /// <summary>
    /// Pause after the last edit before PushContentToBindings writes the bound properties and
    /// raises ContentChanged; FlushToDocument skips this wait.
    /// </summary>
    private const int SyncDelayMs = 350;
    /// <summary>
    /// Pause before the line-number gutter is rebuilt, so quick typing rebuilds it once rather than
    /// on every key.
    /// </summary>
    private const int LineNumberDelayMs = 120;
    /// <summary>Вище цього обсягу тексту підсвітка — за таймером, без обробки після кожного символу.</summary>
    private const int DebouncedHighlightMinLength = 128 * 1024;
    /// <summary>
    /// Each tick handler stops its own timer, so the timers fire once, and every Schedule* method
    /// calls Stop then Start to push the tick back. With keys 100 ms apart, the 350 ms sync fires
    /// only 350 ms after the last key.
    /// </summary>
    private readonly DispatcherTimer _highlightTimer;
    private readonly DispatcherTimer _syncTimer;
    private readonly DispatcherTimer _lineNumberTimer;
    /// <summary>
    /// Found in the control templates by AttachScrollSync on load; they stay null until then, and
    /// the scroll handlers check for that.
    /// </summary>
    private ScrollViewer? _editorScrollViewer;
    private ScrollViewer? _highlightScrollViewer;
    private ScrollViewer? _richScrollViewer;
    /// <summary>
    /// Set around every write the control makes to its own boxes or properties, so
    /// OnTextPropertyChanged, OnRichDocumentXamlChanged and both text-changed handlers ignore those
    /// writes instead of echoing them back.
    /// </summary>
    private bool _internalTextChange;
    /// <summary>
    /// Keeps ScrollChanged handlers from being attached twice when Loaded fires more than once.
    /// </summary>
    private bool _scrollSyncAttached;
    /// <summary>
    /// True only inside LoadDocumentContent, where the mode and XAML properties are set directly
    /// and their callbacks must not reload the document.
    /// </summary>
    private bool _loadingDocument;
    /// <summary>
    /// Plain-text offset of the last match selected by SelectMatch, or -1 for none. Code-mode edits
    /// reset it, so the next search is measured from the selection alone.
    /// </summary>
    private int _lastSearchIndex = -1;
    private int _lastSearchMatchLength;
    /// <summary>
    /// Text the highlight document was last built from. ApplyHighlightingIfNeeded skips work when
    /// the text is unchanged unless forced, and RefreshTheme clears it.
    /// </summary>
    private string? _lastHighlightedText;
    /// <summary>
    /// Line count currently shown in the gutter, starting at 1 for an empty document.
    /// </summary>
    private int _cachedLineCount = 1;
    /// <summary>
    /// Plain-text start and end of the last non-empty selection, or -1 when none. Menu and toolbar
    /// commands can still format that range after focus has moved away and the live selection is
    /// empty.
    /// </summary>
    private int _cachedSelectionStart = -1;
    private int _cachedSelectionEnd = -1;

    /// <summary>
    /// Binds two-way by default. Values set from outside are copied into whichever box is active,
    /// and the control's own writes come back through here guarded by _internalTextChange.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text),
        typeof(string),
        typeof(TextEditorControl),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextPropertyChanged));

    /// <summary>
    /// SyntaxMode and FilePath share one callback because Auto mode is resolved from the file path,
    /// so a change to either one forces a new highlight.
    /// </summary>
    public static readonly DependencyProperty SyntaxModeProperty = DependencyProperty.Register(
        nameof(SyntaxMode),
        typeof(TextSyntaxMode),
        typeof(TextEditorControl),
        new PropertyMetadata(TextSyntaxMode.Auto, OnSyntaxModeChanged));

    public static readonly DependencyProperty FilePathProperty = DependencyProperty.Register(
        nameof(FilePath),
        typeof(string),
        typeof(TextEditorControl),
        new PropertyMetadata(null, OnSyntaxModeChanged));

    /// <summary>
    /// Toggles wrapping in the code box, the rich document page width and the highlight page width
    /// together.
    /// </summary>
    public static readonly DependencyProperty WordWrapProperty = DependencyProperty.Register(
        nameof(WordWrap),
        typeof(bool),
        typeof(TextEditorControl),
        new PropertyMetadata(false, OnWordWrapChanged));

    /// <summary>
    /// When false, the gutter column gets zero width and UpdateLineNumbers stops rebuilding the
    /// numbers.
    /// </summary>
    public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
        nameof(ShowLineNumbers),
        typeof(bool),
        typeof(TextEditorControl),
        new PropertyMetadata(true, OnShowLineNumbersChanged));

    /// <summary>
    /// Base size in device-independent units, 13 by default; copied into the highlight box, code
    /// box and gutter, and into the rich box only while in code mode.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(
        nameof(FontSize),
        typeof(double),
        typeof(TextEditorControl),
        new PropertyMetadata(13d, OnFontSizeChanged));

    /// <summary>
    /// Monospaced default, so the code box and the highlight overlay line up character for
    /// character.
    /// </summary>
    public static readonly DependencyProperty EditorFontFamilyProperty = DependencyProperty.Register(
        nameof(EditorFontFamily),
        typeof(FontFamily),
        typeof(TextEditorControl),
        new PropertyMetadata(new FontFamily("Consolas"), OnEditorFontFamilyChanged));

    /// <summary>
    /// A change made outside LoadDocumentContent runs ApplyEditorMode, which builds or fills the
    /// target surface.
    /// </summary>
    public static readonly DependencyProperty IsRichTextModeProperty = DependencyProperty.Register(
        nameof(IsRichTextMode),
        typeof(bool),
        typeof(TextEditorControl),
        new PropertyMetadata(false, OnIsRichTextModeChanged));

    /// <summary>
    /// Serialized rich document. An outside change reloads EditRichBox only while rich mode is on
    /// and no load or internal write is running.
    /// </summary>
    public static readonly DependencyProperty RichDocumentXamlProperty = DependencyProperty.Register(
        nameof(RichDocumentXaml),
        typeof(string),
        typeof(TextEditorControl),
        new PropertyMetadata(null, OnRichDocumentXamlChanged));

    /// <summary>
    /// 1-based; CaretLine, CaretColumn and CharacterCount have private setters and are written only
    /// by the control's own caret and counter updates.
    /// </summary>
    public static readonly DependencyProperty CaretLineProperty = DependencyProperty.Register(
        nameof(CaretLine),
        typeof(int),
        typeof(TextEditorControl),
        new PropertyMetadata(1));

    public static readonly DependencyProperty CaretColumnProperty = DependencyProperty.Register(
        nameof(CaretColumn),
        typeof(int),
        typeof(TextEditorControl),
        new PropertyMetadata(1));

    /// <summary>
    /// Length of GetPlainText, so in rich mode the count depends on how EditorRichTextHelper joins
    /// paragraphs.
    /// </summary>
    public static readonly DependencyProperty CharacterCountProperty = DependencyProperty.Register(
        nameof(CharacterCount),
        typeof(int),
        typeof(TextEditorControl),
        new PropertyMetadata(0));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public TextSyntaxMode SyntaxMode
    {
        get => (TextSyntaxMode)GetValue(SyntaxModeProperty);
        set => SetValue(SyntaxModeProperty, value);
    }

    public string? FilePath
    {
        get => (string?)GetValue(FilePathProperty);
        set => SetValue(FilePathProperty, value);
    }

    public bool WordWrap
    {
        get => (bool)GetValue(WordWrapProperty);
        set => SetValue(WordWrapProperty, value);
    }

    public bool ShowLineNumbers
    {
        get => (bool)GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public FontFamily EditorFontFamily
    {
        get => (FontFamily)GetValue(EditorFontFamilyProperty);
        set => SetValue(EditorFontFamilyProperty, value);
    }

    public bool IsRichTextMode
    {
        get => (bool)GetValue(IsRichTextModeProperty);
        set => SetValue(IsRichTextModeProperty, value);
    }

    public string? RichDocumentXaml
    {
        get => (string?)GetValue(RichDocumentXamlProperty);
        set => SetValue(RichDocumentXamlProperty, value);
    }

    public int CaretLine
    {
        get => (int)GetValue(CaretLineProperty);
        private set => SetValue(CaretLineProperty, value);
    }

    public int CaretColumn
    {
        get => (int)GetValue(CaretColumnProperty);
        private set => SetValue(CaretColumnProperty, value);
    }

    public int CharacterCount
    {
        get => (int)GetValue(CharacterCountProperty);
        private set => SetValue(CharacterCountProperty, value);
    }

    /// <summary>
    /// Raised from the selection handlers after CaretLine and CaretColumn have been updated.
    /// </summary>
    public event EventHandler? CaretPositionChanged;
    /// <summary>Контент редактора змінився — хост може відкласти запис у SQLite.</summary>
    public event EventHandler? ContentChanged;

    /// <summary>
    /// Event handlers are attached only after InitializeComponent, because EditorBox and
    /// EditRichBox are created there.
    /// </summary>
    public TextEditorControl()
    {
        InitializeComponent();

        _highlightTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(HighlightDelayMs)
        };
        // Large-text highlighting; RefreshCodeHighlighting decides when this timer is used.
        _highlightTimer.Tick += (_, _) =>
        {
            _highlightTimer.Stop();
            ApplyHighlightingIfNeeded();
        };

        _syncTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(SyncDelayMs)
        };
        // Sync tick; the same work runs at once through FlushToDocument and ReplaceSelection.
        _syncTimer.Tick += (_, _) =>
        {
            _syncTimer.Stop();
            PushContentToBindings();
        };

        _lineNumberTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(LineNumberDelayMs)
        };
        // Reads the text when the tick fires, not when it was scheduled, so the gutter reflects
        // the latest edit.
        _lineNumberTimer.Tick += (_, _) =>
        {
            _lineNumberTimer.Stop();
            UpdateLineNumbers(GetPlainText());
        };

        // Both boxes stay subscribed at all times; each handler returns early when its box is not
        // the active mode.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        PreviewMouseWheel += OnPreviewMouseWheel;
        EditorBox.TextChanged += OnCodeTextChanged;
        EditorBox.SelectionChanged += OnCodeSelectionChanged;
        EditRichBox.TextChanged += OnRichTextChanged;
        EditRichBox.SelectionChanged += OnRichSelectionChanged;
    }

    /// <summary>
    /// Puts the caret at the end of the content; in rich mode a document is created first if there
    /// is none.
    /// </summary>
    public void FocusEditor()
    {
        if (IsRichTextMode)
        {
            EnsureRichTextDocument();
            EditRichBox.Focus();
            if (EditRichBox.Document?.ContentEnd != null)
            {
                EditRichBox.CaretPosition = EditRichBox.Document.ContentEnd;
            }

            return;
        }

        EditorBox.Focus();
        EditorBox.CaretIndex = EditorBox.Text?.Length ?? 0;
    }

    /// <summary>Повертає поточний текст редактора.</summary>
    public string GetPlainText()
    {
        if (IsRichTextMode)
        {
            EnsureRichTextDocument();
            return EditorRichTextHelper.ExtractPlainText(EditRichBox.Document);
        }

        return EditorBox.Text ?? string.Empty;
    }

    /// <summary>Форматований документ для режиму Rich; null у code-режимі.</summary>
    public string? GetRichDocumentXaml()
    {
        if (!IsRichTextMode || EditRichBox.Document == null)
        {
            return null;
        }

        return EditorRichTextHelper.SerializeDocument(EditRichBox.Document);
    }

    /// <summary>
    /// Cancels the pending sync and writes the content now, so edits made in the last 350 ms are
    /// not lost when the host saves or switches items.
    /// </summary>
    public void FlushToDocument()
    {
        _syncTimer.Stop();
        PushContentToBindings();
    }

    public void LoadDocumentContent(string? plainText, string? richDocumentXaml)
    {
        // _loadingDocument keeps OnIsRichTextModeChanged and OnRichDocumentXamlChanged from
        // reloading the document while the properties below are set. _internalTextChange keeps the
        // Text callback and the text-changed handlers quiet. The finally block clears both on
        // every return path, including the early return.
        _loadingDocument = true;
        _internalTextChange = true;
        try
        {
            ClearFormattingSelectionCache();
            plainText ??= string.Empty;
            // Blank or whitespace-only XAML means the item has no rich content and is loaded into
            // the code box.
            if (!string.IsNullOrWhiteSpace(richDocumentXaml))
            {
                var loadedDoc = EditorRichTextHelper.DeserializeDocument(richDocumentXaml);
                var loadedPlainText = EditorRichTextHelper.ExtractPlainText(loadedDoc) ?? string.Empty;

                // Backward/migration fallback: якщо у документі пусто, але колонка містить текст — повертаємось у Code-mode.
                if (loadedPlainText.Length == 0 && plainText.Length > 0)
                {
                    LoadPlainDocumentContent(plainText);
                    UpdateCharacterCount();
                    ScheduleLineNumbers();
                    return;
                }

                // The loaded document gets the editor font, a transparent background and zero page
                // padding; EnsureRichTextDocument, LoadRichDocument and SetPlainText repeat this
                // setup for every document they create.
                EditRichBox.Document = loadedDoc;
                EditRichBox.Document.FontFamily = EditorFontFamily;
                EditRichBox.Document.FontSize = FontSize;
                EditRichBox.Document.Background = Brushes.Transparent;
                EditRichBox.Document.PagePadding = new Thickness(0);
                ApplyRichTextWordWrap();
                // Set while _loadingDocument is true, so OnIsRichTextModeChanged does not call
                // ApplyEditorMode and load the document a second time.
                IsRichTextMode = true;
                RichDocumentXaml = richDocumentXaml;
                SetValue(TextProperty, loadedPlainText.Length > 0 ? loadedPlainText : plainText);
            }
            else
            {
                LoadPlainDocumentContent(plainText);
            }
        }
        finally
        {
            _internalTextChange = false;
            _loadingDocument = false;
        }

        // Runs after the flags are cleared; the fallback branch does the same two steps before its
        // early return.
        UpdateCharacterCount();
        ScheduleLineNumbers();
    }

    /// <summary>
    /// Switches to code mode before writing text, because ApplyHighlightingIfNeeded returns at once
    /// in rich mode. Highlighting is forced even when the text equals the last highlighted text,
    /// since the mode or path may have changed.
    /// </summary>
    private void LoadPlainDocumentContent(string plainText)
    {
        IsRichTextMode = false;
        RichDocumentXaml = null;
        SetEditorText(plainText, scheduleHighlight: false);
        SetValue(TextProperty, plainText);
        ApplyHighlightingIfNeeded(force: true);
    }

    /// <summary>
    /// A null brush is ignored. Otherwise it colours the live or cached selection, switching a
    /// code-mode editor to rich mode, and does nothing when there is no selection.
    /// </summary>
    public void ApplyForegroundColor(Brush? brush)
    {
        if (brush == null)
        {
            return;
        }

        ApplyToSelection(range => range.ApplyPropertyValue(TextElement.ForegroundProperty, brush));
    }

    /// <summary>
    /// Bold, italic and underline all go through ApplyToSelection, so they need a live or cached
    /// selection and turn code mode into rich mode.
    /// </summary>
    public void ToggleBold() => ToggleRichProperty(TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal);

    public void ToggleItalic() => ToggleRichProperty(TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal);

    public void ToggleUnderline() => ToggleRichTextDecoration(TextDecorations.Underline);

    /// <summary>
    /// True for a live selection or a cached range from an earlier selection.
    /// </summary>
    public bool HasFormattingSelection()
    {
        return TryGetFormattingSelection(out _, out _);
    }

    /// <summary>Скинути кеш виділення для форматування (після loader / перемикання елементів картки).</summary>
    public void ClearFormattingSelectionCache()
    {
        _cachedSelectionStart = -1;
        _cachedSelectionEnd = -1;
    }

    /// <summary>
    /// Clamped by EditorFontSizeLimits.ClampBase; the FontSize callback then pushes the value into
    /// the boxes and the gutter.
    /// </summary>
    public void SetBaseFontSize(double fontSize)
    {
        FontSize = EditorFontSizeLimits.ClampBase(fontSize);
    }

    /// <summary>
    /// Raised only by AdjustFontSize when it changes the base size, not by SetBaseFontSize or
    /// ApplyFontSize.
    /// </summary>
    public event EventHandler<double>? UserBaseFontSizeChanged;

    public void SetBaseFontFamily(FontFamily fontFamily)
    {
        if (fontFamily != null)
        {
            EditorFontFamily = fontFamily;
        }
    }

    /// <summary>
    /// With a selection the font family goes on that range as rich formatting; without one the base
    /// editor font changes.
    /// </summary>
    public void ApplyFontFamily(FontFamily fontFamily)
    {
        if (fontFamily == null)
        {
            return;
        }

        if (TryGetFormattingSelection(out _, out _))
        {
            ApplyToSelection(range => range.ApplyPropertyValue(TextElement.FontFamilyProperty, fontFamily));
            return;
        }

        SetBaseFontFamily(fontFamily);
    }

    /// <summary>
    /// Clamped with ClampSelection; nothing happens when there is neither a live nor a cached
    /// selection.
    /// </summary>
    public void ApplyFontSizeToSelection(double fontSize)
    {
        fontSize = EditorFontSizeLimits.ClampSelection(fontSize);
        ApplyToSelection(range => range.ApplyPropertyValue(TextElement.FontSizeProperty, fontSize));
    }

    /// <summary>
    /// In rich mode this always goes to the selection path, so with no selection there nothing
    /// changes; the base size changes only in code mode with no selection.
    /// </summary>
    public void ApplyFontSize(double fontSize)
    {
        if (IsRichTextMode || TryGetFormattingSelection(out _, out _))
        {
            ApplyFontSizeToSelection(fontSize);
            return;
        }

        SetBaseFontSize(fontSize);
    }

    /// <summary>Ctrl+колёсико / +/-: виділення або базовий розмір; для базового — подія для глобального масштабу.</summary>
    public void AdjustFontSize(double delta)
    {
        if (TryGetFormattingSelection(out _, out _))
        {
            // GetPropertyValue yields a non-double value when the range mixes sizes. The base size
            // is then used, so with FontSize 13 and delta 1 the whole range becomes 14 before
            // clamping.
            ApplyToSelection(range =>
            {
                object? current = range.GetPropertyValue(TextElement.FontSizeProperty);
                double baseSize = current is double d && d > 0 ? d : FontSize;
                double next = EditorFontSizeLimits.ClampSelection(baseSize + delta);
                range.ApplyPropertyValue(TextElement.FontSizeProperty, next);
            });

            return;
        }

        // The new clamped base size is reported to the host through UserBaseFontSizeChanged.
        SetBaseFontSize(FontSize + delta);
        UserBaseFontSizeChanged?.Invoke(this, FontSize);
    }

    /// <summary>
    /// fromStart searches from offset 0; otherwise the search continues after the selection and the
    /// last match and wraps around when it reaches the end.
    /// </summary>
    public bool FindNext(string query, bool matchCase, bool wholeWord, bool fromStart = false, bool useRegex = false)
    {
        return FindInternal(query, matchCase, wholeWord, forward: true, fromStart, useRegex);
    }

    public bool FindPrevious(string query, bool matchCase, bool wholeWord, bool useRegex = false)
    {
        return FindInternal(query, matchCase, wholeWord, forward: false, fromStart: false, useRegex);
    }

    /// <summary>
    /// Selects the match that FindNext picks and then overwrites that selection, returning 1, or 0
    /// for an empty query or no match.
    /// </summary>
    public int ReplaceNext(string query, string replacement, bool matchCase, bool wholeWord, bool useRegex = false)
    {
        if (string.IsNullOrEmpty(query))
        {
            return 0;
        }

        if (!FindNext(query, matchCase, wholeWord, fromStart: false, useRegex))
        {
            return 0;
        }

        ReplaceSelection(replacement ?? string.Empty);
        return 1;
    }

    /// <summary>
    /// Returns the number of replacements. An empty query returns 0, and an invalid regex returns 0
    /// through the caught ArgumentException.
    /// </summary>
    public int ReplaceAll(string query, string replacement, bool matchCase, bool wholeWord, bool useRegex = false)
    {
        if (string.IsNullOrEmpty(query))
        {
            return 0;
        }

        string text = GetPlainText();
        string replaceWith = replacement ?? string.Empty;

        if (useRegex)
        {
            try
            {
                System.Text.RegularExpressions.Regex regex = BuildSearchRegex(query, matchCase, wholeWord);
                System.Text.RegularExpressions.MatchCollection matches = regex.Matches(text);
                if (matches.Count == 0)
                {
                    return 0;
                }

                if (IsRichTextMode)
                {
                    // Each match's text comes from Match.Result, so substitutions such as $1 are
                    // expanded per match before the edits are applied to the document.
                    var richEdits = new List<(int Index, int Length, string Text)>();
                    foreach (System.Text.RegularExpressions.Match m in matches)
                    {
                        richEdits.Add((m.Index, m.Length, m.Result(replaceWith)));
                    }

                    ReplaceRichMatches(richEdits);
                }
                else
                {
                    // Code mode replaces the whole text in one pass and sets it back, so no
                    // formatting needs to be preserved.
                    string replaced = regex.Replace(text, replaceWith);
                    SetPlainText(replaced);
                }

                return matches.Count;
            }
            catch (ArgumentException)
            {
                return 0;
            }
        }

        // Literal matches do not overlap because searchFrom moves past each one. For "aXaXa" with
        // query "a" and replacement "bb", matches at 0, 2 and 4 give "bbXbbXbb" and a count of 3.
        int count = 0;
        int searchFrom = 0;
        var result = new System.Text.StringBuilder(text.Length);
        var edits = new List<(int Index, int Length, string Text)>();
        // Ends because the query is non-empty, so each match moves searchFrom forward, and
        // FindMatchIndex returns -1 once searchFrom passes the end.
        while (searchFrom <= text.Length)
        {
            int index = FindMatchIndex(text, query, searchFrom, matchCase, wholeWord, useRegex: false, regex: null, out int matchLength);
            if (index < 0)
            {
                result.Append(text, searchFrom, text.Length - searchFrom);
                break;
            }

            result.Append(text, searchFrom, index - searchFrom);
            result.Append(replaceWith);
            edits.Add((index, matchLength, replaceWith));
            searchFrom = index + matchLength;
            count++;
        }

        if (count == 0)
        {
            return 0;
        }

        // Rich mode applies the collected edits in place so the surrounding formatting stays; code
        // mode swaps in the rebuilt string.
        if (IsRichTextMode)
        {
            ReplaceRichMatches(edits);
        }
        else
        {
            SetPlainText(result.ToString());
        }

        return count;
    }

    /// <summary>
    /// Takes plain-text offsets from the unchanged text. Edits at 2 and 8 go in reverse order, so
    /// widening the match at 2 cannot move the one at 8. Text-changed handlers are muted, and the
    /// counters are updated once afterwards.
    /// </summary>
    private void ReplaceRichMatches(List<(int Index, int Length, string Text)> edits)
    {
        _internalTextChange = true;
        try
        {
            // From the last match backwards, so earlier offsets stay valid.
            for (int i = edits.Count - 1; i >= 0; i--)
            {
                TextPointer? start = GetTextPointerAtOffset(edits[i].Index);
                TextPointer? end = GetTextPointerAtOffset(edits[i].Index + edits[i].Length);
                if (start != null && end != null)
                {
                    new TextRange(start, end).Text = edits[i].Text;
                }
            }
        }
        finally
        {
            _internalTextChange = false;
        }

        UpdateCharacterCount();
        ScheduleLineNumbers();
    }

    /// <summary>
    /// Numbers below 1 become 1; a line past the last one puts the caret at the end of the text.
    /// </summary>
    public void GoToLine(int lineNumber)
    {
        if (lineNumber < 1)
        {
            lineNumber = 1;
        }

        if (IsRichTextMode)
        {
            GoToRichLine(lineNumber);
            return;
        }

        string text = EditorBox.Text ?? string.Empty;
        int currentLine = 1;
        for (int i = 0; i < text.Length; i++)
        {
            if (currentLine == lineNumber)
            {
                EditorBox.Focus();
                EditorBox.Select(i, 0);
                EditorBox.ScrollToLine(Math.Max(0, EditorBox.GetLineIndexFromCharacterIndex(i)));
                UpdateCaretPosition();
                return;
            }

            if (text[i] == '\n')
            {
                currentLine++;
            }
        }

        EditorBox.Focus();
        EditorBox.Select(text.Length, 0);
        UpdateCaretPosition();
    }

    /// <summary>
    /// Rich mode is not supported and returns at once.
    /// </summary>
    public void DuplicateLine()
    {
        if (IsRichTextMode)
        {
            return;
        }

        string text = EditorBox.Text ?? string.Empty;
        int caret = EditorBox.SelectionStart;
        // LastIndexOf returns -1 when no newline comes before the caret, so adding 1 gives line
        // start 0.
        int lineStart = caret > 0 ? text.LastIndexOf('\n', caret - 1) + 1 : 0;
        int lineEnd = text.IndexOf('\n', caret);
        if (lineEnd < 0)
        {
            lineEnd = text.Length;
        }

        string line = text.Substring(lineStart, lineEnd - lineStart);
        // A following line is separated by "\n"; when the last line is copied, the copy gets
        // Environment.NewLine. For "ab\ncd" with the caret at 1, the text becomes "ab\nab\ncd" and
        // the caret moves to 5, the end of the copy.
        string newline = lineEnd < text.Length ? "\n" : Environment.NewLine;
        string newText = text.Insert(lineEnd, newline + line);
        SetPlainText(newText);
        int newCaret = lineEnd + line.Length + newline.Length;
        EditorBox.SelectionStart = newCaret;
        EditorBox.SelectionLength = 0;
        UpdateCaretPosition();
    }

    public void ToggleLineComment()
    {
        if (IsRichTextMode)
        {
            return;
        }

        // Modes with no comment syntax from EditorCommentHelper leave the text untouched; Auto is
        // resolved from the file path first, as the highlighter does.
        if (!EditorCommentHelper.TryGetLineComment(TextSyntaxHighlighter.ResolveMode(SyntaxMode, FilePath), out string prefix, out string? blockOpen, out string? blockClose))
        {
            return;
        }

        string text = EditorBox.Text ?? string.Empty;
        int selStart = EditorBox.SelectionStart;
        int selEnd = selStart + EditorBox.SelectionLength;
        // Only the 1-based firstLine and lastLine are used below to pick the lines to change.
        GetLineRange(text, selStart, selEnd, out int firstLineStart, out int lastLineEnd, out int firstLine, out int lastLine);

        // First pass: the selected lines are uncommented only if every one of them is already
        // commented; a single uncommented line makes the command comment them all.
        bool allCommented = true;
        int lineNo = 1;
        int lineBegin = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == '\n')
            {
                int lineEnd = i;
                if (lineNo >= firstLine && lineNo <= lastLine)
                {
                    string lineText = text.Substring(lineBegin, lineEnd - lineBegin);
                    if (!EditorCommentHelper.IsCommentedLine(lineText, prefix, blockOpen, blockClose))
                    {
                        allCommented = false;
                        break;
                    }
                }

                lineNo++;
                lineBegin = i + 1;
            }
        }

        // Second pass rebuilds the text. copyFrom points at the '\n' ending the previous line, so
        // each line end appends that newline and then the line, changed or not. For "a\nb" this
        // appends "", "a", "\n", "b".
        var builder = new System.Text.StringBuilder(text.Length + 32);
        int copyFrom = 0;
        lineNo = 1;
        lineBegin = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == '\n')
            {
                int lineEnd = i;
                builder.Append(text, copyFrom, lineBegin - copyFrom);
                string lineText = text.Substring(lineBegin, lineEnd - lineBegin);
                if (lineNo >= firstLine && lineNo <= lastLine)
                {
                    lineText = allCommented
                        ? EditorCommentHelper.UncommentLine(lineText, prefix, blockOpen, blockClose)
                        : EditorCommentHelper.CommentLine(lineText, prefix, blockOpen, blockClose);
                }

                builder.Append(lineText);
                copyFrom = i;
                lineNo++;
                lineBegin = i + 1;
            }
        }

        if (copyFrom < text.Length)
        {
            builder.Append(text, copyFrom, text.Length - copyFrom);
        }

        // Replaces the whole text, then puts the selection back at its earlier offsets.
        SetPlainText(builder.ToString());
        EditorBox.SelectionStart = selStart;
        EditorBox.SelectionLength = Math.Max(0, selEnd - selStart);
        UpdateCaretPosition();
    }

    private static void GetLineRange(
        string text,
        int selectionStart,
        int selectionEnd,
        out int firstLineStart,
        out int lastLineEnd,
        out int firstLine,
        out int lastLine)
    {
        firstLine = 1;
        lastLine = 1;
        firstLineStart = 0;
        lastLineEnd = text.Length;
        int lineNo = 1;
        int lineStart = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == '\n')
            {
                int lineEnd = i;
                if (selectionStart >= lineStart && selectionStart <= lineEnd)
                {
                    firstLine = lineNo;
                    firstLineStart = lineStart;
                }

                if (selectionEnd >= lineStart && selectionEnd <= lineEnd)
                {
                    lastLine = lineNo;
                    lastLineEnd = lineEnd;
                    break;
                }

                lineNo++;
                lineStart = i + 1;
            }
        }
    }

    /// <summary>
    /// Rebuilds the highlight even when the text has not changed, for example after resources or
    /// the file path change.
    /// </summary>
    public void RefreshHighlighting()
    {
        ApplyHighlightingIfNeeded(force: true);
    }

    /// <summary>
    /// Ignores the control's own writes and values equal to the current text. Otherwise the text
    /// replaces the content of the active box; in rich mode that replaces the formatted document
    /// with a plain one.
    /// </summary>
    private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TextEditorControl)d;
        string newText = e.NewValue as string ?? string.Empty;
        if (control._internalTextChange || control.GetPlainText() == newText)
        {
            return;
        }

        control.SetPlainText(newText, scheduleHighlight: false);
        control.ApplyHighlightingIfNeeded(force: true);
        // Updates the gutter at once rather than on the timer, since outside changes are usually
        // whole-document loads.
        control.UpdateLineNumbers(newText);
        control.UpdateCaretPosition();
    }

    private static void OnSyntaxModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((TextEditorControl)d).ApplyHighlightingIfNeeded(force: true);
    }

    /// <summary>
    /// Highlighting is forced because the highlight document's PageWidth depends on WordWrap.
    /// </summary>
    private static void OnWordWrapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TextEditorControl)d;
        control.EditorBox.TextWrapping = control.WordWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        control.ApplyRichTextWordWrap();
        control.ApplyHighlightingIfNeeded(force: true);
    }

    private static void OnShowLineNumbersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TextEditorControl)d;
        control.LineNumberColumn.Width = control.ShowLineNumbers ? GridLength.Auto : new GridLength(0);
    }

    /// <summary>
    /// The rich box only takes the base size in code mode; in rich mode the document and its runs
    /// keep their own sizes.
    /// </summary>
    private static void OnFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TextEditorControl)d;
        control.HighlightBox.FontSize = control.FontSize;
        control.EditorBox.FontSize = control.FontSize;
        control.LineNumbers.FontSize = control.FontSize;
        if (!control.IsRichTextMode)
        {
            control.EditRichBox.FontSize = control.FontSize;
        }
    }

    private static void OnEditorFontFamilyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TextEditorControl)d;
        control.HighlightBox.FontFamily = control.EditorFontFamily;
        control.EditorBox.FontFamily = control.EditorFontFamily;
        control.LineNumbers.FontFamily = control.EditorFontFamily;
        if (!control.IsRichTextMode)
        {
            control.EditRichBox.FontFamily = control.EditorFontFamily;
        }
    }

    /// <summary>
    /// Skipped during LoadDocumentContent, which sets up the document itself.
    /// </summary>
    private static void OnIsRichTextModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TextEditorControl)d;
        if (control._loadingDocument)
        {
            return;
        }

        control.ApplyEditorMode();
    }

    /// <summary>
    /// Reloads only for outside changes made in rich mode; PushContentToBindings writes this
    /// property under _internalTextChange, so its own write is ignored.
    /// </summary>
    private static void OnRichDocumentXamlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TextEditorControl)d;
        if (control._internalTextChange || control._loadingDocument || !control.IsRichTextMode)
        {
            return;
        }

        control.LoadRichDocument(e.NewValue as string);
    }

    /// <summary>
    /// Runs on every Loaded. ApplyEditorMode is called only when no document is attached through
    /// TextEditorHostBehavior.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        AttachScrollSync();
        if (TextEditorHostBehavior.GetDocument(this) == null)
        {
            ApplyEditorMode();
        }

        UpdateLineNumbers(GetPlainText());
        UpdateCaretPositionSafe();
        EditorBox.TextWrapping = WordWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        ApplyRichTextWordWrap();
        // Removing the handler before adding it keeps repeated Loaded events from subscribing
        // twice.
        EditRichBox.SizeChanged -= OnEditRichBoxSizeChanged;
        EditRichBox.SizeChanged += OnEditRichBoxSizeChanged;
        LineNumberColumn.Width = ShowLineNumbers ? GridLength.Auto : new GridLength(0);
        // Paired with the removal in OnUnloaded, so an unloaded editor does not handle theme
        // changes.
        ThemeChangeNotifier.Changed += OnThemeChanged;
    }

    private void OnEditRichBoxSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyRichTextWordWrap();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ThemeChangeNotifier.Changed -= OnThemeChanged;
    }

    /// <summary>
    /// Acts only when Control is the sole modifier. The step comes from the size before the change,
    /// and Handled stops the wheel from also scrolling.
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        double delta = e.Delta > 0 ? GetZoomStep(FontSize) : -GetZoomStep(FontSize);
        // The wheel acts in the editor itself, so only a live selection is resized; a range kept
        // for menu actions after the user clicked elsewhere no longer counts.
        ClearFormattingSelectionCache();
        AdjustFontSize(delta);
        e.Handled = true;
    }

    /// <summary>Крок масштабування обчислюється з поточного розміру шрифту.</summary>
    private static double GetZoomStep(double currentFontSize)
    {
        if (currentFontSize >= 64)
        {
            return 4;
        }

        if (currentFontSize >= 32)
        {
            return 2;
        }

        return 1;
    }

    /// <summary>
    /// Queued at Loaded priority rather than run inside the notifier's call, and skipped while the
    /// control is not loaded.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(RefreshTheme), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Rich mode re-binds the box foreground and resets the typing colour. Code mode clears the
    /// highlight cache so the coloured document is rebuilt with the brushes of the current theme.
    /// </summary>
    public void RefreshTheme()
    {
        EditRichBox.SetResourceReference(Control.ForegroundProperty, "EditorTextBrush");
        if (IsRichTextMode && EditRichBox.Document != null)
        {
            ResetRichTextTypingForeground();
            return;
        }

        _lastHighlightedText = null;
        ApplyHighlightingIfNeeded(force: true);
    }

    /// <summary>Після зміни теми встановлюємо колір вставки, щоб нові символи були видимі до подальших змін документа.</summary>
    private void ResetRichTextTypingForeground()
    {
        TextPointer? caret = EditRichBox?.CaretPosition;
        if (caret == null)
        {
            return;
        }

        try
        {
            var range = new TextRange(caret, caret);
            range.ApplyPropertyValue(TextElement.ForegroundProperty, EditorRichTextHelper.GetDefaultTextBrush());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rich mode loads RichDocumentXaml when it is non-blank, otherwise builds a document from
    /// Text. Code mode copies Text into the box only when the box is empty, then forces
    /// highlighting.
    /// </summary>
    private void ApplyEditorMode()
    {
        if (IsRichTextMode)
        {
            EnsureRichTextDocument();
            if (!string.IsNullOrWhiteSpace(RichDocumentXaml))
            {
                LoadRichDocument(RichDocumentXaml);
            }
            else if (!string.IsNullOrEmpty(Text))
            {
                EditRichBox.Document = EditorRichTextHelper.CreateEmptyDocument(Text);
            }
            else
            {
                EnsureRichTextDocument();
            }
        }
        else
        {
            if (string.IsNullOrEmpty(EditorBox.Text) && !string.IsNullOrEmpty(Text))
            {
                SetEditorText(Text, scheduleHighlight: false);
            }

            ApplyHighlightingIfNeeded(force: true);
        }

        UpdateCharacterCount();
        ScheduleLineNumbers();
    }

    /// <summary>
    /// A document with at least one block is kept and only its typing colour is reset; a missing or
    /// empty document is built from Text with the editor font settings.
    /// </summary>
    private void EnsureRichTextDocument()
    {
        if (EditRichBox.Document != null && EditRichBox.Document.Blocks.Count > 0)
        {
            ResetRichTextTypingForeground();
            return;
        }
        EditRichBox.Document = EditorRichTextHelper.CreateEmptyDocument(Text);
        EditRichBox.Document.FontFamily = EditorFontFamily;
        EditRichBox.Document.FontSize = FontSize;
        EditRichBox.Document.Background = Brushes.Transparent;
        EditRichBox.Document.PagePadding = new Thickness(0);
        ApplyRichTextWordWrap();
        ResetRichTextTypingForeground();
    }

    /// <summary>
    /// Picks the caret calculation for the active surface.
    /// </summary>
    private void UpdateCaretPositionSafe()
    {
        if (IsRichTextMode)
        {
            UpdateRichCaretPosition();
        }
        else
        {
            UpdateCaretPosition();
        }
    }

    /// <summary>
    /// Muted through _internalTextChange so the document swap does not count as a user edit.
    /// </summary>
    private void LoadRichDocument(string? xaml)
    {
        _internalTextChange = true;
        try
        {
            EditRichBox.Document = EditorRichTextHelper.DeserializeDocument(xaml);
            EditRichBox.Document.FontFamily = EditorFontFamily;
            EditRichBox.Document.FontSize = FontSize;
            EditRichBox.Document.Background = Brushes.Transparent;
            EditRichBox.Document.PagePadding = new Thickness(0);
            ApplyRichTextWordWrap();
        }
        finally
        {
            _internalTextChange = false;
        }
    }

    /// <summary>
    /// User edits in code mode update the character count at once, then schedule line numbers,
    /// highlighting and the sync to bindings.
    /// </summary>
    private void OnCodeTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_internalTextChange || IsRichTextMode)
        {
            return;
        }

        UpdateCharacterCount();
        ScheduleLineNumbers();
        RefreshCodeHighlighting();
        ScheduleContentChanged();
        _lastSearchIndex = -1;
    }

    /// <summary>
    /// Only non-empty selections are cached, so clicking elsewhere keeps the last range for menu
    /// formatting until ClearFormattingSelectionCache runs.
    /// </summary>
    private void OnCodeSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (IsRichTextMode)
        {
            return;
        }

        if (EditorBox.SelectionLength > 0)
        {
            CacheCodeSelection();
        }

        UpdateCaretPosition();
        CaretPositionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rich mode has no syntax highlight; the typing colour is reset after each edit so new text
    /// stays visible in the current theme.
    /// </summary>
    private void OnRichTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_internalTextChange || !IsRichTextMode)
        {
            return;
        }

        UpdateCharacterCount();
        ScheduleLineNumbers();
        ResetRichTextTypingForeground();
        ScheduleContentChanged();
    }

    private void OnRichSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (!IsRichTextMode)
        {
            return;
        }

        if (!EditRichBox.Selection.IsEmpty)
        {
            CacheRichSelection();
        }

        UpdateRichCaretPosition();
        CaretPositionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Restarts the highlight timer, so large texts are highlighted only after a 450 ms pause.
    /// </summary>
    private void ScheduleHighlighting()
    {
        if (IsRichTextMode)
        {
            return;
        }

        _highlightTimer.Stop();
        _highlightTimer.Start();
    }

    /// <summary>
    /// Texts up to 131072 characters (128 * 1024) are highlighted at once and cancel any pending
    /// tick; a 200000-character text waits for the timer.
    /// </summary>
    private void RefreshCodeHighlighting()
    {
        if (IsRichTextMode)
        {
            return;
        }

        string text = EditorBox.Text ?? string.Empty;
        if (text.Length <= DebouncedHighlightMinLength)
        {
            _highlightTimer.Stop();
            ApplyHighlightingIfNeeded(force: false);
            return;
        }

        ScheduleHighlighting();
    }

    /// <summary>Відкладений sync тексту у SQLite після паузи набору — без десятків запитів за однакове редагування.</summary>
    private void ScheduleContentChanged()
    {
        _syncTimer.Stop();
        _syncTimer.Start();
    }

    private void ScheduleLineNumbers()
    {
        _lineNumberTimer.Stop();
        _lineNumberTimer.Start();
    }

    /// <summary>
    /// Writes XAML before Text in rich mode; the flag keeps both property callbacks from reloading
    /// the editor with its own content. ContentChanged fires after the flag is cleared.
    /// </summary>
    private void PushContentToBindings()
    {
        _internalTextChange = true;
        try
        {
            if (IsRichTextMode)
            {
                RichDocumentXaml = GetRichDocumentXaml();
                Text = GetPlainText();
            }
            else
            {
                Text = EditorBox.Text ?? string.Empty;
            }
        }
        finally
        {
            _internalTextChange = false;
        }

        ContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// In rich mode this replaces the document with an unformatted one built from text, so existing
    /// formatting is dropped. Counters are updated in both modes.
    /// </summary>
    private void SetPlainText(string text, bool scheduleHighlight = true)
    {
        if (IsRichTextMode)
        {
            _internalTextChange = true;
            try
            {
                EditRichBox.Document = EditorRichTextHelper.CreateEmptyDocument(text);
                EditRichBox.Document.FontFamily = EditorFontFamily;
                EditRichBox.Document.FontSize = FontSize;
                EditRichBox.Document.Background = Brushes.Transparent;
                EditRichBox.Document.PagePadding = new Thickness(0);
                ApplyRichTextWordWrap();
            }
            finally
            {
                _internalTextChange = false;
            }
        }
        else
        {
            SetEditorText(text, scheduleHighlight);
        }

        UpdateCharacterCount();
        ScheduleLineNumbers();
    }

    /// <summary>
    /// The flag keeps OnCodeTextChanged from treating this write as typing; highlighting then runs
    /// only when scheduleHighlight is true.
    /// </summary>
    private void SetEditorText(string? text, bool scheduleHighlight = true)
    {
        _internalTextChange = true;
        EditorBox.Text = text ?? string.Empty;
        _internalTextChange = false;
        if (scheduleHighlight)
        {
            RefreshCodeHighlighting();
        }
    }

    /// <summary>
    /// Code mode rebuilds the text, puts the caret after the replacement and syncs bindings at
    /// once; rich mode edits the selection and waits for the sync timer.
    /// </summary>
    private void ReplaceSelection(string replacement)
    {
        if (IsRichTextMode)
        {
            EditRichBox.Selection.Text = replacement ?? string.Empty;
            ScheduleContentChanged();
            return;
        }

        int start = EditorBox.SelectionStart;
        int len = EditorBox.SelectionLength;
        string text = EditorBox.Text ?? string.Empty;
        string updated = text.Remove(start, len).Insert(start, replacement);
        SetEditorText(updated);
        EditorBox.SelectionStart = start + replacement.Length;
        EditorBox.SelectionLength = 0;
        PushContentToBindings();
    }

    /// <summary>
    /// An empty query or an invalid regex returns false before any selection changes.
    /// </summary>
    private bool FindInternal(string query, bool matchCase, bool wholeWord, bool forward, bool fromStart, bool useRegex)
    {
        if (string.IsNullOrEmpty(query))
        {
            return false;
        }

        System.Text.RegularExpressions.Regex? regex = null;
        if (useRegex)
        {
            try
            {
                regex = BuildSearchRegex(query, matchCase, wholeWord);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        string text = GetPlainText();
        int selectionStart = IsRichTextMode ? GetPlainTextOffset(EditRichBox.Selection.Start) : EditorBox.SelectionStart;
        int selectionLength = IsRichTextMode ? GetPlainTextOffset(EditRichBox.Selection.End) - selectionStart : EditorBox.SelectionLength;
        // Forward search starts after both the selection and the last match. For example, a
        // selection at 10 with length 3 and a last match at 10 with length 3 give a start of 13. A
        // zero-length last match still moves on by one. Backward search starts one character
        // before the earlier of the two. In rich mode the selection offsets are read from the
        // document text.
        int startSearch = fromStart
            ? 0
            : forward
                ? Math.Max(selectionStart + selectionLength, _lastSearchIndex + Math.Max(_lastSearchMatchLength, 1))
                : Math.Min(selectionStart - 1, _lastSearchIndex >= 0 ? _lastSearchIndex - 1 : selectionStart - 1);

        // Forward search wraps: with nothing after startSearch, it retries from 0 and can find the
        // same match again.
        if (forward)
        {
            int idx = FindMatchIndex(text, query, startSearch, matchCase, wholeWord, useRegex, regex, out int matchLen);
            if (idx < 0 && startSearch > 0)
            {
                idx = FindMatchIndex(text, query, 0, matchCase, wholeWord, useRegex, regex, out matchLen);
            }

            if (idx < 0)
            {
                return false;
            }

            SelectMatch(idx, matchLen);
            return true;
        }

        {
            int idx = FindMatchIndexReverse(text, query, startSearch, matchCase, wholeWord, useRegex, regex, out int matchLen);
            // Backward search wraps by retrying from the last character. A negative startSearch
            // matches nothing in the first try, so that case also falls through to this retry.
            if (idx < 0 && startSearch < text.Length - 1)
            {
                idx = FindMatchIndexReverse(text, query, text.Length - 1, matchCase, wholeWord, useRegex, regex, out matchLen);
            }

            if (idx < 0)
            {
                return false;
            }

            SelectMatch(idx, matchLen);
            return true;
        }
    }

    /// <summary>
    /// A zero-length regex match is widened to one character, so something is visibly selected and
    /// the next forward search moves past it.
    /// </summary>
    private void SelectMatch(int index, int length)
    {
        if (length <= 0)
        {
            length = 1;
        }

        if (IsRichTextMode)
        {
            TextPointer? start = GetTextPointerAtOffset(index);
            TextPointer? end = GetTextPointerAtOffset(index + length);
            if (start != null && end != null)
            {
                EditRichBox.Focus();
                EditRichBox.Selection.Select(start, end);
            }

            _lastSearchIndex = index;
            _lastSearchMatchLength = length;
            UpdateRichCaretPosition();
            return;
        }

        EditorBox.Focus();
        EditorBox.Select(index, length);
        EditorBox.ScrollToLine(Math.Max(0, EditorBox.GetLineIndexFromCharacterIndex(index)));
        _lastSearchIndex = index;
        _lastSearchMatchLength = length;
        UpdateCaretPosition();
    }

    /// <summary>
    /// Offsets count characters inside text runs plus a line break at each paragraph end; other
    /// element boundaries add nothing. An offset past the last run resolves to the document end.
    /// An offset on a boundary between runs resolves to the end of the earlier run.
    /// </summary>
    private TextPointer? GetTextPointerAtOffset(int offset)
    {
        if (EditRichBox?.Document?.ContentStart == null)
        {
            return null;
        }

        TextPointer current = EditRichBox.Document.ContentStart;
        int currentOffset = 0;
        while (current != null && current.CompareTo(EditRichBox.Document.ContentEnd) < 0)
        {
            if (current.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                string run = current.GetTextInRun(LogicalDirection.Forward) ?? string.Empty;
                // The >= test means an offset at the end of a run resolves inside that run rather
                // than at the start of the next.
                if (currentOffset + run.Length >= offset)
                {
                    return current.GetPositionAtOffset(offset - currentOffset, LogicalDirection.Forward);
                }

                currentOffset += run.Length;
            }
            else if (current.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementEnd
                && current.GetAdjacentElement(LogicalDirection.Forward) is Paragraph)
            {
                // Each paragraph end adds Environment.NewLine.Length, the same count
                // GetPlainTextOffset gets from TextRange text when paragraphs are separated by
                // Environment.NewLine.
                currentOffset += Environment.NewLine.Length;
                if (currentOffset >= offset)
                {
                    // An offset that falls in or just after the break maps to the first insertion
                    // position after the paragraph end.
                    TextPointer? afterParagraph = current.GetNextContextPosition(LogicalDirection.Forward)?.GetInsertionPosition(LogicalDirection.Forward);
                    if (afterParagraph != null)
                    {
                        return afterParagraph;
                    }
                }
            }

            current = current.GetNextContextPosition(LogicalDirection.Forward);
        }

        return EditRichBox.Document.ContentEnd;
    }

    /// <summary>
    /// Returns the match start and sets matchLength, or -1 for empty text, an empty query or a
    /// start past the end. Literal whole-word misses retry from one past the rejected index; "cat
    /// scatter cat" from 1 rejects 5 and returns 12.
    /// </summary>
    private static int FindMatchIndex(string text, string query, int startIndex, bool matchCase, bool wholeWord, bool useRegex, System.Text.RegularExpressions.Regex? regex, out int matchLength)
    {
        matchLength = query?.Length ?? 0;
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query) || startIndex > text.Length)
        {
            return -1;
        }

        if (useRegex && regex != null)
        {
            System.Text.RegularExpressions.Match match = regex.Match(text, Math.Max(0, startIndex));
            if (!match.Success)
            {
                return -1;
            }

            matchLength = match.Length;
            return match.Index;
        }

        StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int from = startIndex;
        // The guard caps the retries at text length plus two, and each retry moves at least one
        // character forward.
        for (int guard = 0; guard < text.Length + 2; guard++)
        {
            int index = text.IndexOf(query, from, comparison);
            if (index < 0)
            {
                return -1;
            }

            if (!wholeWord || IsWholeWordMatch(text, index, query.Length))
            {
                matchLength = query.Length;
                return index;
            }

            from = index + 1;
        }

        return -1;
    }

    /// <summary>
    /// Regex mode collects every match and returns the last one starting at or before startIndex.
    /// Literal mode compares the query backwards from the last position it could fit.
    /// </summary>
    private static int FindMatchIndexReverse(string text, string query, int startIndex, bool matchCase, bool wholeWord, bool useRegex, System.Text.RegularExpressions.Regex? regex, out int matchLength)
    {
        matchLength = query?.Length ?? 0;
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query))
        {
            return -1;
        }

        if (useRegex && regex != null)
        {
            System.Text.RegularExpressions.MatchCollection matches = regex.Matches(text);
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                System.Text.RegularExpressions.Match m = matches[i];
                if (m.Index <= startIndex)
                {
                    matchLength = m.Length;
                    return m.Index;
                }
            }

            return -1;
        }

        StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Starting at text.Length - query.Length keeps the compare inside the string; a query
        // longer than the text gives a negative start and no match.
        for (int i = Math.Min(startIndex, text.Length - query.Length); i >= 0; i--)
        {
            if (string.Compare(text, i, query, 0, query.Length, comparison) == 0)
            {
                if (!wholeWord || IsWholeWordMatch(text, i, query.Length))
                {
                    matchLength = query.Length;
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// The query is used as a pattern. Whole word wraps it in \b( ) so an alternation is bounded as
    /// a whole, and an invalid pattern throws ArgumentException, which the callers catch.
    /// </summary>
    private static System.Text.RegularExpressions.Regex BuildSearchRegex(string query, bool matchCase, bool wholeWord)
    {
        System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.CultureInvariant | (matchCase ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        string pattern = wholeWord ? $@"\b({query})\b" : query;
        return new System.Text.RegularExpressions.Regex(pattern, options);
    }

    /// <summary>
    /// Word characters are letters, digits and underscore, so "foo" in "foo_bar" is not a whole
    /// word, while "foo" in "foo.bar" is.
    /// </summary>
    private static bool IsWholeWordMatch(string text, int index, int length)
    {
        if (index > 0 && IsWordChar(text[index - 1]))
        {
            return false;
        }

        int endIndex = index + length;
        return endIndex >= text.Length || !IsWordChar(text[endIndex]);
    }

    private static bool IsWordChar(char value)
    {
        return char.IsLetterOrDigit(value) || value == '_';
    }

    private void UpdateCaretPosition()
    {
        string text = EditorBox.Text ?? string.Empty;
        int index = Math.Max(0, Math.Min(EditorBox.CaretIndex, text.Length));
        int line = 1;
        int column = 1;
        for (int i = 0; i < index; i++)
        {
            if (text[i] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
        }

        CaretLine = line;
        CaretColumn = column;
    }

    /// <summary>Оновлення рядка/стовпця для RichTextBox (CaretPosition — TextPointer).</summary>
    private void UpdateRichCaretPosition()
    {
        if (EditRichBox?.Document?.ContentStart == null)
        {
            return;
        }

        TextPointer caret = EditRichBox.CaretPosition;
        if (caret == null)
        {
            return;
        }

        try
        {
            TextRange prefix = new TextRange(EditRichBox.Document.ContentStart, caret);
            string text = prefix.Text ?? string.Empty;
            int line = 1;
            int column = 1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                    column = 1;
                }
                else
                {
                    column++;
                }
            }

            CaretLine = line;
            CaretColumn = column;
        }
        catch
        {
        }
    }

    /// <summary>
    /// A line past the end puts the caret at the document end.
    /// </summary>
    private void GoToRichLine(int lineNumber)
    {
        if (EditRichBox?.Document?.ContentStart == null)
        {
            return;
        }

        TextPointer pointer = EditRichBox.Document.ContentStart;
        int currentLine = 1;
        while (pointer != null && pointer.CompareTo(EditRichBox.Document.ContentEnd) < 0)
        {
            if (currentLine == lineNumber)
            {
                EditRichBox.Focus();
                EditRichBox.CaretPosition = pointer.GetInsertionPosition(LogicalDirection.Forward);
                EditRichBox.CaretPosition.Paragraph?.BringIntoView();
                UpdateRichCaretPosition();
                return;
            }

            // '\n' characters inside runs and paragraph ends advance the count. After a '\n' the
            // pointer jumps just past that newline, so the next check sees the new line's start.
            if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                string run = pointer.GetTextInRun(LogicalDirection.Forward) ?? string.Empty;
                int newlineIndex = run.IndexOf('\n');
                if (newlineIndex >= 0)
                {
                    currentLine++;
                    pointer = pointer.GetPositionAtOffset(newlineIndex + 1, LogicalDirection.Forward);
                    continue;
                }
            }
            else if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementEnd
                && pointer.GetAdjacentElement(LogicalDirection.Forward) is Paragraph)
            {
                currentLine++;
            }

            pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
        }

        EditRichBox.Focus();
        EditRichBox.CaretPosition = EditRichBox.Document.ContentEnd;
        UpdateRichCaretPosition();
    }

    /// <summary>
    /// Skipped while the gutter is hidden; rebuilt only when the line count changes or the gutter
    /// is empty. Three lines produce "1\n2\n3".
    /// </summary>
    private void UpdateLineNumbers(string text)
    {
        if (!ShowLineNumbers)
        {
            return;
        }

        int lineCount = CountLines(text);
        if (lineCount == _cachedLineCount && !string.IsNullOrEmpty(LineNumbers.Text))
        {
            return;
        }

        _cachedLineCount = lineCount;
        var builder = new StringBuilder(lineCount * 4);
        for (int i = 1; i <= lineCount; i++)
        {
            if (i > 1)
            {
                builder.Append('\n');
            }

            builder.Append(i.ToString(CultureInfo.InvariantCulture));
        }

        LineNumbers.Text = builder.ToString();
    }

    /// <summary>
    /// An empty text is one line, and so is "a"; "a\n" is two, because the empty line after the
    /// final '\n' counts.
    /// </summary>
    private static int CountLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 1;
        }

        int lines = 1;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                lines++;
            }
        }

        return lines;
    }

    private void UpdateCharacterCount()
    {
        CharacterCount = GetPlainText().Length;
    }

    /// <summary>
    /// Must run after the templates are applied, which is why it is called from OnLoaded. Code-box
    /// scrolling drives both the highlight overlay and the gutter; rich-box scrolling drives the
    /// gutter only.
    /// </summary>
    private void AttachScrollSync()
    {
        if (_scrollSyncAttached)
        {
            return;
        }

        _editorScrollViewer = FindScrollViewer(EditorBox);
        _highlightScrollViewer = FindScrollViewer(HighlightBox);
        _richScrollViewer = FindScrollViewer(EditRichBox);
        if (_editorScrollViewer != null)
        {
            _editorScrollViewer.ScrollChanged += OnEditorScrollChanged;
        }

        if (_richScrollViewer != null)
        {
            _richScrollViewer.ScrollChanged += OnRichScrollChanged;
        }

        _scrollSyncAttached = true;
    }

    /// <summary>
    /// Copies both offsets to the highlight viewer so colored text stays under the typed text, and
    /// the vertical offset to the gutter.
    /// </summary>
    private void OnEditorScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_editorScrollViewer == null)
        {
            return;
        }

        if (_highlightScrollViewer != null)
        {
            _highlightScrollViewer.ScrollToHorizontalOffset(_editorScrollViewer.HorizontalOffset);
            _highlightScrollViewer.ScrollToVerticalOffset(_editorScrollViewer.VerticalOffset);
        }

        if (LineNumberScroller != null)
        {
            LineNumberScroller.ScrollToVerticalOffset(_editorScrollViewer.VerticalOffset);
        }
    }

    private void OnRichScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_richScrollViewer == null || LineNumberScroller == null)
        {
            return;
        }

        LineNumberScroller.ScrollToVerticalOffset(_richScrollViewer.VerticalOffset);
    }

    /// <summary>
    /// With wrapping on and a measured width, the page is slightly narrower than the box. Otherwise
    /// the page is 1,000,000 wide so lines do not wrap. Before layout the width is 0, and
    /// OnEditRichBoxSizeChanged applies the wrap again.
    /// </summary>
    private void ApplyRichTextWordWrap()
    {
        if (EditRichBox?.Document == null)
        {
            return;
        }

        if (WordWrap && EditRichBox.ActualWidth > 0)
        {
            EditRichBox.Document.PageWidth = Math.Max(0, EditRichBox.ActualWidth - 24);
            return;
        }

        EditRichBox.Document.PageWidth = 1000 * 1000;
    }

    /// <summary>
    /// Builds a new single-paragraph document from the code text on each run, using the code box's
    /// font so the overlay lines up. Theme brushes are looked up by resource key each time, with
    /// fallbacks.
    /// </summary>
    private void ApplyHighlightingIfNeeded(bool force = false)
    {
        if (IsRichTextMode)
        {
            return;
        }

        string text = EditorBox.Text ?? string.Empty;
        if (!force && string.Equals(text, _lastHighlightedText, StringComparison.Ordinal))
        {
            return;
        }

        _lastHighlightedText = text;
        TextSyntaxMode effectiveMode = TextSyntaxHighlighter.ResolveMode(SyntaxMode, FilePath);
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0),
            LineHeight = 1.0
        };
        TextSyntaxHighlighter.Apply(
            paragraph.Inlines,
            text,
            effectiveMode,
            GetBrush("SqlSyntaxKeywordBrush"),
            GetBrush("SqlSyntaxValueBrush"),
            GetBrush("TextMutedBrush"),
            GetEditorTextBrush());

        var document = new FlowDocument(paragraph)
        {
            PagePadding = new Thickness(0),
            FontFamily = EditorBox.FontFamily,
            FontSize = EditorBox.FontSize,
            Background = Brushes.Transparent,
            LineHeight = 1.0,
            PageWidth = WordWrap ? EditorBox.ActualWidth : (1000 * 1000)
        };
        HighlightBox.Document = document;
    }

    /// <summary>
    /// Copies the code text into Text before turning rich mode on, so ApplyEditorMode builds the
    /// new document from current text when RichDocumentXaml is blank. The selection is cached first
    /// and selected again afterwards by offset.
    /// </summary>
    private void EnsureRichTextMode()
    {
        if (IsRichTextMode)
        {
            return;
        }

        // Перемикання ПКМ-меню змінює фокус на список — захоплюємо діапазон до конвертації.
        if (EditorBox.SelectionLength > 0)
        {
            CacheCodeSelection();
        }

        Text = EditorBox.Text ?? string.Empty;
        IsRichTextMode = true;

        if (TryGetFormattingSelection(out int s, out int e))
        {
            SelectByPlainTextOffsets(s, e);
        }
    }

    /// <summary>Запам'ятовує поточне виділення в Rich-режимі для меню/тулбара (RichTextBox фокусу).</summary>
    private void CacheRichSelection()
    {
        if (EditRichBox?.Document == null || EditRichBox.Selection.IsEmpty)
        {
            return;
        }

        _cachedSelectionStart = GetPlainTextOffset(EditRichBox.Selection.Start);
        _cachedSelectionEnd = GetPlainTextOffset(EditRichBox.Selection.End);
    }

    /// <summary>Запам'ятовує виділення в Code-режимі для ПКМ / теми зі списку (фокус на ColorList).</summary>
    private void CacheCodeSelection()
    {
        if (EditorBox.SelectionLength <= 0)
        {
            return;
        }

        _cachedSelectionStart = EditorBox.SelectionStart;
        _cachedSelectionEnd = EditorBox.SelectionStart + EditorBox.SelectionLength;
    }

    /// <summary>
    /// A live selection wins over the cached one; the result is true only when end is after start.
    /// In code mode, offsets are TextBox indices used as plain-text offsets.
    /// </summary>
    private bool TryGetFormattingSelection(out int start, out int end)
    {
        start = 0;
        end = 0;

        if (IsRichTextMode)
        {
            if (!EditRichBox.Selection.IsEmpty)
            {
                start = GetPlainTextOffset(EditRichBox.Selection.Start);
                end = GetPlainTextOffset(EditRichBox.Selection.End);
            }
            else if (_cachedSelectionStart >= 0 && _cachedSelectionEnd > _cachedSelectionStart)
            {
                start = _cachedSelectionStart;
                end = _cachedSelectionEnd;
            }
        }
        else
        {
            if (EditorBox.SelectionLength > 0)
            {
                start = EditorBox.SelectionStart;
                end = EditorBox.SelectionStart + EditorBox.SelectionLength;
            }
            else if (_cachedSelectionStart >= 0 && _cachedSelectionEnd > _cachedSelectionStart)
            {
                start = _cachedSelectionStart;
                end = _cachedSelectionEnd;
            }
        }

        return end > start;
    }

    /// <summary>
    /// Offsets are read before EnsureRichTextMode, since the switch replaces the editing surface.
    /// Afterwards the range is selected and cached again, so repeated commands hit the same text,
    /// and the change is scheduled for sync.
    /// </summary>
    private bool ApplyToSelection(Action<TextRange> apply)
    {
        if (apply == null || !TryGetFormattingSelection(out int start, out int end))
        {
            return false;
        }

        if (!IsRichTextMode)
        {
            EnsureRichTextMode();
        }

        EnsureRichTextDocument();
        TextPointer? startPointer = GetTextPointerAtOffset(start);
        TextPointer? endPointer = GetTextPointerAtOffset(end);
        if (startPointer == null || endPointer == null)
        {
            return false;
        }

        var range = new TextRange(startPointer, endPointer);
        apply(range);
        SelectByPlainTextOffsets(start, end);
        _cachedSelectionStart = start;
        _cachedSelectionEnd = end;
        EditRichBox.Focus();
        ScheduleContentChanged();
        return true;
    }

    /// <summary>
    /// Does nothing outside rich mode or when an offset cannot be mapped to a pointer.
    /// </summary>
    private void SelectByPlainTextOffsets(int start, int end)
    {
        if (!IsRichTextMode || EditRichBox?.Document == null)
        {
            return;
        }

        TextPointer? startPointer = GetTextPointerAtOffset(start);
        TextPointer? endPointer = GetTextPointerAtOffset(end);
        if (startPointer == null || endPointer == null)
        {
            return;
        }

        EditRichBox.Selection.Select(startPointer, endPointer);
    }

    /// <summary>
    /// Measures the text from the document start to the pointer, so paragraph breaks count as in
    /// TextRange text; null gives 0.
    /// </summary>
    private int GetPlainTextOffset(TextPointer? pointer)
    {
        if (pointer == null || EditRichBox?.Document?.ContentStart == null)
        {
            return 0;
        }

        var range = new TextRange(EditRichBox.Document.ContentStart, pointer);
        return range.Text.Length;
    }


    /// <summary>
    /// Font weight counts as active at SemiBold or heavier, so semibold text toggles to normal. A
    /// mixed range reads as inactive and the active value is applied to all of it.
    /// </summary>
    private void ToggleRichProperty(DependencyProperty property, object activeValue, object inactiveValue)
    {
        ApplyToSelection(range =>
        {
            object? current = range.GetPropertyValue(property);
            bool active = ReferenceEquals(property, TextElement.FontWeightProperty)
                ? current is FontWeight weight && weight >= FontWeights.SemiBold
                : Equals(current, activeValue);
            range.ApplyPropertyValue(property, active ? inactiveValue : activeValue);
        });
    }

    /// <summary>
    /// Any existing decoration counts as active, and turning it off clears all decorations on the
    /// range, not only the one passed in.
    /// </summary>
    private void ToggleRichTextDecoration(TextDecorationCollection decoration)
    {
        ApplyToSelection(range =>
        {
            object? current = range.GetPropertyValue(Inline.TextDecorationsProperty);
            var active = current is TextDecorationCollection c && c.Count > 0;
            range.ApplyPropertyValue(Inline.TextDecorationsProperty, active ? null : decoration);
        });
    }

    /// <summary>
    /// Tries EditorTextBrush, then TextBrush from application resources, then the helper's default
    /// text brush.
    /// </summary>
    private static Brush GetEditorTextBrush()
    {
        if (Application.Current != null)
        {
            if (Application.Current.TryFindResource("EditorTextBrush") is Brush editorBrush)
            {
                return editorBrush;
            }

            if (Application.Current.TryFindResource("TextBrush") is Brush brush)
            {
                return brush;
            }
        }

        return EditorRichTextHelper.GetDefaultTextBrush();
    }

    /// <summary>
    /// Falls back to white when there is no application or the key is missing.
    /// </summary>
    private static Brush GetBrush(string resourceKey)
    {
        if (Application.Current != null && Application.Current.TryFindResource(resourceKey) is Brush brush)
        {
            return brush;
        }

        return Brushes.White;
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found, including the root itself, or
    /// null.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject? root)
    {
        if (root == null)
        {
            return null;
        }

        if (root is ScrollViewer sv)
        {
            return sv;
        }

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            ScrollViewer? match = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }
}
