/*
 * Holds plain data for bin statistics: per-bin counters, percentage, thresholds and alarm flags,
 * the alarm modes, and an event-args type that carries one bin to handlers. No code here compares
 * counts with thresholds.
 */
using System;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 单个 Bin 的统计数据与报警设置
    /// </summary>
    public class BinStatisticsModel
    {
        public int BinNo { get; set; }
        public int Count { get; set; }
        public int ContinuousCount { get; set; }
        public float Percentage { get; set; }
        public BinAlarmModel AlarmModel { get; set; }
        public int TotalCountThreshold { get; set; }
        public float PercentageThreshold { get; set; }
        public int WorkThreshold { get; set; }
        public int ContinuousThreshold { get; set; }

        /// <summary>
        /// 此 Bin 是否开启报警
        /// </summary>
        public bool IsAlarmTriggered { get; set; }

        /// <summary>
        /// 此 Bin 当前是否处于报警显示状态
        /// </summary>
        public bool DisplayAlarm { get; set; }
    }

    /// <summary>
    /// Bin 报警方式
    /// </summary>
    public enum BinAlarmModel
    {
        /// <summary>
        /// None is 0, so it is the AlarmModel of a newly created model.
        /// </summary>
        None,
        CountExceeded,
        PercentageGreaterExceeded,
        PercentageLessExceeded,
        ConsecutiveExceeded
    }

    /// <summary>
    /// Bin 报警事件参数
    /// </summary>
    public class BinAlarmEventArgs : EventArgs
    {
        public BinAlarmEventArgs(BinStatisticsModel bin)
        {
            // The handler receives the same model instance, not a copy, so later changes to the
            // bin are visible through Bin.
            Bin = bin;
        }

        public BinStatisticsModel Bin { get; }
    }
}
