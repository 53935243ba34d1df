/*
 * Shows a LogKeyCollection through a LogViewerViewModel and pulls queued entries into the view
 * once per WPF rendered frame. Setting LogCollection attaches the view model and subscribes to
 * CompositionTarget.Rendering. Clearing the property or unloading the control unsubscribes, and
 * loading again resubscribes while a collection is still set. These paths share the
 * _renderingSubscribed flag, which keeps the handler from being added twice. Each frame flushes
 * pending entries, then either keeps the list pinned to the bottom or shifts the scroll offset to
 * make up for entries removed above the viewport.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Tools.CQ.LI.Service;
using Tools.CQ.LI.ViewModels;

namespace Tools.CQ.LI.Controls
{
    public partial class LogKeyViewer : UserControl
    {
        public static readonly DependencyProperty LogCollectionProperty =
            DependencyProperty.Register(
                nameof(LogCollection),
                typeof(LogKeyCollection),
                typeof(LogKeyViewer),
                new PropertyMetadata(null, OnLogCollectionChanged));

        public LogKeyCollection LogCollection
        {
            get => (LogKeyCollection)GetValue(LogCollectionProperty);
            set => SetValue(LogCollectionProperty, value);
        }

        public LogViewerViewModel ViewModel { get; }
        private bool _renderingSubscribed;

        public LogKeyViewer()
        {
            InitializeComponent();
            ViewModel = new LogViewerViewModel();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Runs on every change of LogCollection. Attach also receives null when the property is
        /// cleared, so the view model is detached as well.
        /// </summary>
        private static void OnLogCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (LogKeyViewer)d;
            viewer.ViewModel.Attach(e.NewValue as LogKeyCollection);
            if (e.NewValue != null && !viewer._renderingSubscribed)
            {
                CompositionTarget.Rendering += viewer.OnRendering;
                viewer._renderingSubscribed = true;
            }
            else if (e.NewValue == null && viewer._renderingSubscribed)
            {
                CompositionTarget.Rendering -= viewer.OnRendering;
                viewer._renderingSubscribed = false;
            }
        }

        private void OnRendering(object sender, System.EventArgs e)
        {
            // 在Flush前记录是否已在底部
            bool wasAtBottom = _listScrollViewer != null &&
                               _listScrollViewer.VerticalOffset >=
                               _listScrollViewer.ScrollableHeight - 1.0;

            // The offset is saved before the flush so the removal compensation below subtracts
            // from the position the user was actually looking at.
            double oldOffset = _listScrollViewer?.VerticalOffset ?? 0;

            ViewModel.FlushPending();

            // Until LogListView_Loaded has found the list's ScrollViewer, entries are still
            // flushed but scrolling is left alone.
            if (_listScrollViewer == null) return;
            // 在底部时自动跟随最新条目
            if (wasAtBottom)
            {
                _listScrollViewer.ScrollToEnd();
            }
            else if (ViewModel.RemovedCount > 0)
            {
                // 补偿上方删除导致的滚动偏移变化，保持视口位置不变
                double newOffset = System.Math.Max(0, oldOffset - ViewModel.RemovedCount);
                // Each removed entry is subtracted as one unit of offset, floored at 0: offset 40
                // with 3 removed becomes 37, and offset 2 with 5 removed becomes 0.
                _listScrollViewer.ScrollToVerticalOffset(newOffset);
            }
        }
        private ScrollViewer _listScrollViewer;
        /// <summary>
        /// Finds the ScrollViewer inside the ListView template once the list has loaded.
        /// OnRendering needs it for both the bottom check and the scrolling.
        /// </summary>
        private void LogListView_Loaded(object sender, RoutedEventArgs e)
        {
            _listScrollViewer = FindVisualChild<ScrollViewer>(logListView);
        }

        // 重新加载（如切换选项卡）后恢复卸载时取消的刷新订阅
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (LogCollection != null && !_renderingSubscribed)
            {
                CompositionTarget.Rendering += OnRendering;
                _renderingSubscribed = true;
            }
        }

        /// <summary>
        /// CompositionTarget.Rendering is a static event, so a handler left attached would keep
        /// this control referenced and flushing every frame while it is off screen.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_renderingSubscribed)
            {
                CompositionTarget.Rendering -= OnRendering;
                _renderingSubscribed = false;
            }
        }

        /// <summary>
        /// Mirrors the list selection into the view model. No selection, or an item that is not a
        /// LogEntryViewModel, sets SelectedEntry to null.
        /// </summary>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = sender as ListView;
            if (list != null)
                ViewModel.SelectedEntry = list.SelectedItem as LogEntryViewModel;
        }

        /// <summary>
        /// Depth-first search of the visual tree. Each child is tested before its own descendants
        /// are searched, and the first match in that order is returned, or null if there is none.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    return found;

                T result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }
    }
}
