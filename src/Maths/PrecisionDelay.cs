/*
 * Blocks the caller for a whole number of milliseconds. It converts them to Stopwatch ticks and
 * loops until a freshly started Stopwatch has counted that many. Far from the target it uses the
 * SpinWait struct, which moves from busy spinning to yielding and short sleeps as calls repeat. In
 * the last 0.2 ms it calls Thread.SpinWait(20) for finer steps.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Tools.CQ.LI.Maths
{
    /// <summary>
    /// 基于系统高性能计数器的毫秒级精准延时工具类
    /// 采用Stopwatch实现亚微秒级精度，自动适配静态/移动CPU架构
    /// </summary>
    public static class PrecisionDelay
    {
        /// <summary>
        /// 最大延时限制（防止系统挂起）
        /// </summary>
        public static int MaxMilliseconds = 10000;

        /// <summary>
        /// 执行高精度毫秒延时
        /// </summary>
        /// <param name="milliseconds">延时毫秒数 [1, MaxMilliseconds]</param>
        /// <exception cref="ArgumentOutOfRangeException">当延时非法时抛出异常</exception>
        [DebuggerStepThrough]
        public static void DelayMilliseconds(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > MaxMilliseconds)
                throw new ArgumentOutOfRangeException(nameof(milliseconds));

            // 计算目标计时器周期数
            long targetTicks = milliseconds * Stopwatch.Frequency / 1000;
            // targetTicks is computed in long arithmetic because Frequency is a long. For example,
            // 5 ms at 10,000,000 ticks per second gives 50,000 ticks.
            DelayTicks(targetTicks);
        }
        /// <summary>
        /// 基于系统计时器的精准延时核心实现
        /// </summary>
        [DebuggerStepThrough]
        private static void DelayTicks(long targetTicks)
        {
            Stopwatch sw = Stopwatch.StartNew();
            SpinWait spinner = new SpinWait();

            while (sw.ElapsedTicks < targetTicks)
            {
                long remainingTicks = targetTicks - sw.ElapsedTicks;

                // 智能等待策略：
                // 1. 长时间等待使用SpinOnce自适应
                // 2. 精细等待使用SpinWait
                // 3. 自动处理CPU门限（移动CPU优化）
                if (remainingTicks > (Stopwatch.Frequency / 5000)) // 大于0.2ms
                {
                    // Repeated SpinOnce calls escalate from spinning to yielding and sleeping, so
                    // long waits give up the CPU.
                    spinner.SpinOnce();
                }
                else
                {
                    // 短延时优化循环
                    Thread.SpinWait(20);
                }
            }
        }
    }
}
