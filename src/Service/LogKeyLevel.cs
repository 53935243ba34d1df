/*
 * Declares five log severity levels, from Debug up to Fatal.
 */
namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogKeyLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
