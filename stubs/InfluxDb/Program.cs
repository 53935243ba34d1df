// Stand-in for InfluxDB v2's write API (POST /api/v2/write), not InfluxDB itself.
// Usage: mono InfluxDb.exe [port] [token]; it keeps the points in memory and prints each one.
using System;
using System.Threading;

namespace InfluxDb
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : InfluxWriteServer.DefaultPort;
            string token = args.Length > 1 ? args[1] : InfluxWriteServer.DefaultToken;

            using (new InfluxWriteServer(port, token))
            {
                Console.WriteLine($"InfluxDB v2 write API stand-in on http://localhost:{port}/api/v2/write (token {token})");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
