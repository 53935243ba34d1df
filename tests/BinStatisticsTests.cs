/*
 * Tests the bin statistics service inside a temporary station directory that holds a copy of the
 * alarm configuration shipped with the library. One test checks counting, consecutive counts,
 * percentages, reloading by a new service instance, rejection of an unknown bin and clearing. The
 * theory runs each alarm model through the same collect sequence. It checks that the alarm fires
 * only after StartAlarm, only for a bin whose IsAlarmTriggered flag is set, and no more after
 * StopAlarm.
 */
using System;
using System.IO;
using System.Linq;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Xunit;

namespace Tools.CQ.LI.Tests
{
    public class BinStatisticsTests
    {
        /// <summary>
        /// 以临时目录为当前目录，并放入随库发布的 Configs/BinAlarm.json 副本
        /// </summary>
        private static TempDirectory StationDirectory()
        {
            // Making the temporary directory current lets relative paths such as
            // Configs/BinAlarm.json resolve to the copy made below; disposing the directory
            // restores the previous current directory.
            var dir = new TempDirectory(makeCurrent: true);
            Directory.CreateDirectory(Path.Combine(dir.Path, "Configs"));
            // The source file is taken from the test run's base directory, where the library's
            // Configs folder is copied alongside the binaries.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configs", "BinAlarm.json"),
                Path.Combine(dir.Path, "Configs", "BinAlarm.json"));
            return dir;
        }

        [Fact]
        public void CollectBinCountsSavesAndClears()
        {
            using (StationDirectory())
            {
                var service = new BinStatisticsService();
                // The shipped configuration defines bins 1 to 12 in order.
                Assert.Equal(Enumerable.Range(1, 12), service.BinModels.Select(b => b.BinNo));

                service.CollectBin(1);
                service.CollectBin(1);
                service.CollectBin(1);
                var bin1 = service.BinModels.Single(b => b.BinNo == 1);
                // Three collects of the same bin in a row give a consecutive count of 3.
                Assert.Equal(3, bin1.ContinuousCount);
                service.CollectBin(11);
                // Collecting bin 11 breaks bin 1's run, so the next bin 1 collect restarts its
                // consecutive count at 1 while its total goes on to 4.
                service.CollectBin(1);

                Assert.Equal(4, bin1.Count);
                Assert.Equal(1, bin1.ContinuousCount);
                Assert.Equal(1, service.BinModels.Single(b => b.BinNo == 11).ContinuousCount);
                // Five collects in all; four of them went to bin 1, so 4 / 5 gives both the 80 %
                // OK figure and bin 1's 80 % share.
                Assert.Equal(5, service.BinCount);
                Assert.Equal(4, service.OkBinCount);
                Assert.Equal(80f, service.OkBinPercentage);
                Assert.Equal(80f, bin1.Percentage);

                // Bin 13 lies outside the configured 1 to 12 range, so collecting it throws.
                Assert.Throws<ArgumentException>(() => service.CollectBin(13));

                // A fresh instance sees counts 4 and 1 in bin order, which shows each collect was
                // persisted and reloaded.
                var reloaded = new BinStatisticsService();
                Assert.Equal(new[] { 4, 1 }, reloaded.BinModels.Where(b => b.Count > 0).Select(b => b.Count));

                service.ClearStatistics();
                // A new instance built after clearing loads only zeros, so the clear is persisted
                // as well, not only applied in memory.
                Assert.All(new BinStatisticsService().BinModels, b => Assert.Equal(0, b.Count + b.ContinuousCount));
                Assert.Equal(0f, service.OkBinPercentage);
            }
        }

        /// <summary>
        /// Each row sets only the threshold its model uses. After Run, bin 1 reaches 50 % then 66.7
        /// % (totals 2 and 3), with count and consecutive count 1 then 2. The count and consecutive
        /// rows reach 2, the greater row passes 50 %, and the less row is under 55 % at 50 % with a
        /// work threshold of 1: each expects one alarm. None expects zero, even though its count
        /// and consecutive thresholds of 1 are met.
        /// </summary>
        [Theory]
        [InlineData(BinAlarmModel.None, 1, 0f, 0, 1, 0)]
        [InlineData(BinAlarmModel.CountExceeded, 2, 0f, 0, 0, 1)]
        [InlineData(BinAlarmModel.PercentageGreaterExceeded, 0, 50f, 2, 0, 1)]
        [InlineData(BinAlarmModel.PercentageLessExceeded, 0, 55f, 1, 0, 1)]
        [InlineData(BinAlarmModel.ConsecutiveExceeded, 0, 0f, 0, 2, 1)]
        public void AlarmFiresOnlyWhenStartedAndSwitchedOnForTheBin(BinAlarmModel model, int totalCountThreshold,
            float percentageThreshold, int workThreshold, int continuousThreshold, int expected)
        {
            using (StationDirectory())
            {
                var watched = new BinStatisticsModel
                {
                    BinNo = 1,
                    AlarmModel = model,
                    TotalCountThreshold = totalCountThreshold,
                    PercentageThreshold = percentageThreshold,
                    WorkThreshold = workThreshold,
                    ContinuousThreshold = continuousThreshold,
                };
                var service = new BinStatisticsService();
                // Initialize replaces the loaded configuration with just these two bins; bin 2
                // keeps default settings and is used only to dilute bin 1's percentage.
                service.Initialize(new[] { watched, new BinStatisticsModel { BinNo = 2 } });
                int fired = 0;
                service.AlarmTriggered += (s, e) =>
                {
                    // Any alarm must come from the watched bin, with DisplayAlarm already set when
                    // the handler runs.
                    Assert.Same(watched, e.Bin);
                    Assert.True(e.Bin.DisplayAlarm);
                    fired++;
                };

                // 第二个 Bin 之后连续两次第一个 Bin：50%、66.7%，计数 1、2，连续 1、2，总数 2、3
                void Run()
                {
                    service.CollectBin(2);
                    service.CollectBin(1);
                    service.CollectBin(1);
                }

                // The bin's flag is set, but StartAlarm has not been called yet, so nothing may
                // fire.
                watched.IsAlarmTriggered = true;
                Run();
                Assert.Equal(0, fired);

                service.StartAlarm();
                // Alarms are started but the bin's flag is off, so again nothing fires;
                // ClearStatistics before each Run makes the counts restart at the values listed
                // above.
                watched.IsAlarmTriggered = false;
                service.ClearStatistics();
                Run();
                Assert.Equal(0, fired);

                watched.IsAlarmTriggered = true;
                service.ClearStatistics();
                Run();
                // Only with both the service started and the bin flag set does the run produce the
                // expected count.
                Assert.Equal(expected, fired);

                service.StopAlarm();
                service.ClearStatistics();
                // After StopAlarm, the total stays where it was.
                Run();
                Assert.Equal(expected, fired);
            }
        }
    }
}
