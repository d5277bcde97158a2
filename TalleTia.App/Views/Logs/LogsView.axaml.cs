using System.Collections;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using TalleTia.App.ViewModels.Logs;

namespace TalleTia.App.Views.Logs;

public partial class LogsView : UserControl
{
    /// <summary>
    /// Sets no DataContext; the host supplies the view model.
    /// </summary>
    public LogsView()
    {
        InitializeComponent();
        // Each tracker is held by its list's event handlers and lives as long as the list.
        _ = new ListTracker(this, AppLogsList);
        _ = new ListTracker(this, TunnelLogsList);
    }

    private bool IsAutoScrollEnabled => DataContext is LogsViewModel { IsAutoScrollEnabled: true };

    /// <summary>
    /// Follows one list's ItemsSource (the view model replaces the collection when filters change
    /// or the list is cleared) and scrolls to the last item whenever it changes while auto-scroll
    /// is on. It listens only while the list is in the visual tree (a hidden tab's list is not),
    /// so the view model's collections do not keep a view that is no longer shown; on coming back
    /// it scrolls to the end again.
    /// </summary>
    private sealed class ListTracker
    {
        private readonly LogsView _owner;
        private readonly ListBox _list;
        private INotifyCollectionChanged? _observed;
        private bool _attached;

        public ListTracker(LogsView owner, ListBox list)
        {
            _owner = owner;
            _list = list;
            _list.PropertyChanged += OnListPropertyChanged;
            _list.AttachedToVisualTree += (_, _) => Attach();
            _list.DetachedFromVisualTree += (_, _) => Detach();
        }

        private void Attach()
        {
            _attached = true;
            Observe(_list.ItemsSource);
            ScrollToEnd();
        }

        private void Detach()
        {
            _attached = false;
            Observe(null);
        }

        private void OnListPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != ItemsControl.ItemsSourceProperty || !_attached) return;
            Observe(e.NewValue as IEnumerable);
            ScrollToEnd();
        }

        private void Observe(IEnumerable? source)
        {
            if (_observed is not null) _observed.CollectionChanged -= OnCollectionChanged;
            _observed = source as INotifyCollectionChanged;
            if (_observed is not null) _observed.CollectionChanged += OnCollectionChanged;
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScrollToEnd();

        /// <summary>
        /// Posted so the list has created containers for the new items before scrolling.
        /// </summary>
        private void ScrollToEnd()
        {
            if (!_owner.IsAutoScrollEnabled) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (!_attached || !_owner.IsAutoScrollEnabled) return;
                var count = _list.ItemCount;
                if (count > 0) _list.ScrollIntoView(count - 1);
            }, DispatcherPriority.Background);
        }
    }
}
