/*
 * Exposes the three parts of one InfluxDB point: tag values are strings, while field values stay
 * as boxed objects.
 */
using System.Collections.Generic;

namespace Tools.CQ.LI.interfaces
{
    /// <summary>
    /// 可上传到 InfluxDB 的指标：测量名、标签与字段
    /// </summary>
    public interface IMetricProvider
    {
        string Measurement { get; }
        IDictionary<string, string> Tags { get; }
        IDictionary<string, object> Fields { get; }
    }
}
