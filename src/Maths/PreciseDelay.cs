/*
 * Blocks the calling thread for a whole number of milliseconds, measured against a millisecond
 * clock derived from Stopwatch ticks. Four waiting strategies trade CPU use against precision.
 * Each entry point checks the request against the shared, writable MaxMilliseconds, computes an
 * end timestamp from GetTimestamp, and loops until the clock reaches it. SpinWait spins in batches
 * with periodic clock checks, and BusyWait only spins. AdaptiveDelay sleeps or yields while far
 * from the end and spins near it. SpinWaitWithCancellation spins while polling a
 * CancellationToken.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Tools.CQ.LI.Maths
{
    /// <summary>
    /// 精准延时类，提供高精度的延时功能
    /// 利用Stopwatch类和SpinWait类实现精准延时，适用于对延时精度要求较高的场景
    /// </summary>
    public static class PreciseDelay
    {
        /// <summary>
        /// 延时最大允许值，单位毫秒
        /// </summary>
        public static int MaxMilliseconds = 10000;

        /// <summary>
        /// 获取当前系统的高精度时间戳
        /// </summary>
        /// <returns>时间戳，以毫秒为单位</returns>
        [DebuggerStepThrough]
        public static long GetTimestamp()
        {
            // 计算精确时间戳（毫秒）
            return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }
        /// <summary>
        /// 执行高精度延时操作
        /// </summary>
        /// <param name="milliseconds">延时毫秒数（1-MaxMilliseconds）</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// 当 milliseconds 超出 1-MaxMilliseconds 范围时抛出
        /// </exception>
        [DebuggerStepThrough]
        public static void SpinWait(int milliseconds)
        {
            // MaxMilliseconds is read at call time, so assigning the public field changes the
            // limit for all later calls. Zero and negative requests throw instead of returning at
            // once.
            if (milliseconds < 1 || milliseconds > MaxMilliseconds)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds),
                    "延时时间必须在1-MaxMilliseconds毫秒之间");
            }

            var start = GetTimestamp();
            // GetTimestamp truncates to whole milliseconds, so the real wait can be up to one
            // millisecond shorter than requested. A start at 100.9 ms reads as 100, so a 1 ms
            // delay ends when the clock reads 101, only about 0.1 ms later.
            var end = start + milliseconds;

            // 优化小延时场景,不需延时直接退出
            if (end <= start) return;

            // 根据延时长度动态调整自旋次数
            var spinCount = CalculateSpinCount(milliseconds);

            // 优化自旋效率
            while (true)
            {
                for (int i = 0; i < spinCount; i++)
                {
                    Thread.SpinWait(50);
                    // The clock is read only when i is a multiple of 256. With a spin count of
                    // 1000 that is four checks per batch (i = 0, 256, 512, 768), with 500 it is
                    // two, and with 100 it is one.
                    if ((i & 0xFF) != 0) continue;
                    var now = GetTimestamp();
                    if (now >= end)
                        return;
                }
                // Reading the clock again after the batch catches a deadline that passed during
                // the unchecked tail of the batch, before another batch starts.
                var currentTime = GetTimestamp();
                var remaining = end - currentTime;

                if (remaining <= 0)
                    return;

                // 长剩余时间让出CPU时间片
                if (remaining > 2)
                {
                    // Thread.Yield only hands the slice to another thread that is ready on the
                    // same processor, and returns at once if there is none. Within the last two
                    // milliseconds the loop spins without yielding.
                    Thread.Yield();
                }
            }
        }

        /// <summary>
        /// 根据延时长度计算最佳自旋次数
        /// </summary>
        /// <param name="milliseconds">目标延时毫秒数</param>
        /// <returns>建议的自旋循环次数</returns>
        [DebuggerStepThrough]
        private static int CalculateSpinCount(int milliseconds)
        {
            // 短延时(1-10ms)使用更多自旋次数
            if (milliseconds <= 10) return 1000;

            // 中等延时(11-100ms)使用中等自旋次数
            if (milliseconds <= 100) return 500;

            // 长延时(>100ms)使用较少自旋次数
            return 100;
        }

        /// <summary>
        /// 纯忙等待实现（用于极高精度场景）
        /// </summary>
        /// <param name="milliseconds">延时毫秒数（1-MaxMilliseconds）</param>
        [DebuggerStepThrough]
        public static void BusyWait(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > MaxMilliseconds)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds),
                    "延时时间必须在1-MaxMilliseconds毫秒之间");
            }

            // Uses the same truncated-millisecond deadline as SpinWait, but the loop never gives
            // up its time slice, so it occupies a core for the whole delay.
            long start = GetTimestamp();
            long end = start + milliseconds;

            // 纯忙等待循环
            while (GetTimestamp() < end)
            {
                // 使用PAUSE指令降低功耗
                Thread.SpinWait(100);

                // 内存屏障防止编译器优化
                Thread.MemoryBarrier();
            }
        }

        /// <summary>
        /// 自适应延时实现（根据延时长度自动选择等待策略）
        /// </summary>
        /// <param name="milliseconds">延时毫秒数（1-MaxMilliseconds）</param>
        [DebuggerStepThrough]
        public static void AdaptiveDelay(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > MaxMilliseconds)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds),
                    "延时时间必须在1-MaxMilliseconds毫秒之间");
            }

            // Example of the phases below on a multi-core machine: a 30 ms delay sleeps until
            // about 20 ms remain, yields down to 5 ms, then spins to the end.
            long start = GetTimestamp();
            long end = start + milliseconds;

            // 根据CPU核心数和延时长度选择策略
            var useSleep = Environment.ProcessorCount == 1;

            while (true)
            {
                long now = GetTimestamp();
                if (now >= end) break;

                long remaining = end - now;

                // 分阶段等待策略
                if (remaining > 5)
                {
                    // 长剩余时间：释放CPU
                    if (useSleep || remaining > 20)
                    {
                        // A Thread.Sleep(1) can last longer than a millisecond, depending on the
                        // system timer resolution. It is therefore used only while more than 20 ms
                        // remain, or on a single-processor machine, where spinning would keep
                        // other threads from running.
                        Thread.Sleep(1);
                    }
                    else
                    {
                        Thread.Yield();
                    }
                }
                else
                {
                    // 短剩余时间：精确等待
                    Thread.SpinWait(100);
                }
            }
        }

        /// <summary>
        /// 带取消机制的高精度延时
        /// </summary>
        /// <param name="milliseconds">延时毫秒数（1-MaxMilliseconds）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>true表示完成延时，false表示被取消</returns>
        [DebuggerStepThrough]
        public static bool SpinWaitWithCancellation(int milliseconds,
            CancellationToken cancellationToken)
        {
            // The token is polled once per loop pass, before the clock is read. A cancellation is
            // therefore noticed within one spin and reported as false rather than as an exception.
            if (milliseconds < 1 || milliseconds > MaxMilliseconds)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds),
                    "延时时间必须在1-MaxMilliseconds毫秒之间");
            }

            long start = GetTimestamp();
            long end = start + milliseconds;

            while (true)
            {
                // 检查取消请求
                if (cancellationToken.IsCancellationRequested)
                    return false;

                long now = GetTimestamp();
                if (now >= end) break;

                long remaining = end - now;

                // 根据剩余时间调整
                if (remaining > 2)
                {
                    Thread.SpinWait(100);
                }
                else
                {
                    // Shorter spins near the deadline put the last clock readings closer together,
                    // which reduces how far the wait runs past the end timestamp.
                    Thread.SpinWait(10);
                }
            }
            return true;
        }
    }
}
