/*
 * Stores log entries in a capped concurrent queue and folds an identical message that repeats soon
 * enough into the previous entry for its key instead of queueing it again. For each key it
 * remembers the last queued entry, its message and its time, and TryAdd compares against these to
 * decide between adding a child to that entry and creating a new one. EntryAdded and EntryRepeated
 * run synchronously on the thread that called TryAdd.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// 日志键集合，支持同 Key 时间隔限流，保留全部条目并标记 Repeat 数
    /// </summary>
    public class LogKeyCollection : IEnumerable<LogKeyEntry>
    {
        private readonly ConcurrentQueue<LogKeyEntry> _entries = new ConcurrentQueue<LogKeyEntry>();
        /// <summary>
        /// These three maps change only when a new entry is queued, so the interval counts from the
        /// first occurrence, not from the latest repeat.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastWriteTime = new ConcurrentDictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, string> _lastMessage = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, LogKeyEntry> _lastEntry = new ConcurrentDictionary<string, LogKeyEntry>();
        private long _counter;

        /// <summary>
        /// 最大保留日志条数
        /// </summary>
        public int MaxEntries { get; set; } = 20000;

        /// <summary>
        /// 同 Key 日志的最小写入间隔（毫秒）
        /// </summary>
        public int IntervalMs { get; set; } = 20;

        /// <summary>
        /// 当有新日志写入时触发（后台线程）
        /// </summary>
        public event Action<LogKeyEntry> EntryAdded;

        /// <summary>
        /// 当重复日志被压缩进已有条目时触发
        /// </summary>
        public event Action<LogKeyEntry> EntryRepeated;

        /// <summary>
        /// Repeats draw ids too, so ids of queued entries can have gaps.
        /// </summary>
        public long NextId() => Interlocked.Increment(ref _counter);

        /// <summary>
        /// 尝试按 Key 添加日志：
        /// - IntervalMs 为 -1 时，同 Key 且内容相同 → 始终压缩到上一条
        /// - 同 Key 且内容相同 且 未超过 IntervalMs → 压缩到上一条（正常限流模式）
        /// - 其他情况 → 新建独立日志条目
        /// </summary>
        public LogKeyEntry TryAdd(string key, string message, LogKeyLevel level = LogKeyLevel.Info)
        {
            var now = DateTime.Now;
            bool compress = false;

            // Example with IntervalMs 20: the same message at 0, 10 and 25 ms gives one entry with
            // one repeat, then a new entry at 25 ms because 25 is not under 20. With -1, equal
            // messages always fold; with 0, they never fold.
            if (_lastMessage.TryGetValue(key, out var lastMsg) && lastMsg == message)
            {
                if (IntervalMs == -1)
                {
                    compress = true;
                }
                else
                {
                    if (_lastWriteTime.TryGetValue(key, out var lastTime) &&
                        (now - lastTime).TotalMilliseconds < IntervalMs)
                    {
                        compress = true;
                    }
                }
            }

            if (compress && _lastEntry.TryGetValue(key, out var last))
            {
                // 更新上一条的重复计数和时间
                Interlocked.Increment(ref last.Repeat);
                last.LastRepeatTime = now;

                // 同时记录每次重复到 Children（用于文件输出）
                var child = new LogKeyEntry(NextId(), key, message, level, now);
                last.AddChild(child);

                EntryRepeated?.Invoke(last);
                // Callers get null for a folded message.
                return null; // 不单独写入队列
            }

            // 否则新建条目，写入队列
            var entry = new LogKeyEntry(NextId(), key, message, level, now);
            _lastWriteTime[key] = now;
            _lastMessage[key] = message;
            _lastEntry[key] = entry;

            _entries.Enqueue(entry);
            // Oldest entries are dropped until the count is back at MaxEntries.
            while (_entries.Count > MaxEntries && _entries.TryDequeue(out _)) { }

            EntryAdded?.Invoke(entry);
            return entry;
        }

        /// <summary>
        /// The ConcurrentQueue enumerator works on a snapshot, so entries added during enumeration
        /// are not seen.
        /// </summary>
        public IEnumerator<LogKeyEntry> GetEnumerator() => _entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// 单条日志条目（主类）
    /// 如果连续重复出现，只在 Children 中记录，并递增 Repeat
    /// 当内容不同时，作为新的独立条目出现
    /// </summary>
    public class LogKeyEntry
    {
        public long Id { get; }
        public string Key { get; }
        public string Message { get; }
        public LogKeyLevel Level { get; }
        public DateTime Timestamp { get; }
        /// <summary>
        /// Counts extra occurrences only, so an entry seen three times has Repeat 2; it is a field
        /// so TryAdd can increment it with Interlocked.
        /// </summary>
        public int Repeat; // 重复次数
        public DateTime LastRepeatTime; // 最近一次重复时间

        private readonly object _childrenLock = new object();
        private readonly List<LogKeyEntry> _children = new List<LogKeyEntry>();

        public LogKeyEntry(long id, string key, string message, LogKeyLevel level, DateTime timestamp)
        {
            Id = id;
            // A null key or message is stored as an empty string.
            Key = key ?? string.Empty;
            Message = message ?? string.Empty;
            Level = level;
            Timestamp = timestamp;
            LastRepeatTime = timestamp;
        }

        /// <summary>
        /// 添加一个重复日志引用
        /// </summary>
        public void AddChild(LogKeyEntry child)
        {
            lock (_childrenLock)
            {
                _children.Add(child);
            }
        }

        /// <summary>
        /// 获取所有重复引用
        /// </summary>
        public IReadOnlyList<LogKeyEntry> GetChildren()
        {
            lock (_childrenLock)
            {
                // A copy is returned so callers can iterate while other threads add children.
                return _children.ToArray();
            }
        }

        /// <summary>
        /// 转换为单条文本，用于写入文件
        /// </summary>
        public string ToFileString()
        {
            // Example: Repeat 2 shows Repeat:3, the total number of occurrences.
            string repeatInfo = Repeat > 0 ? $" [Repeat:{Repeat + 1}, Last:{LastRepeatTime:HH:mm:ss.fff}]" : "";
            return $"{Timestamp:HH:mm:ss.fff}|{Id}|{Key}|{Level}|{Message}{repeatInfo}";
        }

        public override string ToString() => ToFileString();
    }
}
