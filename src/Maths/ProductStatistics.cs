/*
 * Keeps production timing figures for a machine, as cycle times in milliseconds and rates in units
 * per hour, and persists them as JSON to a static file path so they survive restarts. SetData
 * takes each new cycle and stores the raw times. It then updates a running average, a single-cycle
 * rate and a rate over the last recentCount cycles. Finally it raises one blanket change
 * notification and rewrites the file. LoadData restores most stored figures at startup. Fields,
 * Tags and Measurement expose the same values through IMetricProvider.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Tools.CQ.LI.interfaces;

namespace Tools.CQ.LI.Maths
{
    /// <summary>
    /// 实现产品统计功能，包括计算平均生产时间、每小时产出等统计数据，
    /// 以及产能监控功能。
    /// </summary>
    [DebuggerStepThrough]
    public class ProductStatistics : INotifyPropertyChanged, IMetricProvider
    {
        // 用于保存和读取统计数据的文件路径
        public static string dataFilePath = "energy_statistics.json";

        // 用于计算当前产能的产品数量
        public static int recentCount = 5;
        /// <summary>
        /// Holds the latest cycle times for RecentUph. LoadData does not restore them, so the
        /// recent rate starts afresh after a restart. If recentCount is lowered, the queue shrinks
        /// by only one item per SetData call.
        /// </summary>
        private readonly Queue<float> recentCycles = new Queue<float>();
        /// <summary>
        /// 属性更改通知事件，用于通知UI或其他监听者属性发生了变化。
        /// </summary>
        [field: NonSerialized()] // 表示此字段不会被序列化
        public event PropertyChangedEventHandler PropertyChanged;
        private IDictionary<string, string> _tags;
        private string _measurement = "product_statistics";

        /// <summary>
        /// Every metric is tagged with this computer's name.
        /// </summary>
        public ProductStatistics()
        {
            _tags = new Dictionary<string, string>() { { "machine", Environment.MachineName } };
        }

        // 统计数据属性
        public float AveragePeriod { get; set; }
        public float CurrentUPH { get; set; }
        public float CycleTime { get; set; }
        /// <summary>
        /// The dictionary is built anew on every read, so each access returns a separate snapshot
        /// of the current values.
        /// </summary>
        public IDictionary<string, object> Fields => ToJson();
        // 统计数据属性
        public long GoCount { get; set; }
        public string Measurement => _measurement;
        public float MovingTime { get; set; }
        public long PlanCount { get; set; } 
        public float RecentUph { get; set; }
        public IDictionary<string, string> Tags => _tags;
        public float TestingTime { get; set; }
        public long TotalCount { get; set; }
        public float UnitsPerHour { get; set; }

        /// <summary>
        /// 从文件中加载之前保存的统计数据。
        /// 如果文件存在，将数据解析为对象并更新当前实例的属性。
        /// </summary>
        public void LoadData()
        {
            // A missing file leaves every figure as it is. CurrentUPH and RecentUph are saved to
            // the file but not copied back here; they are recomputed on the next SetData.
            if (File.Exists(dataFilePath))
            {
                string json = File.ReadAllText(dataFilePath);
                ProductStatistics loadedData = JsonConvert.DeserializeObject<ProductStatistics>(json);
                if (loadedData != null)
                {
                    AveragePeriod = loadedData.AveragePeriod;
                    UnitsPerHour = loadedData.UnitsPerHour;
                    CycleTime = loadedData.CycleTime;
                    TestingTime = loadedData.TestingTime;
                    MovingTime = loadedData.MovingTime;
                    TotalCount = loadedData.TotalCount;
                    GoCount = loadedData.GoCount;
                    PlanCount = loadedData.PlanCount;
                }
            }
        }

        /// <summary>
        /// 将当前统计数据保存到文件中，以便在应用程序下次启动时恢复。
        /// </summary>
        public void SaveData()
        {
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(dataFilePath, json);
        }

        /// <summary>
        /// Writes the JSON to a .tmp file with write-through and a flush to disk, then copies it
        /// over the data file. An interruption before the copy therefore leaves the previous data
        /// file as it was.
        /// </summary>
        public void SaveDataSafe()
        {
            string json = JsonConvert.SerializeObject(this, Formatting.None);
            var tempPath = dataFilePath + ".tmp";
            
            byte[] encodedText = Encoding.UTF8.GetBytes(json);
            using (var stream = new FileStream(tempPath, 
                FileMode.Create, 
                FileAccess.Write, 
                FileShare.None, 
                4096, 
                FileOptions.WriteThrough))
            {
                stream.Write(encodedText, 0, encodedText.Length);
                // Flush(true) asks the operating system to push the bytes to the disk, not just
                // out of the stream's buffer.
                stream.Flush(true);
            }

            File.Copy(tempPath, dataFilePath, true);
            File.Delete(tempPath);
        }

        /// <summary>
        /// 更新统计数据，包括总生产数量、平均生产周期等。
        /// </summary>
        /// <param name="total">总生产数量</param>
        /// <param name="testing">测试时间</param>
        /// <param name="cycle">生产周期</param>
        public void SetData(int total, int goCount, long testing, long cycle)
        {
            // The times are treated as milliseconds, since 3600000 below is the number of
            // milliseconds in an hour.
            CycleTime = cycle;
            TestingTime = testing;
            GoCount = goCount;
            TotalCount = total;
            // Incremental mean that treats total as the number of cycles seen so far. With
            // AveragePeriod 1000, total 4 and cycle 2000, the average becomes 1000 + (2000 - 1000)
            // / 4 = 1250. A total of 0 leaves the average unchanged.
            if (total > 0)
                AveragePeriod += (cycle - AveragePeriod) / total;

            // Rate from this single cycle: a 1200 ms cycle gives 3600000 / 1200 = 3000 units per
            // hour. A zero or negative cycle keeps the previous value.
            if (cycle > 0)
                CurrentUPH = 3600000f / cycle;

            // 使用队列更新数据
            recentCycles.Enqueue(cycle);
            // The queue forms a sliding window of recentCount cycles. With a window of 5 and
            // cycles of 1000, 1000, 1200, 1200 and 1600, the average is 1200 ms and RecentUph is
            // 3000.
            if (recentCycles.Count > recentCount)
                recentCycles.Dequeue();
            // 计算计算最近的每小时产出
            float rcycle = recentCycles.Average();
            if (rcycle > 0)
                RecentUph = 3600000f / rcycle;

            // 根据平均生产周期计算每小时产出
            if (total > 0)
            {
                // This is float division, so an AveragePeriod of 0 gives positive infinity instead
                // of throwing.
                UnitsPerHour = 3600000f / AveragePeriod;
            }

            // 移动时间= 产品装配满料框后流入到NG打码模块的时间
            MovingTime = CycleTime - TestingTime;

            // An empty property name tells bindings that every property on the object may have
            // changed, so one notification covers all the values set above.
            OnPropertyChanged(string.Empty);
            // The file is rewritten on every call, so each new cycle costs a disk write and a
            // flush.
            SaveDataSafe();
        }

        /// <summary>
        /// Key names match the property names, and the values are boxed copies taken at call time.
        /// </summary>
        public IDictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
                    {
                        {"AveragePeriod",  AveragePeriod },
                        {"UnitsPerHour", UnitsPerHour },
                        {"CurrentUPH", CurrentUPH },
                        {"RecentUph", RecentUph },
                        {"CycleTime", CycleTime },
                        {"TestingTime", TestingTime },
                        {"MovingTime", MovingTime },
                        {"TotalCount", TotalCount },
                        {"GoCount", GoCount },
                        {"PlanCount", PlanCount }
                    };
        }

        /// <summary>
        /// 触发属性更改通知。
        /// </summary>
        /// <param name="propertyName">更改属性的名称，默认为调用者的名称。</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // 异步调用属性更改事件，以通知UI线程更新界面
            var handler = PropertyChanged;
            // Handlers run on a thread-pool thread rather than the caller's, so they can run after
            // later changes or overlap one another. Copying the delegate to a local first means an
            // unsubscription between the null check and the call cannot cause a null invocation.
            if (handler != null)
                Task.Run(() => handler(this, new PropertyChangedEventArgs(propertyName)));
        }

        /// <summary>
        /// 设置字段值，并触发属性更改通知。
        /// </summary>
        /// <typeparam name="T">字段类型</typeparam>
        /// <param name="field">要设置的字段</param>
        /// <param name="value">字段的新值</param>
        /// <param name="propertyName">更改属性的名称，默认为调用者的名称。</param>
        /// <returns>如果值已更改，则返回true；否则返回false。</returns>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // 如果新值与当前值相同，则不进行操作
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            // 更新字段值
            field = value;

            // The notification is raised only for a real change; setting an equal value returns
            // false and does nothing.
            OnPropertyChanged(propertyName);

            // 返回true表示字段值已更改
            return true;
        }
    }
}
