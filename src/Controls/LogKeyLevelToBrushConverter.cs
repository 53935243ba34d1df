/*
 * Turns a LogKeyLevel from a WPF binding into a new SolidColorBrush. When the converter parameter
 * is exactly "Fg" it returns a dark tone meant for text; otherwise it returns a pale tint of the
 * same hue meant for the row background. A fresh brush is built on every call. ConvertBack returns
 * Binding.DoNothing, so nothing is ever written back to the source.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using Tools.CQ.LI.Service;

namespace Tools.CQ.LI.Controls
{
    /// <summary>
    /// WPF值转换器: 将日志级别转换为可视化画刷
    /// 用于实现日志查看器的条目颜色渲染
    /// </summary>
    /// <remarks>
    /// 设计规范(前景色):
    /// <list type="bullet">
    /// <item><term>Debug</term><description>灰色系 (#757575)</description></item>
    /// <item><term>Info</term><description>蓝色系 (#1565C0)</description></item>
    /// <item><term>Warn</term><description>橙色系 (#E65100)</description></item>
    /// <item><term>Error</term><description>红色系 (#B71C1C)</description></item>
    /// <item><term>Fatal</term><description>紫色系 (#880088)</description></item>
    /// </list>
    /// </remarks>
    public class LogKeyLevelToBrushConverter : IValueConverter
    {
        /// <summary>
        /// 将日志级别转换为画刷
        /// </summary>
        /// <param name="value">日志级别枚举值</param>
        /// <param name="targetType">目标类型(忽略)</param>
        /// <param name="parameter">参数: 传入"Fg"返回前景色, 其他/空返回背景色</param>
        /// <param name="culture">文化信息(忽略)</param>
        /// <returns>对应的WPF画刷对象</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a LogKeyLevel, including null, leaves the target property
            // untouched instead of assigning a brush.
            if (!(value is LogKeyLevel level))
                return Binding.DoNothing;

            // The comparison is ordinal and case-sensitive, so "fg", "FG" or a non-string
            // parameter all select the background palette.
            bool asForeground = parameter is string p && p == "Fg";

            // A value matching none of the five named arms falls to the last arm, which gives
            // black text on a transparent background. Example: Warn with "Fg" gives RGB 230,81,0,
            // and Warn without it gives 255,243,224.
            return level switch
            {
                LogKeyLevel.Debug => asForeground ?
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(117, 117, 117)) :
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),

                LogKeyLevel.Info => asForeground ?
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192)) :
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(227, 242, 253)),

                LogKeyLevel.Warn => asForeground ?
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 81, 0)) :
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 243, 224)),

                LogKeyLevel.Error => asForeground ?
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(183, 28, 28)) :
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 235, 238)),

                LogKeyLevel.Fatal => asForeground ?
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 0, 136)) :
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 228, 236)),

                _ => asForeground ?
                    new SolidColorBrush(System.Windows.Media.Colors.Black) :
                    new SolidColorBrush(System.Windows.Media.Colors.Transparent),
            };
        }

        /// <summary>
        /// 反向转换(未实现)
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }
}
