/*
 * Shows a LogKeyCollection in a WPF ListView with filtering by key. Collection events can arrive
 * on any thread, so they only enqueue actions. FlushPending executes those actions on the thread
 * that calls it, so changes to the bound collections happen there instead of on the logging
 * threads. Rows are capped at the collection's MaxEntries by removing the oldest, and the key
 * filter is reapplied only on the next flush after SelectedKey changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Tools.CQ.LI.Service;

namespace Tools.CQ.LI.ViewModels
{
    /// <summary>
    /// 日志查看器 ViewModel
    /// 支持 50~20000 条日志直接绑定 WPF ListView，并通过 ICollectionView 实现筛选
    /// </summary>
    public class LogViewerViewModel : INotifyPropertyChanged
    {
        private LogKeyCollection _logCollection;
        private readonly ObservableCollection<LogEntryViewModel> _allEntries = new ObservableCollection<LogEntryViewModel>();
        private readonly object _entriesLock = new object();
        private readonly ConcurrentQueue<Action> _pendingActions = new ConcurrentQueue<Action>();
        private bool _filterDirty;

        /// <summary>
        /// The literal All means no filter and is always the first key.
        /// </summary>
        private readonly ObservableCollection<string> _availableKeys = new ObservableCollection<string> { "All" };

        /// <summary>
        /// 过滤视图（绑定 ListView）
        /// </summary>
        public ICollectionView FilteredEntries { get; }

        /// <summary>
        /// 可筛选的 Key 列表
        /// </summary>
        public ReadOnlyObservableCollection<string> AvailableKeys { get; }

        /// <summary>
        /// 当前选中的 Key
        /// </summary>
        public string SelectedKey
        {
            get => _selectedKey;
            set
            {
                if (_selectedKey != value)
                {
                    _selectedKey = value;
                    OnPropertyChanged();
                    // The view is refreshed on the next FlushPending, not here.
                    _filterDirty = true;
                }
            }
        }
        private string _selectedKey = "All";

        /// <summary>
        /// 当前选中行（用于显示完整消息详情）
        /// </summary>
        public LogEntryViewModel SelectedEntry
        {
            get => _selectedEntry;
            set { _selectedEntry = value; OnPropertyChanged(); }
        }
        private LogEntryViewModel _selectedEntry;

        /// <summary>
        /// 显示的日志总数
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            set { _totalCount = value; OnPropertyChanged(); }
        }
        private int _totalCount;
        private int _maxEntries = 20000;
        /// <summary>
        /// 构造函数，初始化各个属性
        /// </summary>
        public LogViewerViewModel()
        {
            // The view shares _allEntries, so rows added or removed there appear in it and pass
            // through FilterEntry.
            FilteredEntries = CollectionViewSource.GetDefaultView(_allEntries);
            FilteredEntries.Filter = FilterEntry;

            AvailableKeys = new ReadOnlyObservableCollection<string>(_availableKeys);
        }

        /// <summary>
        /// 绑定一个 LogKeyCollection 实例
        /// </summary>
        /// <param name="collection">要绑定的日志集合</param>
        public void Attach(LogKeyCollection collection)
        {
            // Handlers are removed from the previous collection so its events no longer reach this
            // view model; a null argument just detaches and keeps the current rows.
            if (_logCollection != null)
            {
                _logCollection.EntryAdded -= OnEntryAdded;
                _logCollection.EntryRepeated -= OnEntryRepeated;
            }

            _logCollection = collection;

            if (_logCollection != null)
            {
                _maxEntries = _logCollection.MaxEntries;
                lock (_entriesLock)
                {
                    _allEntries.Clear();
                    _availableKeys.Clear();
                    _availableKeys.Add("All");

                    // Rows are rebuilt from a snapshot of the collection before the handlers are
                    // attached.
                    foreach (var entry in _logCollection)
                    {
                        var vm = new LogEntryViewModel(entry);
                        _allEntries.Add(vm);
                        if (!_availableKeys.Contains(entry.Key))
                            _availableKeys.Add(entry.Key);
                    }
                }

                TotalCount = _allEntries.Count;
                _logCollection.EntryAdded += OnEntryAdded;
                _logCollection.EntryRepeated += OnEntryRepeated;
            }
        }

        /// <summary>
        /// 新日志入队（后台线程可直接调用）
        /// </summary>
        private void OnEntryAdded(LogKeyEntry entry)
        {
            _pendingActions.Enqueue(() =>
            {
                var vm = new LogEntryViewModel(entry);
                lock (_entriesLock)
                {
                    // Runs during FlushPending. Example with a limit of 3: adding a fourth row
                    // removes the first, and if that row passed the current filter, RemovedCount
                    // goes up by 1.
                    _allEntries.Add(vm);

                    // 超过最大条数时移除最旧的
                    while (_allEntries.Count > _maxEntries)
                    {
                        if (FilterEntry(_allEntries[0]))
                            _removedCount++;
                        _allEntries.RemoveAt(0);
                    }
                }
                // TotalCount includes rows hidden by the filter.
                TotalCount = _allEntries.Count;

                if (!_availableKeys.Contains(entry.Key))
                    _availableKeys.Add(entry.Key);
            });
        }

        /// <summary>
        /// 日志重复刷新（入队）
        /// </summary>
        private void OnEntryRepeated(LogKeyEntry entry)
        {
            _pendingActions.Enqueue(() =>
            {
                lock (_entriesLock)
                {
                    // Searched from the end because the entry that just repeated is the latest one
                    // for its key; Id is matched because one key can own many rows. If the row was
                    // already trimmed, nothing changes.
                    for (int i = _allEntries.Count - 1; i >= 0; i--)
                    {
                        if (_allEntries[i].Id == entry.Id) // 使用 ID 比较而不是 Key
                        {
                            _allEntries[i].RefreshRepeat();
                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// 本批被移除的日志数（当前 Tab 可见的），用于同步文件
        /// </summary>
        public int RemovedCount => _removedCount;
        /// <summary>
        /// Reset at the start of each FlushPending, so it holds the rows removed during the latest
        /// flush.
        /// </summary>
        private int _removedCount;

        /// <summary>
        /// 在 UI 线程刷新过滤视图和待处理任务（由 DispatcherTimer 定时调用）
        /// </summary>
        public void FlushPending()
        {
            _removedCount = 0;

            // Actions run in the order their events arrived.
            while (_pendingActions.TryDequeue(out var action))
            {
                action();
            }

            if (_filterDirty)
            {
                _filterDirty = false;
                // Refresh re-runs FilterEntry over all rows once per flush, however many times the
                // key changed.
                FilteredEntries.Refresh();
            }
        }

        /// <summary>
        /// 筛选单条记录
        /// </summary>
        private bool FilterEntry(object obj)
        {
            if (_selectedKey == "All")
                return true;

            // Rows match by exact key; anything that is not a row view model is hidden.
            if (obj is LogEntryViewModel entry)
                return entry.Key == _selectedKey;

            return false;
        }

        /// <summary>
        /// 属性变化事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
