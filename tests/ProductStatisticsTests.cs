/*
 * Checks ProductStatistics' derived figures after two SetData calls, that PropertyChanged reaches
 * every subscriber, and that SaveData and LoadData round-trip. The round-trip uses the file at the
 * static dataFilePath, which the test points into a temporary directory and restores afterwards.
 */
using System.Threading;
using Tools.CQ.LI.Maths;
using Xunit;

namespace Tools.CQ.LI.Tests
{
    public class ProductStatisticsTests
    {
        [Fact]
        public void SetDataComputesFiguresNotifiesAndRoundTrips()
        {
            string previous = ProductStatistics.dataFilePath;
            using (var dir = new TempDirectory())
            {
                try
                {
                    ProductStatistics.dataFilePath = System.IO.Path.Combine(dir.Path, "statistics.json");
                    var statistics = new ProductStatistics();
                    // PropertyChanged is awaited with a 10 s timeout rather than checked at once,
                    // and the two handlers confirm that each subscriber is called.
                    using (var first = new ManualResetEventSlim())
                    using (var second = new ManualResetEventSlim())
                    {
                        statistics.PropertyChanged += (s, e) => first.Set();
                        statistics.PropertyChanged += (s, e) => second.Set();

                        // Arguments are total, good count, testing time and cycle time. Cycles
                        // 1000 and 3000 average to 2000, so 3600000 / 2000 = 1800 per hour. The
                        // latest cycle gives 3600000 / 3000 = 1200, and moving time is 3000 − 500
                        // = 2500.
                        statistics.SetData(1, 1, 400, 1000);
                        statistics.SetData(2, 1, 500, 3000);

                        Assert.True(first.Wait(10000) && second.Wait(10000));
                    }

                    Assert.Equal(2000f, statistics.AveragePeriod);
                    Assert.Equal(1800f, statistics.UnitsPerHour);
                    Assert.Equal(1200f, statistics.CurrentUPH);
                    Assert.Equal(1800f, statistics.RecentUph);
                    Assert.Equal(2500f, statistics.MovingTime);

                    // PlanCount is set before saving to show that it is persisted with the
                    // computed figures.
                    statistics.PlanCount = 100;
                    statistics.SaveData();
                    var loaded = new ProductStatistics();
                    loaded.LoadData();

                    Assert.Equal(2000f, loaded.AveragePeriod);
                    Assert.Equal(1800f, loaded.UnitsPerHour);
                    Assert.Equal(3000f, loaded.CycleTime);
                    Assert.Equal(500f, loaded.TestingTime);
                    Assert.Equal(2500f, loaded.MovingTime);
                    Assert.Equal(2, loaded.TotalCount);
                    Assert.Equal(1, loaded.GoCount);
                    Assert.Equal(100, loaded.PlanCount);
                }
                finally
                {
                    ProductStatistics.dataFilePath = previous;
                }
            }
        }
    }
}
