/*
 * Four test sites; Site1 has value 0 and Site4 value 3.
 */
namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 测试站位
    /// </summary>
    public enum Site
    {
        Site1,
        Site2,
        Site3,
        Site4
    }
}
