/*
 * Wraps one log entry for WPF binding, exposing its fields, a repeat label and child view models
 * for the folded repeats. RefreshRepeat re-raises the repeat notifications and appends view models
 * for children added to the entry since the last sync. LogViewerViewModel calls it from the
 * actions it runs in FlushPending.
 */
using System;
using System.Collections.ObjectModel;
using Tools.CQ.LI.Service;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace Tools.CQ.LI.ViewModels
{
    /// <summary>
    /// 单条日志的 ViewModel，专用于树形结构与 ListView 绑定
    /// </summary>
    public class LogEntryViewModel : INotifyPropertyChanged
    {
        private readonly LogKeyEntry _entry;
        private ObservableCollection<LogEntryViewModel> _children;

        public LogEntryViewModel(LogKeyEntry entry)
        {
            _entry = entry ?? throw new ArgumentNullException(nameof(entry));
        }

        public long Id => _entry.Id;
        public string Key => _entry.Key;
        public string Message => _entry.Message;
        public LogKeyLevel Level => _entry.Level;
        public DateTime Timestamp => _entry.Timestamp;

        /// <summary>
        /// 用于 UI 显示的毫秒级时间戳
        /// </summary>
        public string TimestampText => _entry.Timestamp.ToString("HH:mm:ss.fff");

        public int Repeat
        {
            get => _entry.Repeat;
            set
            {
                if (_entry.Repeat != value)
                {
                    _entry.Repeat = value;
                    OnPropertyChanged();
                    // RepeatText is derived from Repeat, so both notifications are raised.
                    OnPropertyChanged(nameof(RepeatText));
                }
            }
        }

        /// <summary>
        /// 重复次数展示文本，如 "×3" 或为空
        /// </summary>
        public string RepeatText => _entry.Repeat > 0 ? $"×{_entry.Repeat + 1}" : "";

        /// <summary>
        /// 子日志集合（建立树形结构）
        /// </summary>
        public ObservableCollection<LogEntryViewModel> Children
        {
            get
            {
                // Built on first access from a snapshot of the entry's children; later children
                // arrive only through RefreshRepeat.
                if (_children == null)
                {
                    _children = new ObservableCollection<LogEntryViewModel>();
                    foreach (var child in _entry.GetChildren())
                        _children.Add(new LogEntryViewModel(child));
                }
                return _children;
            }
        }

        /// <summary>
        /// 刷新重复状态（相同日志再次出现时调用）
        /// </summary>
        public void RefreshRepeat()
        {
            OnPropertyChanged(nameof(Repeat));
            OnPropertyChanged(nameof(RepeatText));

            // 同步子日志
            var entryChildren = _entry.GetChildren();
            // Children are only ever appended, so the view model list is a prefix of the entry
            // list. Example: 2 view models and 5 children add children 2, 3 and 4; when this
            // access builds the list lazily, it is already complete and nothing is added.
            while (Children.Count < entryChildren.Count)
            {
                var child = entryChildren[Children.Count];
                Children.Add(new LogEntryViewModel(child));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
