/*
 * Accumulates per-site test yields and per-site bin tallies for a software and a hardware bin
 * list, and persists all three lists together as one JSON object. Initialize builds one zeroed
 * record for each Site value plus empty bin lists, and LoadFromJson can then replace them from a
 * saved file. Every collect and ClearData call rewrites CsvStatisticsServiceData.json, resolved
 * against the current directory. The collect and clear methods expect the lists to have been set
 * by Initialize or LoadFromJson first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    public class CsvStatisticsService
    {
        private List<DeviceStatistic> DeviceStatistics { get; set; }
        private List<BinInformation> SoftwareBinInformation { get; set; }
        private List<BinInformation> HardwareBinInformation { get; set; }
        private string _filePath = "CsvStatisticsServiceData.json";

        // 初始化统计数据
        public void Initialize()
        {
            DeviceStatistics = Enum.GetValues(typeof(Site))
                .Cast<Site>()
                .Select(site => new DeviceStatistic
                {
                    SiteName = site,
                    TotalTested = 0,
                    TotalPassed = 0,
                    TotalFailed = 0,
                    Yieid = 0
                })
                .ToList();

            SoftwareBinInformation = new List<BinInformation>();
            HardwareBinInformation = new List<BinInformation>();
        }

        // 采集设备统计数据
        public void CollectTested(Site siteName, int tested = 1, int passed = 1)
        {
            var device = DeviceStatistics.FirstOrDefault(d => d.SiteName == siteName);
            if (device != null)
            {
                device.TotalTested += tested;
                device.TotalPassed += passed;
                device.TotalFailed = device.TotalTested - device.TotalPassed;
                // Yield is the passed share of everything tested so far. Example: calls of (1,1)
                // then (1,0) give 2 tested, 1 passed, 1 failed and 50. If TotalTested is still 0,
                // the float division gives NaN.
                device.Yieid = (float)device.TotalPassed / device.TotalTested * 100;
            }
            // Saves even when the site has no record and nothing changed.
            SaveToJson(_filePath);
        }

        // 采集软件 BIN 统计数据
        public void CollectSoftwareBin(Site siteName)
        {
            CollectBin(SoftwareBinInformation, siteName);
        }

        // 采集硬件 BIN 统计数据
        public void CollectHardwareBin(Site siteName)
        {
            CollectBin(HardwareBinInformation, siteName);
        }

        // 在指定的 BIN 列表中计数
        private void CollectBin(List<BinInformation> binInformation, Site siteName)
        {
            // The bin number, type, description and increment are fixed values, so within one list
            // each site has at most one record and the site alone decides which record is counted.
            string binNo = "Bin[1]";
            string binType = "P PASS";
            string binDescription = "描述信息";
            int binCount = 1;

            var bin = binInformation.FirstOrDefault(b =>
                b.SiteName == siteName &&
                b.SoftwareBinNo == binNo &&
                b.BinType == binType);

            if (bin != null)
            {
                bin.BinCount += binCount;
                // Percentages are recomputed over the whole list after both updating and adding,
                // so every site's share stays current.
                UpdateBinningPercentage(binInformation);
            }
            else
            {
                binInformation.Add(new BinInformation
                {
                    SiteName = siteName,
                    SoftwareBinNo = binNo,
                    BinType = binType,
                    BinDescription = binDescription,
                    BinCount = binCount,
                    BinningPercentage = 0
                });
                UpdateBinningPercentage(binInformation);
            }
            SaveToJson(_filePath);
        }

        // 从 JSON 文件读取统计数据，文件不存在时保持不变
        public void LoadFromJson(string filePath)
        {
            // A missing file leaves the lists untouched, including null if Initialize was never
            // called.
            if (!File.Exists(filePath))
                return;

            // The anonymous template takes its property names and types from the three properties,
            // so the expected JSON keys match what SaveToJson writes.
            var data = JsonConvert.DeserializeAnonymousType(File.ReadAllText(filePath), new
            {
                DeviceStatistics,
                SoftwareBinInformation,
                HardwareBinInformation
            });
            DeviceStatistics = data.DeviceStatistics;
            SoftwareBinInformation = data.SoftwareBinInformation;
            HardwareBinInformation = data.HardwareBinInformation;
        }

        // 将统计数据保存为 JSON 文件
        private void SaveToJson(string filePath)
        {
            var data = new
            {
                DeviceStatistics,
                SoftwareBinInformation,
                HardwareBinInformation
            };
            File.WriteAllText(filePath, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        // 清除所有统计数据
        public void ClearData()
        {
            // Device records are zeroed in place so each site keeps its record, while bin records
            // are removed entirely.
            foreach (var device in DeviceStatistics)
            {
                device.TotalTested = 0;
                device.TotalPassed = 0;
                device.TotalFailed = 0;
                device.Yieid = 0;
            }
            SoftwareBinInformation.Clear();
            HardwareBinInformation.Clear();
            SaveToJson(_filePath);
        }

        // 更新分 BIN 百分比
        private void UpdateBinningPercentage(List<BinInformation> binInformation)
        {
            // Example: counts 3 and 1 give 75 and 25; an empty list leaves the sum at 0 and the
            // loop does nothing.
            int totalBinCount = binInformation.Sum(b => b.BinCount);
            foreach (var bin in binInformation)
            {
                bin.BinningPercentage = totalBinCount > 0 ? (float)bin.BinCount / totalBinCount * 100 : 0;
            }
        }

        private void OutCsvFile(string filePath)
        {
        }
    }
    // 每站统计信息
    public class DeviceStatistic
    {
        public Site SiteName { get; set; }
        public int TotalTested { get; set; }
        public int TotalPassed { get; set; }
        public int TotalFailed { get; set; }
        public float Yieid { get; set; }
    }

    // 分 BIN 统计信息
    public class BinInformation
    {
        public Site SiteName { get; set; }
        public string SoftwareBinNo { get; set; }
        public string BinType { get; set; }
        public string BinDescription { get; set; }
        public int BinCount { get; set; }
        public float BinningPercentage { get; set; }
    }
}
