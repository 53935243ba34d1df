/*
 * Keeps per-bin part counts that the constructor loads from Configs/BinAlarm.json under the
 * current directory, and Initialize can replace the list. Each CollectBin call adds one part to a
 * bin and recomputes every bin's share of the total. It also tracks how many parts in a row went
 * to the same bin, runs the alarm check only after StartAlarm and before StopAlarm, raises
 * PercentageChanged and rewrites the file. ClearStatistics zeroes the counters in place and also
 * saves.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    public class BinStatisticsService
    {
        private List<BinStatisticsModel> _bins;
        private int _lastBinNo = -1;
        public int BinCount => _bins?.Sum(a => a.Count) ?? 1;
        /// <summary>
        /// Sums only the first ten entries in list order, so which bins count as OK depends on the
        /// order of the loaded or initialized list.
        /// </summary>
        public int OkBinCount => _bins?.Take(10).Sum(a => a.Count) ?? 0;
        public float OkBinPercentage => BinCount == 0 ? 0 : (float)OkBinCount / BinCount * 100;
        public BinAlarmModel AlarmModel { get; set; }
        private bool _isAlarmEnabled = false;
        public event EventHandler<BinAlarmEventArgs> AlarmTriggered;
        /// <summary>
        /// The event argument differs by caller: the loaded list from LoadFromJson, the collected
        /// bin from CollectBin and null from ClearStatistics.
        /// </summary>
        public event EventHandler<object> PercentageChanged;
        public BinStatisticsService()
        {
            // Field initializers run before this body, so _filePath is already set even though it
            // is declared further down.
            _bins = LoadFromJson();
        }
        public IEnumerable<BinStatisticsModel> BinModels => _bins.ToList();
        private readonly string _filePath = Path.Combine(Environment.CurrentDirectory, "Configs", "BinAlarm.json");
        private object _lockObject = new object();
        /// <summary>
        /// 初始化 Bin 数据
        /// </summary>
        /// <param name="bins">Bin 数据集合</param>
        public void Initialize(IEnumerable<BinStatisticsModel> bins)
        {
            _bins = bins.ToList();
        }

        public void StartAlarm()
        {
            _isAlarmEnabled = true;
        }
        public void StopAlarm()
        {
            _isAlarmEnabled = false;
        }
        /// <summary>
        /// 清除统计数据
        /// </summary>
        public void ClearStatistics()
        {
            foreach (var bin in _bins)
            {
                bin.Count = 0;
                bin.ContinuousCount = 0;
                bin.Percentage = 0;
            }
            PercentageChanged?.Invoke(this, null);
            SaveToJson();
        }

        /// <summary>
        /// 采一颗料号(到某个 Bin 中)
        /// </summary>
        /// <param name="binNo">指定的 Bin</param>
        public void CollectBin(int binNo)
        {
            var bin = _bins.FirstOrDefault(b => b.BinNo == binNo);
            if (bin == null)
                throw new ArgumentException($"BinNo {binNo} 不存在.");

            // 更新计数
            bin.Count++;
            // 更新总数
            int totalCount = _bins.Sum(a => a.Count);

            // 更新所有 Bin 的百分比
            foreach (var b in _bins)
            {
                // Example: counts 3 and 1 give a total of 4, so the bins get 75 and 25; the total
                // is at least 1 here because the chosen bin was just incremented.
                b.Percentage = b.Count > 0 ? (float)b.Count / totalCount * 100 : 0;
            }
            // 检查是否到连续料号数量且报警
            if (binNo == _lastBinNo)
            {
                // Only the collected bin's run counter changes: it grows while the same bin number
                // repeats and restarts at 1 after a different one, and other bins keep their last
                // run values. _lastBinNo starts at -1, so a first collect of any other bin number
                // starts a run of 1.
                bin.ContinuousCount++;
            }
            else
            {
                bin.ContinuousCount = 1;
            }
            _lastBinNo = binNo;
            if (_isAlarmEnabled)
            {
                CheckAndTriggerAlarm(bin);
            }

            // 通知界面更新
            PercentageChanged?.Invoke(this, bin);
            SaveToJson();
        }

        /// <summary>
        /// 从 JSON 文件加载数据
        /// </summary>
        public List<BinStatisticsModel> LoadFromJson()
        {
            if (!File.Exists(_filePath))
            {
                return new List<BinStatisticsModel>();
            }
            string json = File.ReadAllText(_filePath);
            var bins = JsonConvert.DeserializeObject<List<BinStatisticsModel>>(json) ?? new List<BinStatisticsModel>();
            _bins = bins;
            PercentageChanged?.Invoke(this, _bins);
            return bins;
        }

        /// <summary>
        /// 将当前 Bin 数据保存到 JSON 文件
        /// </summary>
        public void SaveToJson()
        {
            lock (_lockObject)
            {
                JsonSerializerSettings settings = new JsonSerializerSettings()
                {
                    Formatting = Newtonsoft.Json.Formatting.Indented
                };
                // A null or empty list is not written, so the file keeps its previous content in
                // that case; the lock serializes writes with alarm checks.
                if (_bins != null && _bins.Count > 0)
                {
                    string json = JsonConvert.SerializeObject(_bins, settings);
                    File.WriteAllText(_filePath, json);
                }
            }
        }
        /// <summary>
        /// 检查是否触发报警
        /// </summary>
        private void CheckAndTriggerAlarm(BinStatisticsModel bin)
        {
            lock (_lockObject)
            {
                // Each bin picks its own condition; the percentage modes also require the total
                // count across all bins to exceed the bin's WorkThreshold, so percentages from
                // only a few parts do not alarm.
                bool isAlarmTriggered = bin.AlarmModel switch
                {
                    BinAlarmModel.CountExceeded => bin.Count >= bin.TotalCountThreshold,
                    BinAlarmModel.PercentageGreaterExceeded => bin.Percentage >= bin.PercentageThreshold && BinCount > bin.WorkThreshold,
                    BinAlarmModel.PercentageLessExceeded => bin.Percentage <= bin.PercentageThreshold && BinCount > bin.WorkThreshold,
                    BinAlarmModel.ConsecutiveExceeded => bin.ContinuousCount >= bin.ContinuousThreshold,
                    _ => false,
                };
                // DisplayAlarm is cleared on every check and set again only when the condition
                // holds and the bin's IsAlarmTriggered flag is true; AlarmTriggered handlers run
                // while the lock is held.
                bin.DisplayAlarm = false;
                if (isAlarmTriggered)
                {
                    if (bin.IsAlarmTriggered)
                    {
                        bin.DisplayAlarm = true;
                        // 触发报警
                        AlarmTriggered?.Invoke(this, new BinAlarmEventArgs(bin));
                    }
                }
            }
        }
    }
}
