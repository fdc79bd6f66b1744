using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SensorPulse.Controls
{
    /// <summary>
    /// Attached behavior that wires every <see cref="Expander"/> carrying a
    /// <c>GroupKey</c> into the per-section expand/collapse state store.
    ///
    /// State is keyed by the attached <c>GroupKey</c> property, not by the
    /// x:Name of the Expander. An Expander whose key changes re-binds to the
    /// new key without leaving duplicate event handlers behind.
    /// </summary>
    public static class GroupExpanderBehavior
    {
        public static readonly DependencyProperty GroupKeyProperty =
            DependencyProperty.RegisterAttached(
                "GroupKey", typeof(string), typeof(GroupExpanderBehavior),
                new PropertyMetadata(null, OnGroupKeyChanged));

        /// <summary>
        /// Weak references to every Expander that has the attached GroupKey
        /// set. We need this list so that <see cref="SetAllExpanded"/> can
        /// force-state every Expander without depending on VisualTreeHelper.
        /// They are held as dependency objects and only SetExpanded uses Expander members, so the
        /// behavior loads, and applies nothing, where WPF's controls are missing.
        /// </summary>
        private static readonly List<WeakReference<DependencyObject>> RegisteredExpanders =
            new List<WeakReference<DependencyObject>>();

        /// <summary>
        /// Optional callback the host window assigns to look up the persisted
        /// expand/collapse state for a given group key. When null, all
        /// section groups render expanded.
        /// </summary>
        public static Func<string, bool> StateProvider { get; set; }

        /// <summary>
        /// Optional callback invoked whenever the user toggles an Expander.
        /// The host window assigns this to persist the new state.
        /// </summary>
        public static Action<string, bool> StatePersister { get; set; }

        /// <summary>
        /// Updates every registered Expander to match the state reported by
        /// <see cref="StateProvider"/>.
        /// </summary>
        public static void ApplyPersistedState()
        {
            // Dead weak references are pruned first so the loop only visits live Expanders.
            CleanupRegisteredExpanders();
            for (int i = 0; i < RegisteredExpanders.Count; i++)
            {
                if (!RegisteredExpanders[i].TryGetTarget(out var expander) || expander == null)
                    continue;

                string key = GetGroupKey(expander);
                if (string.IsNullOrEmpty(key))
                    continue;

                // A null StateProvider, or no entry for the key, leaves the section expanded.
                bool expanded = StateProvider?.Invoke(key) ?? true;
                SetExpanded(expander, expanded);
            }
        }

        /// <summary>
        /// Handlers are detached while IsExpanded is set so the value is not written straight back
        /// through StatePersister as if the user had toggled it.
        /// </summary>
        private static void SetExpanded(DependencyObject element, bool expanded)
        {
            var expander = (Expander)element;
            if (expander.IsExpanded == expanded)
                return;

            expander.Expanded -= OnExpandChanged;
            expander.Collapsed -= OnExpandChanged;
            expander.IsExpanded = expanded;
            expander.Expanded += OnExpandChanged;
            expander.Collapsed += OnExpandChanged;
        }

        /// <summary>
        /// Forces every registered Expander to the same expand/collapse
        /// state without consulting <see cref="StateProvider"/>. When
        /// <paramref name="persist"/> is true each Expander's state is
        /// also persisted via <see cref="StatePersister"/>.
        /// </summary>
        public static void SetAllExpanded(bool expanded, bool persist = true)
        {
            CleanupRegisteredExpanders();
            for (int i = 0; i < RegisteredExpanders.Count; i++)
            {
                if (!RegisteredExpanders[i].TryGetTarget(out var expander) || expander == null)
                    continue;

                // SetExpanded stops OnExpandChanged from persisting each Expander; persistence is
                // done below only when persist is true.
                SetExpanded(expander, expanded);

                if (persist)
                {
                    // Expanders with an empty key are still forced to the new state but are never
                    // persisted.
                    string key = GetGroupKey(expander);
                    if (!string.IsNullOrEmpty(key))
                        StatePersister?.Invoke(key, expanded);
                }
            }
        }

        public static void SetGroupKey(DependencyObject element, string value)
        {
            element.SetValue(GroupKeyProperty, value);
        }

        public static string GetGroupKey(DependencyObject element)
        {
            return (string)element.GetValue(GroupKeyProperty);
        }

        /// <summary>
        /// Wires (or re-wires) the Expander identified by
        /// <paramref name="d"/> to the state store under the group key
        /// carried in <paramref name="e"/>. The initial value is not
        /// persisted back through <see cref="StatePersister"/>; the Expander
        /// is registered so that <see cref="SetAllExpanded"/> can
        /// force-state it later.
        /// </summary>
        private static void OnGroupKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is Expander expander))
                return;

            // A null or empty key leaves the Expander unwired and unregistered, and any handlers
            // from an earlier key stay attached.
            if (!(e.NewValue is string key) || string.IsNullOrEmpty(key))
                return;

            // Removing both handlers before adding them back keeps a key change from stacking
            // duplicate subscriptions, and the initial state is applied while they are off so it
            // is not persisted.
            expander.Expanded -= OnExpandChanged;
            expander.Collapsed -= OnExpandChanged;

            bool initial = StateProvider?.Invoke(key) ?? true;
            expander.IsExpanded = initial;

            expander.Expanded += OnExpandChanged;
            expander.Collapsed += OnExpandChanged;

            // Registration is idempotent, so re-keying the same Expander never adds a second
            // entry.
            RegisterExpander(expander);
        }

        private static void RegisterExpander(Expander expander)
        {
            CleanupRegisteredExpanders();
            for (int i = 0; i < RegisteredExpanders.Count; i++)
            {
                if (RegisteredExpanders[i].TryGetTarget(out var existing) && existing == expander)
                    return;
            }

            RegisteredExpanders.Add(new WeakReference<DependencyObject>(expander));
        }

        private static void CleanupRegisteredExpanders()
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = RegisteredExpanders.Count - 1; i >= 0; i--)
            {
                if (!RegisteredExpanders[i].TryGetTarget(out var expander) || expander == null)
                    RegisteredExpanders.RemoveAt(i);
            }
        }

        private static void OnExpandChanged(object sender, RoutedEventArgs e)
        {
            var expander = (Expander)sender;
            string key = GetGroupKey(expander);
            // An Expander whose key was cleared after wiring stops persisting.
            if (string.IsNullOrEmpty(key))
                return;

            StatePersister?.Invoke(key, expander.IsExpanded);
        }
    }
}
