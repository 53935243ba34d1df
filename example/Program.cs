/*
 * Runs a small demo of the library's services. It writes four log lines through a keyed log
 * service and feeds three production cycles into a ProductStatistics object, uploading it to an
 * InfluxDB v2 endpoint after each cycle. It then disposes both services and prints every .log file
 * under Logs and every log.txt under InfluxLogs in the application base directory.
 */
using System;
using System.IO;
using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Service;

namespace Example
{
    /// <summary>
    /// 示例：写几行日志，统计几个生产周期并上传到 InfluxDB v2
    /// 用法：mono Example.exe [url]，默认 http://localhost:8086（stubs/InfluxDb 替身的默认端口与令牌）
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Only the first argument is used; any further arguments are ignored.
            string url = args.Length > 0 ? args[0] : "http://localhost:8086";
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string logRoot = Path.Combine(root, "Logs");
            string influxLogRoot = Path.Combine(root, "InfluxLogs");

            // 日志：同一 Key 的重复消息写入同一行并标记 Repeat
            var log = LogKeyService.CreateOrGet("example", logRoot);
            log.IntervalMs = 1000;
            log.WriteLine("Station", "start");
            log.WriteLine("Station", "door open", LogKeyLevel.Warn);
            log.WriteLine("Station", "door open", LogKeyLevel.Warn);
            log.WriteLine("Station", "stop");

            // 产量统计：每个周期上传一次
            ProductStatistics.dataFilePath = Path.Combine(root, "product_statistics.json");
            var statistics = new ProductStatistics { PlanCount = 3 };
            var influx = InfluxV2UploadService.CreateOrGet(new InfluxV2Options
            {
                Url = url,
                Org = "station",
                Bucket = "production",
                Token = "station-token",
                LocalLogRoot = influxLogRoot,
            });
            long[] cycles = { 1200, 1000, 1100 };
            for (int i = 0; i < cycles.Length; i++)
            {
                // For i = 0 this passes 1, 1, 900 and 1200; the third argument is always 300 less
                // than the cycle value.
                statistics.SetData(i + 1, i + 1, cycles[i] - 300, cycles[i]);
                influx.Upload(statistics);
            }
            influx.Dispose();
            log.Dispose();

            Console.WriteLine($"Logs: {logRoot}");
            // Directory.GetFiles throws DirectoryNotFoundException if the directory was never
            // created.
            foreach (string file in Directory.GetFiles(logRoot, "*.log", SearchOption.AllDirectories))
                Console.WriteLine(File.ReadAllText(file));
            Console.WriteLine($"Uploads to {url}: {influxLogRoot}");
            foreach (string file in Directory.GetFiles(influxLogRoot, "log.txt", SearchOption.AllDirectories))
                Console.WriteLine(File.ReadAllText(file));
        }
    }
}
