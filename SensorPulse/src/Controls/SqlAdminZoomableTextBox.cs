/*
 * Read-only, wrapping, multi-line text box whose font size is zoomed through ZoomFontSize by the
 * handlers SqlAdminZoomInput attaches. Every size change goes through the clamped setter and is
 * then written to FontSize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SensorPulse.Helpers;

namespace SensorPulse.Controls
{
    /// <summary>
    /// Read-only text box with Ctrl+wheel and Ctrl+/-/0 zoom.
    /// </summary>
    public class SqlAdminZoomableTextBox : TextBox
    {
        private double _fontSize = SqlAdminFontSizeLimits.Default;

        public SqlAdminZoomableTextBox()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.Wrap;
            IsReadOnly = true;
            IsReadOnlyCaretVisible = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
            Padding = new Thickness(12, 10, 12, 10);
            Cursor = Cursors.IBeam;
            FocusVisualStyle = null;
            // Foreground and caret follow the TextBrush resource, so they change with it.
            this.SetResourceReference(ForegroundProperty, "TextBrush");
            this.SetResourceReference(CaretBrushProperty, "TextBrush");

            SqlAdminZoomInput.Attach(this,
                () => _fontSize,
                value => ZoomFontSize = value);
            // Reapplied on Loaded so the zoomed size is set again each time the control loads.
            Loaded += (_, __) => ApplyFontSize();
            ApplyFontSize();
        }

        public double ZoomFontSize
        {
            get => _fontSize;
            set
            {
                // Clamped first; changes under 0.01 are ignored.
                var next = SqlAdminFontSizeLimits.Clamp(value);
                if (Math.Abs(_fontSize - next) < 0.01)
                    return;

                _fontSize = next;
                ApplyFontSize();
            }
        }

        private void ApplyFontSize()
        {
            // SetCurrentValue changes the effective value without replacing any binding or style
            // setter on FontSize.
            SetCurrentValue(FontSizeProperty, _fontSize);
        }
    }
}
