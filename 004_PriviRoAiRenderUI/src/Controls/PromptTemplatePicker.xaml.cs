/*
 * Shows a flat collection of prompt template options as category groups, and a click on an entry
 * makes that option the selected item. Items flow from ItemsSource through RebuildGroups into
 * Groups, which is rebuilt from scratch when the source is replaced or, while the control is
 * loaded, when the source raises a change notification. The subscription to those notifications is
 * held in one field; Loaded attaches it and Unloaded detaches it. Every change of SelectedItem,
 * whether from a binding or from a click, opens the group that holds the selected option.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriviRo.AiRender.UI.ViewModels;

namespace PriviRo.AiRender.UI.Controls
{
    public partial class PromptTemplatePicker : UserControl
    {
        /// <summary>
        /// RebuildGroups shows only entries of type PromptTemplateOptionViewModel and skips any
        /// other entries in the source without error.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(PromptTemplatePicker),
            new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// The property binds two-way by default, so a click in the list writes back to the bound
        /// source without the binding setting Mode.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem),
            typeof(PromptTemplateOptionViewModel),
            typeof(PromptTemplatePicker),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedItemChanged));

        private readonly ObservableCollection<PromptTemplateGroupViewModel> _groups = new ObservableCollection<PromptTemplateGroupViewModel>();
        /// <summary>
        /// Holds the collection whose CollectionChanged currently has the handler, so the handler
        /// can be removed from that same instance later. It is null when the source does not raise
        /// notifications or the control is not loaded.
        /// </summary>
        private INotifyCollectionChanged? _observableItems;

        public PromptTemplatePicker()
        {
            InitializeComponent();
            Loaded += ControlLoaded;
            Unloaded += ControlUnloaded;
        }

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public PromptTemplateOptionViewModel? SelectedItem
        {
            get => (PromptTemplateOptionViewModel?)GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public ObservableCollection<PromptTemplateGroupViewModel> Groups => _groups;

        private static void OnItemsSourceChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var picker = (PromptTemplatePicker)dependencyObject;
            // The old source is always unhooked, but the new one is hooked only while loaded, and
            // ControlLoaded hooks it later.
            picker.DetachItemsCollection();
            if (picker.IsLoaded)
            {
                picker.AttachItemsCollection();
            }

            picker.RebuildGroups();
        }

        private static void OnSelectedItemChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var picker = (PromptTemplatePicker)dependencyObject;
            picker.RefreshSelection();
        }

        private void ItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            this.RebuildGroups();
        }

        private void ControlLoaded(object sender, RoutedEventArgs e)
        {
            this.AttachItemsCollection();
            this.RebuildGroups();
        }

        private void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            PickerButton.IsChecked = false;
            this.DetachItemsCollection();
        }

        private void AttachItemsCollection()
        {
            var observableItems = this.ItemsSource as INotifyCollectionChanged;
            // This guard stops a second Loaded from adding the handler to the same collection
            // twice.
            if (ReferenceEquals(_observableItems, observableItems))
            {
                return;
            }

            this.DetachItemsCollection();
            _observableItems = observableItems;
            if (_observableItems != null)
            {
                _observableItems.CollectionChanged += this.ItemsCollectionChanged;
            }
        }

        private void DetachItemsCollection()
        {
            if (_observableItems != null)
            {
                _observableItems.CollectionChanged -= this.ItemsCollectionChanged;
            }

            _observableItems = null;
        }

        private void TemplateLeafClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element))
            {
                return;
            }

            if (!(element.DataContext is PromptTemplateLeafViewModel leaf))
            {
                return;
            }

            // SetCurrentValue keeps a binding on SelectedItem in place where SetValue would
            // replace it. UpdateSource then pushes the value to the source at once.
            this.SetCurrentValue(SelectedItemProperty, leaf.Option);
            this.GetBindingExpression(SelectedItemProperty)?.UpdateSource();
            PickerButton.IsChecked = false;
        }

        /// <summary>
        /// Groups the options by category in category order; a group keeps its expanded state
        /// across rebuilds, and the selected option's group is opened.
        /// </summary>
        private void RebuildGroups()
        {
            // Expanded keys are read before Clear because every group instance is replaced. If
            // group A was expanded and B collapsed, the new A starts expanded and the new B starts
            // collapsed.
            var expandedKeys = new HashSet<string>(_groups.Where(group => group.IsExpanded).Select(group => group.Key), StringComparer.Ordinal);
            _groups.Clear();
            var options = ItemsSource?.OfType<PromptTemplateOptionViewModel>() ?? Enumerable.Empty<PromptTemplateOptionViewModel>();
            // GroupBy keeps first-appearance order and OrderBy is stable, and each group's order
            // and name come from its first option. For example, keys x, y, x with orders 2, 1, 2
            // give group y first, then x with two leaves.
            foreach (var category in options.GroupBy(option => option.GroupKey, StringComparer.Ordinal).OrderBy(category => category.First().GroupOrder))
            {
                var group = new PromptTemplateGroupViewModel(
                    category.First().GroupName,
                    category.Select(option => new PromptTemplateLeafViewModel(option)).ToArray());
                group.IsExpanded = expandedKeys.Contains(group.Key);
                _groups.Add(group);
            }

            // This runs after the expanded state is restored, so the selected option's group opens
            // even if it was collapsed before.
            RefreshSelection();
        }

        private void RefreshSelection()
        {
            foreach (var group in _groups)
            {
                // Matching is by reference, so an equal but separate option instance opens
                // nothing. This step only opens groups and never collapses one.
                if (group.Leaves.Any(leaf => ReferenceEquals(leaf.Option, SelectedItem)))
                {
                    group.IsExpanded = true;
                }
            }
        }
    }
}
