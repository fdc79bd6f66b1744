/*
 * Pairs an editable text box with a read-only rich text box that shows the same SQL in color. Text
 * flows both ways: the Text dependency property pushes into EditorBox, and typing in EditorBox
 * writes back into Text, with the shared _internalTextChange flag keeping each side from
 * re-triggering the other. Every text change, font size change and Loaded event rebuilds the
 * colored document through SqlSyntaxHighlighter. Editor scrolling is mirrored onto the highlight
 * box once Loaded has found both inner ScrollViewers in the visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SensorPulse.Helpers;

namespace SensorPulse.Controls
{
    /// <summary>
    /// Multi-line SQL editor with keyword and literal coloring.
    /// </summary>
    public partial class SqlSyntaxEditor : UserControl
    {
        /// <summary>
        /// Two-way by default, so a binding receives typed edits without declaring a mode; the
        /// default value is an empty string.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(SqlSyntaxEditor),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextPropertyChanged));

        private const double DefaultFontSize = 13.0;

        private double _fontSize = DefaultFontSize;
        private ScrollViewer _editorScrollViewer;
        private ScrollViewer _highlightScrollViewer;
        /// <summary>
        /// Set around each cross-update so the Text property and EditorBox don't echo changes back
        /// and forth.
        /// </summary>
        private bool _internalTextChange;
        /// <summary>
        /// Stays false when either viewer was missing, so a later Loaded can retry the attach.
        /// </summary>
        private bool _scrollSyncAttached;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public double EditorFontSize
        {
            get => _fontSize;
            set
            {
                // The value is clamped before the comparison, so a value outside the limits that
                // clamps to the current size changes nothing; the 0.01 tolerance also skips
                // near-equal values such as 13.004 against 13.
                double clamped = SqlAdminFontSizeLimits.Clamp(value);
                if (Math.Abs(_fontSize - clamped) < 0.01)
                {
                    return;
                }

                _fontSize = clamped;
                ApplyFontSizeToEditors();
                // The highlight document stores its own FontSize, so it has to be rebuilt.
                ApplyHighlighting(EditorBox.Text);
            }
        }

        public SqlSyntaxEditor()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            // Zoom input writes through EditorFontSize so that clamping and re-highlighting apply.
            SqlAdminZoomInput.Attach(this, () => _fontSize, value => EditorFontSize = value);
            EditorBox.TextChanged += OnEditorTextChanged;
        }

        public void RefreshHighlighting()
        {
            ApplyHighlighting(EditorBox.Text);
        }

        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SqlSyntaxEditor editor = (SqlSyntaxEditor)d;
            string newText = e.NewValue as string ?? string.Empty;
            // Skips echoes of typed text and equal values, which leaves EditorBox's text untouched
            // when nothing differs.
            if (editor._internalTextChange || editor.EditorBox.Text == newText)
            {
                return;
            }

            editor._internalTextChange = true;
            editor.EditorBox.Text = newText;
            editor._internalTextChange = false;
            // Highlighting happens here because OnEditorTextChanged saw the flag set and returned
            // early.
            editor.ApplyHighlighting(newText);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyFontSizeToEditors();
            AttachScrollSync();
            ApplyHighlighting(EditorBox.Text);
        }

        private void ApplyFontSizeToEditors()
        {
            EditorBox.FontSize = _fontSize;
            HighlightBox.FontSize = _fontSize;
        }

        private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_internalTextChange)
            {
                return;
            }

            _internalTextChange = true;
            // This raises OnTextPropertyChanged, which returns at once because the flag is set.
            Text = EditorBox.Text;
            _internalTextChange = false;
            ApplyHighlighting(EditorBox.Text);
        }

        private void AttachScrollSync()
        {
            if (_scrollSyncAttached)
            {
                return;
            }

            _editorScrollViewer = FindScrollViewer(EditorBox);
            _highlightScrollViewer = FindScrollViewer(HighlightBox);
            if (_editorScrollViewer == null || _highlightScrollViewer == null)
            {
                return;
            }

            _editorScrollViewer.ScrollChanged += OnEditorScrollChanged;
            _scrollSyncAttached = true;
        }

        private void OnEditorScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_highlightScrollViewer == null)
            {
                return;
            }

            // Syncing goes one way only; scrolling the highlight box is not mirrored back to the
            // editor.
            _highlightScrollViewer.ScrollToHorizontalOffset(_editorScrollViewer.HorizontalOffset);
            _highlightScrollViewer.ScrollToVerticalOffset(_editorScrollViewer.VerticalOffset);
        }

        private void ApplyHighlighting(string text)
        {
            Paragraph paragraph = new Paragraph
            {
                Margin = new Thickness(0),
                LineHeight = 1
            };

            SqlSyntaxHighlighter.Apply(
                paragraph.Inlines,
                text ?? string.Empty,
                GetBrush("SqlSyntaxKeywordBrush"),
                GetBrush("SqlSyntaxValueBrush"),
                GetBrush("TextBrush"));

            FlowDocument document = new FlowDocument(paragraph)
            {
                PagePadding = new Thickness(0),
                FontFamily = EditorBox.FontFamily,
                FontSize = _fontSize,
                Background = Brushes.Transparent,
                LineHeight = 1,
                PageWidth = 1000000.0
            };

            HighlightBox.Document = document;
        }

        private static Brush GetBrush(string resourceKey)
        {
            // Falls back to white when there is no current application or the key isn't found.
            if (Application.Current?.TryFindResource(resourceKey) is Brush brush)
            {
                return brush;
            }

            return Brushes.White;
        }

        /// <summary>
        /// Depth-first search that returns the root itself if it is a ScrollViewer, otherwise the
        /// first one found among its descendants, or null.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root == null)
            {
                return null;
            }

            if (root is ScrollViewer viewer)
            {
                return viewer;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                ScrollViewer found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
