/*
 * Runs every delay routine through one theory: a 30 ms wait must last at least 29 ms, and 0 or one
 * past PreciseDelay.MaxMilliseconds must throw ArgumentOutOfRangeException. A separate test checks
 * that the cancellable spin wait returns false on a cancelled token.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Tools.CQ.LI.Maths;
using Xunit;

namespace Tools.CQ.LI.Tests
{
    public class DelayTests
    {
        public static TheoryData<Action<int>> PreciseDelays => new TheoryData<Action<int>>
        {
            PreciseDelay.SpinWait,
            PreciseDelay.BusyWait,
            PreciseDelay.AdaptiveDelay,
            ms => Assert.True(PreciseDelay.SpinWaitWithCancellation(ms, CancellationToken.None)),
            PrecisionDelay.DelayMilliseconds,
        };

        [Theory]
        [MemberData(nameof(PreciseDelays))]
        public void DelayWaitsAtLeastTheTimeAskedAndRejectsOutOfRange(Action<int> delay)
        {
            var watch = Stopwatch.StartNew();
            delay(30);
            // PreciseDelay 以截断的毫秒计时，最多可能提前 1 ms 返回
            Assert.True(watch.Elapsed.TotalMilliseconds >= 29, $"{watch.Elapsed.TotalMilliseconds} ms");

            Assert.Throws<ArgumentOutOfRangeException>(() => delay(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => delay(PreciseDelay.MaxMilliseconds + 1));
        }

        [Fact]
        public void CancelledDelayReturnsFalse()
        {
            // The token is created already cancelled, so the 5000 ms wait is not expected to run
            // its full length.
            Assert.False(PreciseDelay.SpinWaitWithCancellation(5000, new CancellationToken(true)));
        }
    }
}
