using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SensorPulse.Controls;

/// <summary>
/// One summary cell of the dashboard: a caption, a large value and a small line below, each
/// pushed into its text block when set.
/// </summary>
public partial class MiniSummaryCellControl : UserControl
{
    public static readonly DependencyProperty LabelProperty = RegisterText(nameof(Label));
    public static readonly DependencyProperty ValueProperty = RegisterText(nameof(Value));
    public static readonly DependencyProperty SubValueProperty = RegisterText(nameof(SubValue));

    public MiniSummaryCellControl()
    {
        InitializeComponent();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string SubValue
    {
        get => (string)GetValue(SubValueProperty);
        set => SetValue(SubValueProperty, value);
    }

    private static DependencyProperty RegisterText(string name) =>
        DependencyProperty.Register(name, typeof(string), typeof(MiniSummaryCellControl),
            new PropertyMetadata(null, OnTextChanged));

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var cell = (MiniSummaryCellControl)d;
        var text = (string)e.NewValue;
        if (e.Property == LabelProperty)
            cell.LabelTextBlock.Text = text;
        else if (e.Property == ValueProperty)
            cell.ValueTextBlock.Text = text;
        else
            cell.SubValueTextBlock.Text = text;
    }

    /// <summary>A pen press dims the cell until the pen lifts, as a mouse press shows on a button.</summary>
    private void OnStylusButtonDown(object sender, StylusButtonEventArgs e) => CellBorder.Opacity = 0.7;

    private void OnStylusButtonUp(object sender, StylusButtonEventArgs e) => CellBorder.Opacity = 1;
}
