/*
 * Maintains three read-only attached bool properties on TreeViewItem (mouse directly over, valid
 * drop target, invalid drag target) plus an opt-in bring-into-view behaviour. Static fields record
 * the one item currently under the mouse or the drag. Class handlers registered in the static
 * constructor update those fields from mouse and drag events and then call InvalidateProperty, so
 * each property's coerce callback recomputes it by comparing the item with the fields. Because the
 * state is static, at most one item across all tree views holds each mark. GetDepth is an
 * extension method that LeftMarginMultiplierConverter uses for indentation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IOMux;

namespace Utils
{
    /// <summary>
    /// A class to host an attached property used to give treeviewitems the
    /// IsMouseDirectlyOver and IsBroughtIntoViewWhenSelected properties
    /// </summary>
    public static class TreeViewHelper
    {
        #region IsMouseDirectlyOver

        /// <summary>
        /// The innermost TreeViewItem under the mouse, read by CalculateIsMouseDirectlyOverItem.
        /// </summary>
        private static TreeViewItem _currentItem;
        private static readonly DependencyPropertyKey IsMouseDirectlyOverItemKey;
        public static readonly DependencyProperty IsMouseDirectlyOverItemProperty;
        private static readonly RoutedEvent UpdateOverItemEvent;

        /// <summary>
        /// _currentDragItem is the item under the drag and _dropPossible records whether it accepts
        /// the drop. _isDragging stays true from the first DragEnter or DragOver until a Drop. The
        /// last destination and its arrival time drive auto-expansion.
        /// </summary>
        private static TreeViewItem _currentDragItem;
        private static bool _dropPossible;
        private static bool _isDragging;
        private static TreeViewItem _lastDragDestination;
        private static DateTime _lastDragDestinationTime;

        private static readonly DependencyPropertyKey IsPossibleDropTargetKey;
        public static readonly DependencyProperty IsPossibleDropTargetProperty;

        private static readonly DependencyPropertyKey IsDraggingKey;
        public static readonly DependencyProperty IsDraggingProperty;

        public static readonly DependencyProperty IsBroughtIntoViewWhenSelectedProperty;

        public static bool GetIsMouseDirectlyOverItem(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsMouseDirectlyOverItemProperty);
        }

        /// <summary>
        /// Coerce callback: it ignores the stored value and returns true only for _currentItem, so
        /// the property changes only when InvalidateProperty re-runs it.
        /// </summary>
        private static object CalculateIsMouseDirectlyOverItem(DependencyObject item, object value)
        {
            if (item == _currentItem)
            {
                return true;
            }
            return false;
        }

        static TreeViewHelper()
        {
            _currentItem = null;
            // The null argument is the change callback and the method is the coerce callback; the
            // default value is therefore false.
            IsMouseDirectlyOverItemKey = DependencyProperty.RegisterAttachedReadOnly(
                "IsMouseDirectlyOverItem",
                typeof(bool),
                typeof(TreeViewHelper),
                new FrameworkPropertyMetadata(null, CalculateIsMouseDirectlyOverItem));

            IsMouseDirectlyOverItemProperty = IsMouseDirectlyOverItemKey.DependencyProperty;

            // The event bubbles, so when it is raised from the element under the mouse it reaches
            // the nearest enclosing TreeViewItem first.
            UpdateOverItemEvent =
              EventManager.RegisterRoutedEvent("UpdateOverItem", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TreeViewHelper));


            _currentDragItem = null;
            _isDragging = false;
            _lastDragDestination = null;

            IsPossibleDropTargetKey = DependencyProperty.RegisterAttachedReadOnly("IsPossibleDropTarget", typeof(bool),
              typeof(TreeViewHelper), new FrameworkPropertyMetadata(null, CalculateIsPossibleDropTarget));

            IsPossibleDropTargetProperty = IsPossibleDropTargetKey.DependencyProperty;

            IsDraggingKey = DependencyProperty.RegisterAttachedReadOnly("IsDragging", typeof(bool),
              typeof(TreeViewHelper), new FrameworkPropertyMetadata(null, CalculateIsDragging));

            IsDraggingProperty = IsDraggingKey.DependencyProperty;

            IsBroughtIntoViewWhenSelectedProperty =
              DependencyProperty.RegisterAttached(
                "IsBroughtIntoViewWhenSelected", typeof(bool),
                typeof(TreeViewHelper), new UIPropertyMetadata(false, OnIsBroughtIntoViewWhenSelectedChanged));

            // handledEventsToo is true, so enter and leave are seen even when the template marks
            // them handled.
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.MouseEnterEvent, new MouseEventHandler(OnMouseTransition), true);
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.MouseLeaveEvent, new MouseEventHandler(OnMouseTransition), true);
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UpdateOverItemEvent, new RoutedEventHandler(OnUpdateOverItem));


            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.DragEnterEvent, new DragEventHandler(OnDragEvent));
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.DragOverEvent, new DragEventHandler(OnDragEvent));
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.DragLeaveEvent, new DragEventHandler(OnDragLeave));
            // Drop shares the leave handler, which is where the drag state ends.
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.DropEvent, new DragEventHandler(OnDragLeave));
        }

        private static void OnUpdateOverItem(object sender, RoutedEventArgs args)
        {
            // Handled is set below so that outer TreeViewItems on the bubble route do not take the
            // mark; only the innermost item becomes _currentItem.
            _currentItem = sender as TreeViewItem;

            _currentItem.InvalidateProperty(IsMouseDirectlyOverItemProperty);
            args.Handled = true;
        }

        /// <summary>
        /// Every enter or leave re-evaluates from scratch: the old item is cleared, then
        /// UpdateOverItem is raised from whatever element the mouse is directly over. For example,
        /// moving from a child item back onto its parent's header clears the child, and the event
        /// bubbles from the header to the parent. If the mouse is over no element, no item is
        /// marked.
        /// </summary>
        private static void OnMouseTransition(object sender, MouseEventArgs args)
        {
            lock (IsMouseDirectlyOverItemProperty)
            {
                if (_currentItem != null)
                {
                    // The field is cleared before the invalidation so that the coerce callback
                    // returns false for the old item.
                    DependencyObject oldItem = _currentItem;
                    _currentItem = null;
                    oldItem.InvalidateProperty(IsMouseDirectlyOverItemProperty);
                }
                var newItem = Mouse.DirectlyOver as IInputElement;
                if (newItem != null)
                {
                    RoutedEventArgs newArgs = new RoutedEventArgs(UpdateOverItemEvent);
                    newItem.RaiseEvent(newArgs);
                }
            }
        }

        #endregion

        #region GetDepth

        /// <summary>
        /// Counts TreeViewItem ancestors in the visual tree up to the owning TreeView: a root item
        /// gives 0 and its child gives 1. An item that is not yet in a visual tree also gives 0.
        /// </summary>
        public static int GetDepth(this TreeViewItem item)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(item);
            int counter = 0;
            while (parent != null && !(parent is TreeView))
            {
                if (parent is TreeViewItem)
                {
                    counter++;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return counter;
        }
        #endregion

        #region IsPossibleDropTarget

        public static bool GetIsPossibleDropTarget(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsPossibleDropTargetProperty);
        }

        /// <summary>
        /// Coerce callback: true only for the item under the drag, and only while _dropPossible
        /// holds.
        /// </summary>
        private static object CalculateIsPossibleDropTarget(DependencyObject item, object value)
        {
            if (item == _currentDragItem && _dropPossible)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles DragEnter and DragOver. Both bubble, so this runs once for each TreeViewItem on
        /// the route; every run derives the same container from OriginalSource, so the final state
        /// is the same. The previous target is cleared, then the item under the drag is marked as a
        /// valid target only when the drag allows some effect and its DataContext is an
        /// InstanceViewModel.
        /// </summary>
        private static void OnDragEvent(object sender, DragEventArgs args)
        {
            lock (IsPossibleDropTargetProperty)
            {

                // Reset on every event, so an item keeps the valid-target mark only while each new
                // event confirms it.
                _dropPossible = false;
                _isDragging = true;
                if (_currentDragItem != null)
                {
                    DependencyObject oldItem = _currentDragItem;
                    _currentDragItem = null;
                    oldItem.InvalidateProperty(IsPossibleDropTargetProperty);
                    oldItem.InvalidateProperty(IsDraggingProperty);
                }
                // With a null ItemsControl, ContainerFromElement returns the nearest item
                // container enclosing the element, here the innermost TreeViewItem.
                var newItem = ItemsControl.ContainerFromElement(null, args.OriginalSource as DependencyObject) as TreeViewItem;
                if (newItem != null)
                {
                    if (args.Effects != DragDropEffects.None)
                    {
                        if(newItem.DataContext is InstanceViewModel)
                        {
                            _dropPossible = true;
                        }
                        else
                        {
                            _dropPossible = false;
                        }
                    }
                    _currentDragItem = newItem;
                    _currentDragItem.InvalidateProperty(IsPossibleDropTargetProperty);
                    _currentDragItem.InvalidateProperty(IsDraggingProperty);

                    // DragOver repeats while the pointer rests, so the timestamp is reset only
                    // when the destination changes. For example, an item entered at 0 s and still
                    // hovered at 2.1 s is expanded; moving to another item restarts the count.
                    if (_currentDragItem != _lastDragDestination)
                    {
                        _lastDragDestination = _currentDragItem;
                        _lastDragDestinationTime = DateTime.Now;
                    }
                    else
                    {
                        var timeSpan = (DateTime.Now - _lastDragDestinationTime);
                        if (timeSpan.TotalSeconds > 2)
                        {
                            _currentDragItem.IsExpanded = true;
                        }
                    }


                }

            }
        }

        /// <summary>
        /// Handles DragLeave and Drop. Both clear the valid-target flag, but only Drop ends
        /// _isDragging. The item under the event is then kept as _currentDragItem, so after a
        /// DragLeave that item shows IsDragging until a later event clears it.
        /// </summary>
        private static void OnDragLeave(object sender, DragEventArgs args)
        {
            lock (IsPossibleDropTargetProperty)
            {
                _dropPossible = false;
                // The Name of UIElement.DropEvent is "Drop", so a DragLeave leaves the drag
                // active.
                if (args.RoutedEvent.Name == "Drop")
                {
                    _isDragging = false;
                }
                if (_currentDragItem != null)
                {
                    DependencyObject oldItem = _currentDragItem;
                    _currentDragItem = null;
                    oldItem.InvalidateProperty(IsPossibleDropTargetProperty);
                    oldItem.InvalidateProperty(IsDraggingProperty);
                }
                var newItem = ItemsControl.ContainerFromElement(null, args.OriginalSource as DependencyObject) as TreeViewItem;
                if (newItem != null)
                {
                    _currentDragItem = newItem;
                    newItem.InvalidateProperty(IsPossibleDropTargetProperty);
                    newItem.InvalidateProperty(IsDraggingProperty);
                }
            }
        }

        #endregion

        #region IsDragging

        public static bool GetIsDragging(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDraggingProperty);
        }

        /// <summary>
        /// True for the item under a drag that cannot drop there, so IsDragging and
        /// IsPossibleDropTarget are never both true on one item.
        /// </summary>
        private static object CalculateIsDragging(DependencyObject item, object value)
        {
            if (item == _currentDragItem && !_dropPossible && _isDragging)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region IsBroughtIntoViewWhenSelected

        public static bool GetIsBroughtIntoViewWhenSelected(TreeViewItem treeViewItem)
        {
            return (bool)treeViewItem.GetValue(IsBroughtIntoViewWhenSelectedProperty);
        }

        public static void SetIsBroughtIntoViewWhenSelected(TreeViewItem treeViewItem, bool value)
        {
            treeViewItem.SetValue(IsBroughtIntoViewWhenSelectedProperty, value);
        }

        /// <summary>
        /// Subscribes or unsubscribes the Selected handler as the property turns on or off; targets
        /// that are not TreeViewItems and values that are not bools are ignored.
        /// </summary>
        private static void OnIsBroughtIntoViewWhenSelectedChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            TreeViewItem item = depObj as TreeViewItem;
            if (item == null)
                return;

            if (!(e.NewValue is bool))
                return;

            if ((bool)e.NewValue)
                item.Selected += OnTreeViewItemSelected;
            else
                item.Selected -= OnTreeViewItemSelected;
        }

        private static void OnTreeViewItemSelected(object sender, RoutedEventArgs e)
        {
            // Only react to the Selected event raised by the TreeViewItem
            // whose IsSelected property was modified.  Ignore all ancestors
            // who are merely reporting that a descendant's Selected fired.
            if (!Object.ReferenceEquals(sender, e.OriginalSource))
                return;

            // BringIntoView raises a request that an enclosing ScrollViewer handles by scrolling
            // the item into view.
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            if (item != null)
                item.BringIntoView();
        }
        #endregion

    }
}
