// Replaces DotNetProjects.Wpf.TreeViewEx (not served here), written from its callers in
// 002_FuelCell5 (the main window's experiment tree and MainWindowViewModel's drag and drop
// handlers): a WPF TreeView with several selected items kept in a bound list (SelectedItems), and
// drag and drop handed to the view model's DragCommand and DropCommand with the parameter objects
// of System.Windows.Controls.DragNDrop.
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Controls.DragNDrop;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls.DragNDrop
{
    /// <summary>CanExecute parameter of DragCommand: the items about to be dragged.</summary>
    public class CanDragParameters
    {
        public IEnumerable<TreeViewExItem> Items { get; init; } = [];
    }

    /// <summary>Execute parameter of DragCommand: the dragged items and the drag data to fill.</summary>
    public class DragParameters
    {
        public IEnumerable<TreeViewExItem> Items { get; init; } = [];
        public IDataObject Data { get; init; } = new DataObject();
    }

    /// <summary>Parameter of DropCommand: with Index -1 the data goes into DropToItem's children
    /// (DropToItem null: the top level); else it is inserted at Index among them.</summary>
    public class DropParameters
    {
        public TreeViewExItem? DropToItem { get; init; }
        public IDataObject Data { get; init; } = new DataObject();
        public int Index { get; init; } = -1;
    }
}

namespace System.Windows.Controls
{
    public class TreeViewEx : TreeView
    {
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(
            nameof(SelectedItems), typeof(IList), typeof(TreeViewEx), new PropertyMetadata(null, OnSelectedItemsChanged));
        public static readonly DependencyProperty DragCommandProperty = DependencyProperty.Register(
            nameof(DragCommand), typeof(ICommand), typeof(TreeViewEx));
        public static readonly DependencyProperty DropCommandProperty = DependencyProperty.Register(
            nameof(DropCommand), typeof(ICommand), typeof(TreeViewEx));

