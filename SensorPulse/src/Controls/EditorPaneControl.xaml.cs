/*
 * Relays this pane's events to the tools view model found by EditorViewHelper. On a tab switch,
 * each outgoing document first syncs from its editor. The active editor is then re-synced, but
 * only if this pane is the workspace's active pane. Any keyboard focus inside the pane makes it
 * the active pane.
 */
using System.Windows;
using System.Windows.Controls;
using SensorPulse.ViewModels;

namespace SensorPulse.Controls;

public partial class EditorPaneControl : UserControl
{
    public EditorPaneControl()
    {
        InitializeComponent();

        DocumentTabs.SelectionChanged += OnDocumentTabSelectionChanged;

        // handledEventsToo lets focus that lands in child editors which mark the event handled
        // still activate the pane.
        AddHandler(UIElement.GotKeyboardFocusEvent, new RoutedEventHandler((_, _) => OnPaneActivated()), handledEventsToo: true);
    }

    private void OnDocumentTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        foreach (var removed in e.RemovedItems)
        {
            if (removed is EditorDocumentViewModel outgoing)
            {
                outgoing.SyncFromEditor();
            }
        }

        if (DataContext is not EditorPaneViewModel pane)
        {
            return;
        }

        var tools = Helpers.EditorViewHelper.FindToolsViewModel(this);
        if (tools is not null && ReferenceEquals(tools.EditorWorkspace.ActivePane, pane))
        {
            tools.SyncActiveEditorFromPane(pane);
        }
    }

    private void OnPaneActivated()
    {
        if (DataContext is not EditorPaneViewModel pane)
        {
            return;
        }

        Helpers.EditorViewHelper.FindToolsViewModel(this)?.ActivateEditorPane(pane);
    }
}
