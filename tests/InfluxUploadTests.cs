/*
 * Runs InfluxV2UploadService against an in-process InfluxWriteServer on a local port. The tests
 * check which points reach the server and what lands in the service's log.txt files. Uploads
 * finish in the background, so the tests poll the server or log with SpinWait.SpinUntil before
 * asserting, and Dispose is expected to end the worker. The scenarios are a successful point, a
 * rejected token, a disabled service, and shutdown when the server refuses connections or accepts
 * one without replying.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using InfluxDb;
using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Service;
using Xunit;

namespace Tools.CQ.LI.Tests
{
    public class InfluxUploadTests
    {
        private const string Token = "station-token";

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped again so the port is
            // free for the server or left closed.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Each test uses its own bucket, so server.PointsIn can tell apart the points from
        /// different services.
        /// </summary>
        private static InfluxV2Options Options(int port, string token, string bucket, string logRoot)
        {
            return new InfluxV2Options
            {
                Url = $"http://localhost:{port}",
                Org = "station",
                Bucket = bucket,
                Token = token,
                LocalLogRoot = logRoot,
            };
        }

        private static string ReadLog(string root)
        {
            // log.txt may sit in subfolders under the root, so the search is recursive; the result
            // is "" when no log file exists yet.
            return string.Concat(Directory.GetFiles(root, "log.txt", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        [Fact]
        public void ProductStatisticsReachesTheServerAsOnePoint()
        {
            int port = FreePort();
            using (var server = new InfluxWriteServer(port, Token))
            using (var logRoot = new TempDirectory())
            {
                var statistics = new ProductStatistics { TotalCount = 3, GoCount = 2, PlanCount = 5, CycleTime = 1000 };
                var service = InfluxV2UploadService.CreateOrGet(Options(port, Token, "line", logRoot.Path));
                service.Upload(statistics);
                // Waits up to 10 s for the background upload before disposing the service.
                Assert.True(SpinWait.SpinUntil(() => server.PointsIn("line").Count > 0, TimeSpan.FromSeconds(10)));
                service.Dispose();

                var point = Assert.Single(server.PointsIn("line"));
                Assert.Equal("product_statistics", point.Measurement);
                Assert.Equal(Environment.MachineName, point.Tags["machine"]);
                // The point carries exactly the keys ToJson produces. Whole numbers arrive as long
                // (3L, 5L), while CycleTime arrives as a double.
                Assert.Equal(statistics.ToJson().Keys, point.Fields.Keys);
                Assert.Equal(3L, point.Fields["TotalCount"]);
                Assert.Equal(5L, point.Fields["PlanCount"]);
                Assert.Equal(1000d, point.Fields["CycleTime"]);
                Assert.StartsWith("[OK] ", ReadLog(logRoot.Path));
            }
        }

        [Fact]
        public void WrongTokenLogsAnErrorAndDisabledUploadSendsNothing()
        {
            int port = FreePort();
            using (var server = new InfluxWriteServer(port, Token))
            using (var logRoot = new TempDirectory())
            using (var disabledLogRoot = new TempDirectory())
            {
                // The server rejects the mismatched token; the test waits for the log to appear
                // and expects an [ERR] line instead of a stored point.
                var refused = InfluxV2UploadService.CreateOrGet(Options(port, "wrong", "line", logRoot.Path));
                refused.Upload(new ProductStatistics());
                Assert.True(SpinWait.SpinUntil(() => ReadLog(logRoot.Path).Length > 0, TimeSpan.FromSeconds(10)));
                refused.Dispose();
                Assert.StartsWith("[ERR] ", ReadLog(logRoot.Path));

                var options = Options(port, Token, "off", disabledLogRoot.Path);
                // With Enabled false, Upload must neither send anything nor write to the log,
                // which the empty bucket and the empty log below confirm.
                options.Enabled = false;
                var disabled = InfluxV2UploadService.CreateOrGet(options);
                disabled.Upload(new ProductStatistics());
                disabled.Dispose();

                Assert.Empty(server.PointsIn("line"));
                Assert.Empty(server.PointsIn("off"));
                Assert.Equal("", ReadLog(disabledLogRoot.Path));
            }
        }

        [Fact]
        public void DisposeEndsTheWorkerWhenTheLastFlushFailsOrHangs()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);   // 接受连接但从不应答
            silent.Start();
            Exception crashed = null;
            // A failure that escapes the background worker would surface as an unhandled AppDomain
            // exception; the handler records it so the test can assert there was none.
            UnhandledExceptionEventHandler onCrash = (s, e) => crashed = (Exception)e.ExceptionObject;
            AppDomain.CurrentDomain.UnhandledException += onCrash;
            using (var logRoot = new TempDirectory())
            {
                // A fresh free port has no listener, so the write is refused. With SilentFail off,
                // the failure must still be caught and logged as [ERR] during Dispose rather than
                // crash the process.
                var refused = Options(FreePort(), Token, "shutdown", logRoot.Path);
                refused.SilentFail = false;
                var service = InfluxV2UploadService.CreateOrGet(refused);
                service.Upload(new ProductStatistics());
                service.Dispose();
                AppDomain.CurrentDomain.UnhandledException -= onCrash;
                Assert.Null(crashed);
                Assert.StartsWith("[ERR] ", ReadLog(logRoot.Path));

                var slow = Options(((IPEndPoint)silent.LocalEndpoint).Port, Token, "slow", logRoot.Path);
                // TimeoutSeconds bounds how long the final request can hang, and FlushIntervalMs 0
                // sets no flush delay.
                slow.TimeoutSeconds = 5;
                slow.FlushIntervalMs = 0;
                service = InfluxV2UploadService.CreateOrGet(slow);
                service.Upload(new ProductStatistics());
                // Accepting the connection without answering leaves the request waiting for a
                // reply while Dispose runs.
                using (silent.AcceptTcpClient())
                {
                    service.Dispose();
                }
                silent.Stop();
                // The private _worker thread is read by reflection to prove it ends within 30 s
                // instead of hanging on the silent server.
                var worker = (Thread)typeof(InfluxV2UploadService)
                    .GetField("_worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                Assert.True(worker.Join(TimeSpan.FromSeconds(30)));
            }
        }
    }
}
