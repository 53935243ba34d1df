using System;
using System.Collections.Generic;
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
                device.Yieid = (float)device.TotalPassed / device.TotalTested * 100;
            }
        }

        // 采集软件 BIN 统计数据
        public void CollectSoftwareBin(Site siteName)
        {
            string binNo = "Bin[1]";
            string binType = "P PASS";
            string binDescription = "描述信息";
            int binCount = 1;

            var bin = SoftwareBinInformation.FirstOrDefault(b =>
                b.SiteName == siteName &&
                b.SoftwareBinNo == binNo &&
                b.BinType == binType);

            if (bin != null)
            {
                bin.BinCount += binCount;
                UpdateBinningPercentage();
            }
            else
            {
                SoftwareBinInformation.Add(new BinInformation
                {
                    SiteName = siteName,
                    SoftwareBinNo = binNo,
                    BinType = binType,
                    BinDescription = binDescription,
                    BinCount = binCount,
                    BinningPercentage = 0
                });
                UpdateBinningPercentage();
            }
        }

        public void CollectHardwareBin(Site siteName)
        {
        }

        public void LoadFromJson(string filePath)
        {
        }

        private void SaveToJson(string filePath)
        {
        }

        // 清除所有统计数据
        public void ClearData()
        {
            DeviceStatistics.Clear();
            SoftwareBinInformation.Clear();
            HardwareBinInformation.Clear();
        }

        // 更新分 BIN 百分比
        private void UpdateBinningPercentage()
        {
            int totalBinCount = SoftwareBinInformation.Sum(b => b.BinCount);
            foreach (var bin in SoftwareBinInformation)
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
