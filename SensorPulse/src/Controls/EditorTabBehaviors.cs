using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SensorPulse.ViewModels;

namespace SensorPulse.Controls;

/// <summary>
/// The editor tab drag: a tab header marked with <c>IsTabDragSource</c> starts a drag of its
/// document (with its pane) once the mouse moves past the system threshold.
/// </summary>
public static class EditorDragContext
{
    public static readonly DependencyProperty IsTabDragSourceProperty = DependencyProperty.RegisterAttached(
        "IsTabDragSource", typeof(bool), typeof(EditorDragContext), new PropertyMetadata(false, OnIsTabDragSourceChanged));

    private static Point? _dragStart;

    /// <summary>True while a tab drag runs, so the workspace keeps its drop overlay.</summary>
    public static bool IsActive { get; private set; }

    public static bool GetIsTabDragSource(DependencyObject element) => (bool)element.GetValue(IsTabDragSourceProperty);

    public static void SetIsTabDragSource(DependencyObject element, bool value) => element.SetValue(IsTabDragSourceProperty, value);

    private static void OnIsTabDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
            return;

        element.PreviewMouseLeftButtonDown -= OnMouseDown;
        element.PreviewMouseMove -= OnMouseMove;
        if (e.NewValue is true)
        {
            element.PreviewMouseLeftButtonDown += OnMouseDown;
            element.PreviewMouseMove += OnMouseMove;
        }
    }

    private static void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
    }

    private static void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart == null || e.LeftButton != MouseButtonState.Pressed || IsActive)
            return;

        var delta = e.GetPosition(null) - _dragStart.Value;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var element = (FrameworkElement)sender;
        if (element.DataContext is not EditorDocumentViewModel document)
            return;

        var data = new DataObject();
        data.SetData(typeof(EditorDocumentViewModel), document);
        if (FindPane(element) is EditorPaneViewModel pane)
            data.SetData(typeof(EditorPaneViewModel), pane);

        _dragStart = null;
        IsActive = true;
        try
        {
            DragDrop.DoDragDrop(element, data, DragDropEffects.Move);
        }
        finally
        {
            IsActive = false;
        }
    }

    private static EditorPaneViewModel? FindPane(DependencyObject element)
    {
        for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is EditorPaneControl control)
                return control.DataContext as EditorPaneViewModel;
        }

        return null;
    }
}

/// <summary>
/// Binds a document view model to the editor control showing it (in the pane's tab content
/// template): the old document lets go of the control, the new one takes it.
/// </summary>
public static class TextEditorHostBehavior
{
    public static readonly DependencyProperty DocumentProperty = DependencyProperty.RegisterAttached(
        "Document", typeof(EditorDocumentViewModel), typeof(TextEditorHostBehavior), new PropertyMetadata(null, OnDocumentChanged));

    public static EditorDocumentViewModel? GetDocument(DependencyObject element) => (EditorDocumentViewModel?)element.GetValue(DocumentProperty);

    public static void SetDocument(DependencyObject element, EditorDocumentViewModel? value) => element.SetValue(DocumentProperty, value);

    private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextEditorControl editor)
            return;

        (e.OldValue as EditorDocumentViewModel)?.DetachEditor(editor);
        (e.NewValue as EditorDocumentViewModel)?.AttachEditor(editor);
    }
}
