// Stand-in for InfluxDB v2's write API (POST /api/v2/write), not InfluxDB itself:
// it checks the token, org and bucket, parses the line protocol body, keeps the points
// in memory by bucket and prints each one. Any other path or method gets 404.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace InfluxDb
{
    /// <summary>
    /// A point as written in line protocol.
    /// </summary>
    public class Point
    {
        public string Measurement { get; set; }
        public Dictionary<string, string> Tags { get; } = new Dictionary<string, string>();
        public Dictionary<string, object> Fields { get; } = new Dictionary<string, object>();
        public long? Timestamp { get; set; }

        public override string ToString()
        {
            return $"{Measurement} tags[{string.Join(", ", Tags.Select(t => t.Key + "=" + t.Value))}] " +
                   $"fields[{string.Join(", ", Fields.Select(f => f.Key + "=" + f.Value))}] {Timestamp}";
        }
    }

    /// <summary>
    /// HTTP server on localhost that answers POST /api/v2/write as InfluxDB v2 does.
    /// </summary>
    public sealed class InfluxWriteServer : IDisposable
    {
        public const int DefaultPort = 8086;
        public const string DefaultToken = "station-token";

        private static readonly string[] _booleans = { "t", "T", "true", "True", "TRUE", "f", "F", "false", "False", "FALSE" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token;
        private readonly Dictionary<string, List<Point>> _points = new Dictionary<string, List<Point>>();
        private readonly Thread _thread;

        public InfluxWriteServer(int port, string token)
        {
            _token = token;
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "InfluxWriteServer" };
            _thread.Start();
        }

        /// <summary>
        /// The points stored in a bucket, oldest first.
        /// </summary>
        public IReadOnlyList<Point> PointsIn(string bucket)
        {
            lock (_points)
            {
                return _points.TryGetValue(bucket, out var points) ? points.ToArray() : new Point[0];
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    using (var response = context.Response)
                    {
                        response.StatusCode = Answer(context.Request, out string error);
                        if (error != null)
                        {
                            byte[] body = Encoding.UTF8.GetBytes($"{{\"code\":\"invalid\",\"message\":\"{error}\"}}");
                            response.ContentType = "application/json";
                            response.OutputStream.Write(body, 0, body.Length);
                        }
                    }
                }
                catch (Exception e)
                {
                    // a request the listener answered itself, or a dropped connection; the loop ends once stopped
                    if (_listener.IsListening)
                        Console.WriteLine(e.Message);
                }
            }
        }

        private int Answer(HttpListenerRequest request, out string error)
        {
            error = null;
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/v2/write")
                return 404;

            if (request.Headers["Authorization"] != "Token " + _token)
            {
                error = "unauthorized access";
                return 401;
            }

            // Only org and bucket are read here; InfluxDB also accepts orgID in place of org and
            // honours the precision parameter, which this stub ignores, so timestamps are stored
            // exactly as sent.
            string org = request.QueryString["org"];
            string bucket = request.QueryString["bucket"];
            if (string.IsNullOrEmpty(org) || string.IsNullOrEmpty(bucket))
            {
                error = "org and bucket are required";
                return 400;
            }

            string body;
            // The body is read as plain UTF-8 text, so a gzip-encoded body, which InfluxDB accepts
            // with Content-Encoding: gzip, fails to parse here.
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var points = new List<Point>();
            foreach (string line in body.Split('\n').Where(l => l.Trim().Length > 0))
            {
                try
                {
                    points.Add(Parse(line.TrimEnd('\r')));
                }
                catch (FormatException e)
                {
                    error = "unable to parse '" + line.Replace("\"", "'") + "': " + e.Message;
                    return 400;
                }
            }

            lock (_points)
            {
                // Any non-empty bucket name is accepted and created on its first write here,
                // whereas InfluxDB answers a write to a bucket that does not exist with an error.
                if (!_points.TryGetValue(bucket, out var stored))
                    _points[bucket] = stored = new List<Point>();
                stored.AddRange(points);
            }
            foreach (var point in points)
                Console.WriteLine($"{bucket}: {point}");
            return 204;
        }

        /// <summary>
        /// Parses one line: measurement[,tag=value...] field=value[,field=value...] [timestamp]
        /// </summary>
        public static Point Parse(string line)
        {
            int i = 0;
            var point = new Point { Measurement = ReadName(line, ref i, ", ") };
            while (Next(line, i) == ',')
            {
                i++;
                string key = ReadName(line, ref i, ",= ");
                Expect(line, ref i, '=');
                point.Tags[key] = ReadName(line, ref i, ",= ");
            }

            Expect(line, ref i, ' ');
            do
            {
                string key = ReadName(line, ref i, ",= ");
                Expect(line, ref i, '=');
                point.Fields[key] = ReadValue(line, ref i);
            }
            while (Next(line, i) == ',' && ++i > 0);

            // A line without a timestamp keeps a null Timestamp here, whereas InfluxDB stamps such
            // a point with the server's time.
            if (i < line.Length)
            {
                Expect(line, ref i, ' ');
                if (!long.TryParse(line.Substring(i), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long timestamp))
                    throw new FormatException("bad timestamp");
                point.Timestamp = timestamp;
            }
            return point;
        }

        private static char Next(string line, int i) => i < line.Length ? line[i] : '\0';

        private static void Expect(string line, ref int i, char expected)
        {
            if (Next(line, i) != expected)
                throw new FormatException($"expected '{expected}' at column {i + 1}");
            i++;
        }

        /// <summary>
        /// Reads a measurement, tag or field name up to an unescaped stop character.
        /// </summary>
        private static string ReadName(string line, ref int i, string stops)
        {
            var sb = new StringBuilder();
            for (; i < line.Length && stops.IndexOf(line[i]) < 0; i++)
            {
                if (line[i] == '\\' && i + 1 < line.Length)
                    i++;
                sb.Append(line[i]);
            }
            if (sb.Length == 0)
                throw new FormatException($"missing name at column {i + 1}");
            return sb.ToString();
        }

        private static object ReadValue(string line, ref int i)
        {
            if (Next(line, i) == '"')
            {
                var sb = new StringBuilder();
                for (i++; i < line.Length && line[i] != '"'; i++)
                {
                    if (line[i] == '\\' && i + 1 < line.Length)
                        i++;
                    sb.Append(line[i]);
                }
                Expect(line, ref i, '"');
                return sb.ToString();
            }

            int start = i;
            while (i < line.Length && line[i] != ',' && line[i] != ' ')
                i++;
            string token = line.Substring(start, i - start);

            // Unsigned integers with a u suffix, which InfluxDB line protocol allows, fall through
            // every branch below and are rejected here as bad field values.
            if (token.EndsWith("i") && long.TryParse(token.Substring(0, token.Length - 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
                return integer;
            if (_booleans.Contains(token))
                return token.StartsWith("t", StringComparison.OrdinalIgnoreCase);
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) &&
                !double.IsNaN(number) && !double.IsInfinity(number))
                return number;
            throw new FormatException($"bad field value '{token}'");
        }
    }
}
