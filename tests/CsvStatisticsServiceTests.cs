/*
 * Checks that the CSV statistics service keeps per-site tested, failed and yield figures and
 * software and hardware bin tallies. After each collect it writes them to
 * CsvStatisticsServiceData.json in the current directory. A second instance loads that file and
 * keeps counting from it, and ClearData resets the stored figures.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Xunit;

namespace Tools.CQ.LI.Tests
{
    public class CsvStatisticsServiceTests
    {
        [Fact]
        public void CollectsPerSiteAndBinsSavesAndContinuesFromLoadedFile()
        {
            // The data file is read by relative name, so the temporary directory is made current.
            using (new TempDirectory(makeCurrent: true))
            {
                var service = new CsvStatisticsService();
                service.Initialize();
                service.CollectTested(Site.Site1);
                service.CollectTested(Site.Site2);
                // passed: 0 records a failed unit: Site2 now has 2 tested and 1 failed, giving the
                // 50 % yield asserted below.
                service.CollectTested(Site.Site2, passed: 0);
                service.CollectSoftwareBin(Site.Site1);
                service.CollectHardwareBin(Site.Site2);
                service.CollectHardwareBin(Site.Site2);

                var saved = JObject.Parse(File.ReadAllText("CsvStatisticsServiceData.json"));
                // DeviceStatistics is indexed by site, so index 0 is Site1 and index 1 is Site2.
                var site2 = saved["DeviceStatistics"][1];
                Assert.Equal(100f, (float)saved["DeviceStatistics"][0]["Yieid"]);
                Assert.Equal(2, (int)site2["TotalTested"]);
                Assert.Equal(1, (int)site2["TotalFailed"]);
                Assert.Equal(50f, (float)site2["Yieid"]);
                // A single software bin collect makes up 100 % of software bins; two hardware
                // collects are 2 of 2, also 100 %.
                Assert.Equal(100f, (float)saved["SoftwareBinInformation"][0]["BinningPercentage"]);
                Assert.Equal(2, (int)saved["HardwareBinInformation"][0]["BinCount"]);
                Assert.Equal(100f, (float)saved["HardwareBinInformation"][0]["BinningPercentage"]);

                var loaded = new CsvStatisticsService();
                loaded.LoadFromJson("CsvStatisticsServiceData.json");
                // Counts continue from the loaded file: Site2 tested goes from 2 to 3 and hardware
                // bins from 2 to 3, while the software bin stays at 1.
                loaded.CollectTested(Site.Site2);
                loaded.CollectHardwareBin(Site.Site2);

                saved = JObject.Parse(File.ReadAllText("CsvStatisticsServiceData.json"));
                Assert.Equal(3, (int)saved["DeviceStatistics"][1]["TotalTested"]);
                Assert.Equal(3, (int)saved["HardwareBinInformation"][0]["BinCount"]);
                Assert.Equal(1, (int)saved["SoftwareBinInformation"][0]["BinCount"]);

                loaded.ClearData();
                // The file is rewritten after this collect, so it shows the cleared state plus one
                // failed Site2 unit. Four site entries remain, Site1 is at zero and the hardware
                // list is empty.
                loaded.CollectTested(Site.Site2, passed: 0);
                saved = JObject.Parse(File.ReadAllText("CsvStatisticsServiceData.json"));
                Assert.Equal(4, saved["DeviceStatistics"].Count());
                Assert.Equal(0, (int)saved["DeviceStatistics"][0]["TotalTested"]);
                Assert.Equal(1, (int)saved["DeviceStatistics"][1]["TotalFailed"]);
                Assert.Empty(saved["HardwareBinInformation"]);
            }
        }
    }
}
