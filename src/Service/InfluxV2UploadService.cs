/*
 * Turns metric objects into InfluxDB line protocol and posts them in batches to the v2 write
 * endpoint from a background thread. CreateOrGet hands out one shared instance per Url, Org and
 * Bucket. Upload only formats a line and puts it on a bounded queue; WorkerLoop takes lines off it
 * and flushes when a batch fills or enough time has passed since the last flush. Dispose removes
 * the instance from the registry, gives the worker time to drain the queue, then leaves a
 * completed empty queue in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Tools.CQ.LI.interfaces;

namespace Tools.CQ.LI.Service
{
    [DebuggerStepThrough]
    public sealed class InfluxV2UploadService : IDisposable
    {
        private readonly string _key;
        private readonly InfluxV2Options _opt;
        private BlockingCollection<string> _queue;
        private readonly Thread _worker;
        private volatile bool _running = true;
        private readonly string _writeUrl;
        private static readonly ConcurrentDictionary<string, InfluxV2UploadService> _instances
      = new ConcurrentDictionary<string, InfluxV2UploadService>();
        private static readonly string DefaultLogRoot =
    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InfluxLogs");

        /// <summary>
        /// 获取或创建实例（自动保证线程安全）
        /// </summary>
        public static InfluxV2UploadService CreateOrGet(InfluxV2Options opt)
        {
            if (opt == null) throw new ArgumentNullException(nameof(opt));

            // 唯一标识字段组合
            string key = opt.Url + "|" + opt.Org + "|" + opt.Bucket;

            // When the key already exists, the stored instance is returned and the passed options
            // are ignored, so settings such as Token or BatchSize from later callers have no
            // effect.
            return _instances.GetOrAdd(key, _ => new InfluxV2UploadService(opt));
        }
        [DebuggerStepThrough]
        private InfluxV2UploadService(InfluxV2Options opt)
        {
            _opt = opt ?? throw new ArgumentNullException(nameof(opt));
            _key = opt.Url + "|" + opt.Org + "|" + opt.Bucket;

            // 初始化队列（异步写入模式）
            _queue = new BlockingCollection<string>(opt.QueueCapacity);

            // 构建 Influx 写入 URL（v2 格式）
            _writeUrl = _opt.Url.TrimEnd('/') +
                        "/api/v2/write?org=" + _opt.Org +
                        "&bucket=" + _opt.Bucket +
                        "&precision=ns";

            // 启动后台写线程
            _worker = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "Updata_" + opt.Bucket
            };
            _worker.Start();
        }

        /// <summary>
        /// 上传一个 metric 对象（会被转换为 Influx 行协议）
        /// </summary>
        public void Upload(IMetricProvider metric)
        {
            if (!_opt.Enabled || metric == null)
                return;

            // Formatting errors, such as a null Measurement or Fields, end here and are swallowed
            // unless SilentFail is false.
            try
            {
                string line = BuildLine(metric);
                // With the default capacity of 1000, TryAdd returns false at once when the queue
                // is full, and since the result is not checked that line is dropped.
                _queue.TryAdd(line);
            }
            catch
            {
                if (!_opt.SilentFail) throw;
            }
        }
        /// <summary>
        /// 后台线程：批量写入 Influx
        /// </summary>
        [DebuggerStepThrough]
        private void WorkerLoop()
        {
            // The loop below keeps running after Dispose sets _running to false and completes
            // adding, taking lines until the queue is empty, when IsCompleted turns true and the
            // loop ends.
            var batch = new List<string>(_opt.BatchSize);
            DateTime lastFlush = DateTime.UtcNow;

            // 持续运行直到 _running=false 且队列都被处理完
            while (_running || !_queue.IsCompleted)
            {
                // Any exception inside an iteration, including one rethrown by Flush when
                // SilentFail is false, is swallowed so the worker keeps running.
                try
                {
                    // 尝试从队列中取一条（100ms 超时）
                    if (_queue.TryTake(out var line, 100))
                    {
                        batch.Add(line);
                    }

                    // 若达到批量大小，立即写入
                    if (batch.Count >= _opt.BatchSize)
                    {
                        // The continue after this flush skips the time check, since the batch was
                        // just emptied.
                        Flush(batch);
                        lastFlush = DateTime.UtcNow;
                        continue;
                    }

                    // 若超过刷新时间阈值（默认 500ms），强制写入
                    if (batch.Count > 0 &&
                        (DateTime.UtcNow - lastFlush).TotalMilliseconds >= _opt.FlushIntervalMs)
                    {
                        // The interval is measured from the last flush, not from the first line in
                        // the batch. Example: after 2 s of idle, a new line is flushed on the pass
                        // that takes it; under steady traffic below BatchSize, lines wait up to
                        // FlushIntervalMs plus the 100 ms take timeout.
                        Flush(batch);
                        lastFlush = DateTime.UtcNow;
                    }
                }
                catch
                {
                    // 忽略异常
                }
            }

            // 退出前最后再写一次
            try
            {
                // Lines still in the batch when the loop ends get one last send.
                if (batch.Count > 0)
                    Flush(batch);
            }
            catch
            {
                // 忽略异常
            }
        }


        /// <summary>
        /// 批量写入 Influx HTTP API
        /// </summary>
        [DebuggerStepThrough]
        private void Flush(List<string> batch)
        {
            try
            {
                try
                {
                    string content = string.Join("\n", batch);
                    byte[] bytes = Encoding.UTF8.GetBytes(content);

                    var req = (HttpWebRequest)WebRequest.Create(_writeUrl);
                    req.Method = "POST";
                    req.ContentType = "text/plain; charset=utf-8";
                    req.ContentLength = bytes.Length;
                    req.Headers["Authorization"] = "Token " + _opt.Token;
                    // Timeout is in milliseconds, so the default 3 seconds becomes 3000.
                    req.Timeout = _opt.TimeoutSeconds * 1000;

                    using (var stream = req.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    // GetResponse throws for a failed connection or an error status, so only a
                    // completed request reaches the success log.
                    using (req.GetResponse())
                    {
                        // 成功写入，记录成功日志
                        WriteLocalLog(batch);
                    }
                }
                catch
                {
                    // 写入失败，记录到本地日志
                    WriteLocalLog(batch, isError: true);

                    if (!_opt.SilentFail)
                        throw;
                }
            }
            finally
            {
                // The batch is cleared whether or not the post succeeded, so failed lines are not
                // retried and survive only in the local log when EnableLocalLog is set.
                batch.Clear();
            }
        }
        [DebuggerStepThrough]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            _running = false;
            // Removing the key lets a later CreateOrGet with the same Url, Org and Bucket build a
            // new instance.
            _instances.TryRemove(_key, out _);

            try
            {
                _queue?.CompleteAdding();
            }
            catch { }

            // 等待后台线程结束（最多 3 秒）
            if (_worker != null && _worker.IsAlive)
            {
                // The worker gets up to 3 seconds to drain and post before it is interrupted.
                if (!_worker.Join(TimeSpan.FromSeconds(3)))
                    _worker.Interrupt();
            }

            // 原子置空（保证线程安全）
            var queueToDispose = Interlocked.Exchange(ref _queue, null);
            queueToDispose?.Dispose();


            // 兜底：重建已完成添加的空队列（防止后续意外访问崩溃，且未退出的后台线程随之退出）
            _queue = new BlockingCollection<string>();
            // Completing the replacement queue at once means a worker still running sees
            // IsCompleted and exits, and a later Upload gets an InvalidOperationException from
            // TryAdd, which it swallows when SilentFail is set.
            _queue.CompleteAdding();
        }

        /// <summary>
        /// 将 metric 对象转换为 InfluxDB 行协议
        /// </summary>
        [DebuggerStepThrough]
        private static string BuildLine(IMetricProvider metric)
        {
            var sb = new StringBuilder();
            // Example: measurement cpu with tag host set to "a b" and field v set to 3 becomes
            // cpu,host=a\ b v=3i followed by a space and the timestamp.
            sb.Append(Escape(metric.Measurement));

            if (metric.Tags != null)
            {
                foreach (var kv in metric.Tags)
                {
                    sb.Append(',').Append(Escape(kv.Key)).Append('=')
                        .Append(Escape(kv.Value));
                }
            }

            sb.Append(' ');

            bool first = true;
            foreach (var kv in metric.Fields)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Escape(kv.Key)).Append('=').Append(FormatValue(kv.Value));
            }

            // Nanoseconds are derived from the millisecond clock, so the last six digits are
            // always zero; 1234 ms becomes 1234000000.
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000L;
            sb.Append(' ').Append(ts);

            return sb.ToString();
        }

        private static string FormatValue(object v)
        {
            // Integers get the i suffix that line protocol uses for integer fields. Floats and
            // doubles use the invariant culture, so 1.5 is written with a dot under any locale.
            // Anything else becomes a quoted string with inner double quotes escaped.
            if (v is int i) return i + "i";
            if (v is long l) return l + "i";
            if (v is float f) return f.ToString(CultureInfo.InvariantCulture);
            if (v is double d) return d.ToString(CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "true" : "false";
            return "\"" + v.ToString().Replace("\"", "\\\"") + "\"";
        }

        private static string Escape(string s)
        {
            // Backslashes are escaped first so the backslashes added for spaces, commas and equals
            // signs are not doubled.
            return s.Replace("\\", "\\\\")
                    .Replace(" ", "\\ ")
                    .Replace(",", "\\,")
                    .Replace("=", "\\=");
        }

        private void WriteLocalLog(IEnumerable<string> lines, bool isError = false)
        {
            if (!_opt.EnableLocalLog)
                return;

            try
            {
                // Logs go to root/yyyy/MM/dd/log.txt in local time, one file per day, and each
                // line is prefixed with [OK] or [ERR] and the write time; any failure here is
                // swallowed.
                string root = string.IsNullOrWhiteSpace(_opt.LocalLogRoot)
                    ? DefaultLogRoot
                    : _opt.LocalLogRoot;

                DateTime now = DateTime.Now;

                // 日志路径：根目录\2025\09\24\log.txt
                string dir = Path.Combine(root,
                    now.ToString("yyyy"),
                    now.ToString("MM"),
                    now.ToString("dd"));

                Directory.CreateDirectory(dir);

                string filePath = Path.Combine(dir, "log.txt");
                string tag = isError ? "[ERR]" : "[OK]";

                // 构建日志内容
                var sb = new StringBuilder();
                foreach (var line in lines)
                {
                    sb.Append(tag).Append(' ')
                      .Append(DateTime.Now.ToString("HH:mm:ss.fff"))
                      .Append(' ')
                      .AppendLine(line);
                }

                // 追加写入文件
                File.AppendAllText(filePath, sb.ToString());
            }
            catch
            {
                // 避免日志写入失败影响主流程
            }
        }
    }

    /// <summary>
    /// Influx v2 上传配置
    /// </summary>
    public class InfluxV2Options
    {
        public string Org { get; set; }
        public string Bucket { get; set; }
        public string Token { get; set; }
        public string LocalLogRoot { get; set; }
        public bool Enabled { get; set; } = true;
        public string Url { get; set; } = "http://localhost:8086";
        public bool SilentFail { get; set; } = true;
        public int QueueCapacity { get; set; } = 1000;
        public int BatchSize { get; set; } = 10;
        public int TimeoutSeconds { get; set; } = 3;
        public int FlushIntervalMs { get; set; } = 500;
        public bool EnableLocalLog { get; set; } = true;
    }
}
