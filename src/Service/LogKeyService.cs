/*
 * Writes keyed log entries both into an in-memory LogKeyCollection and into one text file per key
 * under a year/month/day folder tree. Named instances are shared through a static registry.
 * WriteLine hands each message to the collection. When the collection returns an entry, that entry
 * is appended to its file and the byte position of the line is remembered per key. When the
 * collection raises EntryRepeated, the remembered line is overwritten in place with the entry's
 * current text. File errors are swallowed, leaving the in-memory collection as the only record.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// 日志键服务
    /// 负责管理日志集合并将条目持久化到按日期组织的文件中
    /// </summary>
    public sealed class LogKeyService : IDisposable
    {
        #region 静态成员

        private static readonly ConcurrentDictionary<string, LogKeyService> _instances = new ConcurrentDictionary<string, LogKeyService>();
        /// <summary>
        /// Read only when an instance is created, so changing DefaultLogRoot affects only instances
        /// made afterwards.
        /// </summary>
        private static string _defaultLogRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        /// <summary>
        /// 获取或设置默认日志根目录
        /// </summary>
        public static string DefaultLogRoot
        {
            get => _defaultLogRoot;
            // Null is rejected; no other check is made on the path.
            set => _defaultLogRoot = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>
        /// 创建或获取日志服务实例
        /// </summary>
        public static LogKeyService CreateOrGet(string name = "default", string logRoot = null)
        {
            // GetOrAdd keys only on name, so a later call with the same name returns the existing
            // instance and ignores its logRoot. Under a race the factory can run more than once,
            // but only one instance is stored and returned.
            return _instances.GetOrAdd(name, _ => new LogKeyService(logRoot ?? DefaultLogRoot));
        }

        #endregion

        #region 字段与属性

        private readonly string _logRoot;
        private readonly LogKeyCollection _logs;
        /// <summary>
        /// For each key, holds the file and byte offset where that key's most recent line begins;
        /// UpdateLastFileLine rewrites from there.
        /// </summary>
        private readonly ConcurrentDictionary<string, (string filePath, long offset)> _lastFilePos = new ConcurrentDictionary<string, (string, long)>();

        /// <summary>
        /// 获取日志集合
        /// </summary>
        public LogKeyCollection Logs => _logs;

        /// <summary>
        /// 获取或设置时间间隔(毫秒)
        /// </summary>
        public int IntervalMs
        {
            get => _logs.IntervalMs;
            set => _logs.IntervalMs = value;
        }

        #endregion

        #region 构造函数

        /// <summary>
        /// An instance made with this public constructor is not placed in the shared registry.
        /// </summary>
        public LogKeyService() : this(DefaultLogRoot)
        {
        }

        private LogKeyService(string logRoot)
        {
            _logRoot = logRoot;
            _logs = new LogKeyCollection();

            _logs.EntryRepeated += OnEntryRepeated;
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 添加或更新日志条目
        /// </summary>
        public LogKeyEntry WriteLine(string key, string message, LogKeyLevel level = LogKeyLevel.Info)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException(nameof(key));

            var entry = _logs.TryAdd(key, message, level);

            // A null result means the collection produced no entry, so nothing is written to disk.
            if (entry != null)
            {
                AppendToFile(entry);
            }

            return entry;
        }

        #endregion

        #region 私有方法

        private void OnEntryRepeated(LogKeyEntry parent)
        {
            UpdateLastFileLine(parent);
        }

        /// <summary>
        /// Each key gets its own file per calendar day, and the key is used unchanged as the file
        /// name. A key with characters that are invalid in a path makes the append fail silently.
        /// </summary>
        private string GetFilePath(DateTime timestamp, string key)
        {
            return Path.Combine(
                _logRoot,
                timestamp.ToString("yyyy"),
                timestamp.ToString("MM"),
                timestamp.ToString("dd"),
                $"{key}.log");
        }

        private void AppendToFile(LogKeyEntry entry)
        {
            try
            {
                string filePath = GetFilePath(entry.Timestamp, entry.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                string line = entry.ToFileString() + Environment.NewLine;
                byte[] bytes = Encoding.UTF8.GetBytes(line);

                using (var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // In append mode the stream opens at the current end of the file, so Position
                    // is where this new line begins.
                    long offset = fs.Position;
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush();

                    // The position is recorded only after a successful write, so a failed append
                    // keeps the previous line's position for the key.
                    _lastFilePos[entry.Key] = (filePath, offset);
                }
            }
            catch
            {
                // 日志不应该影响主程序
            }
        }

        /// <summary>
        /// 更新文件中的最后一行
        /// </summary>
        private void UpdateLastFileLine(LogKeyEntry parent)
        {
            try
            {
                // With no recorded position, for example when every append for the key has failed,
                // there is no line to replace.
                if (!_lastFilePos.TryGetValue(parent.Key, out var posInfo))
                    return;

                string updated = parent.ToFileString() + Environment.NewLine;
                byte[] updatedBytes = Encoding.UTF8.GetBytes(updated);
                // 直接覆盖文件中的那一行
                using (var fs = new FileStream(posInfo.filePath,
                    FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    fs.Seek(posInfo.offset, SeekOrigin.Begin);
                    fs.Write(updatedBytes, 0, updatedBytes.Length);
                    // SetLength cuts off whatever followed the old line, because the new text can
                    // be shorter or longer. A line at offset 500 rewritten as 60 bytes leaves the
                    // file 560 bytes long.
                    fs.SetLength(posInfo.offset + updatedBytes.Length);
                    fs.Flush();
                }
            }
            catch
            {
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Unhooks from the collection and removes this object from the registry, so a later
        /// CreateOrGet with the same name builds a new instance.
        /// </summary>
        public void Dispose()
        {
            _logs.EntryRepeated -= OnEntryRepeated;

            _instances.TryRemove(GetInstanceKey(), out _);
        }

        /// <summary>
        /// Finds the name by reference, because an instance does not store its own name. Returns
        /// string.Empty when the instance is not in the registry.
        /// </summary>
        private string GetInstanceKey()
        {
            foreach (var pair in _instances)
            {
                if (ReferenceEquals(pair.Value, this))
                    return pair.Key;
            }
            return string.Empty;
        }

        #endregion
    }
}
