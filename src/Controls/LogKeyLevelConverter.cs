/*
 * Maps any enum value onto LogKeyLevel by matching its name case-insensitively, and returns the
 * given default (Debug unless supplied) when no level has that name.
 */
using System;
using Tools.CQ.LI.Service;

namespace Tools.CQ.LI.Controls
{
    public static class LogKeyLevelConverter
    {
        public static LogKeyLevel Convert(this Enum source,
            LogKeyLevel defaultLevel = LogKeyLevel.Debug)
        {
            return Enum.TryParse(source.ToString(), true, out LogKeyLevel level)
                ? level
                : defaultLevel;
        }
    }
}