        private static readonly Brush SelectedBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xE8, 0xFF));
        private Point? dragStart;
        private object? pendingSingle;

        public TreeViewEx()
        {
            AllowDrop = true;
        }

        /// <summary>The data items selected (click; Ctrl+click adds or removes one), in a bound
        /// observable list, whose changes the tree shows.</summary>
        public IList? SelectedItems
        {
            get => (IList?)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }

        public ICommand? DragCommand
        {
            get => (ICommand?)GetValue(DragCommandProperty);
            set => SetValue(DragCommandProperty, value);
        }

        public ICommand? DropCommand
        {
            get => (ICommand?)GetValue(DropCommandProperty);
            set => SetValue(DropCommandProperty, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new TreeViewExItem();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewExItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            MarkContainer(element, item);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            Unselect(e);
        }

        /// <summary>Drops the items that left the tree (removed or replaced in their collection)
        /// from the selection.</summary>
        internal void Unselect(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)
                foreach (object item in e.OldItems!)
                    SelectedItems?.Remove(item);
        }

        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tree = (TreeViewEx)d;
            if (e.OldValue is INotifyCollectionChanged oldList)
                oldList.CollectionChanged -= tree.OnSelectionListChanged;
            if (e.NewValue is INotifyCollectionChanged newList)
                newList.CollectionChanged += tree.OnSelectionListChanged;
            tree.MarkAll(tree);
        }

        private void OnSelectionListChanged(object? sender, NotifyCollectionChangedEventArgs e) => MarkAll(this);

        internal void MarkContainer(DependencyObject element, object item)
        {
            if (element is TreeViewExItem container)
            {
                if (SelectedItems?.Contains(item) == true)
                    container.Background = SelectedBrush;
                else
                    container.ClearValue(BackgroundProperty);
            }
        }

        /// <summary>Shows the selection on the containers made so far.</summary>
        private void MarkAll(ItemsControl parent)
        {
            foreach (object item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewExItem container)
                {
                    MarkContainer(container, item);
                    MarkAll(container);
                }
            }
        }

        private static object DataOf(TreeViewExItem container) =>
            ItemsControlFromItemContainer(container)?.ItemContainerGenerator.ItemFromContainer(container) ?? container;

        /// <summary>Makes the clicked item the selection, or with Ctrl adds or removes it. A click on
        /// an item already selected keeps the selection for a drag, and selects the item alone on
        /// release.</summary>
        internal void SelectFromClick(TreeViewExItem container, bool toggle, Point start)
        {
            dragStart = start;
            pendingSingle = null;
            IList? list = SelectedItems;
            if (list == null)
                return;
            object item = DataOf(container);
            if (!toggle && list.Contains(item))
            {
                pendingSingle = item;
                return;
            }
            if (!toggle)
                list.Clear();
            if (list.Contains(item))
                list.Remove(item);
            else
                list.Add(item);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (dragStart != null && pendingSingle != null && SelectedItems is IList list)
            {
                list.Clear();
                list.Add(pendingSingle);
            }
            dragStart = null;
            pendingSingle = null;
            base.OnPreviewMouseLeftButtonUp(e);
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (dragStart is not Point start || e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector moved = e.GetPosition(this) - start;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            dragStart = null;
            pendingSingle = null;
            var items = new List<TreeViewExItem>();
            CollectSelected(this, items);
            if (items.Count == 0 || DragCommand is not ICommand command
                || !command.CanExecute(new CanDragParameters { Items = items }))
                return;
            var data = new DataObject();
            command.Execute(new DragParameters { Items = items, Data = data });
            DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
        }

        private void CollectSelected(ItemsControl parent, List<TreeViewExItem> items)
        {
            foreach (object item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewExItem container)
                {
                    if (SelectedItems?.Contains(item) == true)
                        items.Add(container);
                    CollectSelected(container, items);
                }
            }
        }

        /// <summary>Where a drop at the pointer goes: on the top or bottom quarter of an item's header
        /// it is inserted before or after the item in its parent; elsewhere on the item it goes into
        /// the item's children; off the items it goes to the end of the top level.</summary>
        private DropParameters DropParametersAt(DragEventArgs e)
        {
            DependencyObject? hit = e.OriginalSource as DependencyObject;
            while (hit != null && hit is not TreeViewExItem && hit != this)
                hit = hit is Visual || hit is Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(hit) : LogicalTreeHelper.GetParent(hit);
            if (hit is not TreeViewExItem target)
                return new DropParameters { Data = e.Data };

            var header = target.Template?.FindName("PART_Header", target) as FrameworkElement ?? target;
            double y = e.GetPosition(header).Y;
            double h = header.ActualHeight;
            if (y > h / 4 && y < h * 3 / 4)
                return new DropParameters { DropToItem = target, Data = e.Data, Index = -1 };
            ItemsControl? parent = ItemsControlFromItemContainer(target);
            int index = parent?.ItemContainerGenerator.IndexFromContainer(target) ?? -1;
            if (index >= 0 && y >= h * 3 / 4)
                index++;
            return new DropParameters { DropToItem = parent as TreeViewExItem, Data = e.Data, Index = index };
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            e.Effects = DropCommand?.CanExecute(DropParametersAt(e)) == true ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            DropParameters parameters = DropParametersAt(e);
            if (DropCommand?.CanExecute(parameters) == true)
                DropCommand.Execute(parameters);
            e.Handled = true;
        }
    }

    /// <summary>An item of TreeViewEx. Its DataContext is the data item it shows.</summary>
    public class TreeViewExItem : TreeViewItem
    {
        public TreeViewExItem()
        {
            // Not focusable, so the TreeView's own single selection never takes over.
            Focusable = false;
        }

        private TreeViewEx? ParentTree
        {
            get
            {
                DependencyObject? parent = ItemsControlFromItemContainer(this);
                while (parent is TreeViewExItem item)
                    parent = ItemsControlFromItemContainer(item);
                return parent as TreeViewEx;
            }
        }

        protected override DependencyObject GetContainerForItemOverride() => new TreeViewExItem();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewExItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ParentTree?.MarkContainer(element, item);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            ParentTree?.Unselect(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A double click goes on unhandled to the tree's MouseBinding.
            if (e.ClickCount == 2)
                return;
            // Clicks on the expander or on a child item come here handled.
            bool handled = e.Handled;
            base.OnMouseLeftButtonDown(e);
            if (!handled && ParentTree is TreeViewEx tree)
            {
                // The items take no focus, so the tree takes it for its key bindings.
                tree.Focus();
                tree.SelectFromClick(this, (Keyboard.Modifiers & ModifierKeys.Control) != 0, e.GetPosition(tree));
                e.Handled = true;
            }
        }
    }
}
