/*
 * Shows an element for a positive int or a non-empty string. It collapses the element for
 * everything else: null, zero, negative counts, empty strings and any other type. Converting back
 * leaves the source untouched.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Tools.CQ.LI.Controls
{
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // 整型比较(用于计数类属性)
            if (value is int n)
                return n > 0 ? Visibility.Visible : Visibility.Collapsed;

            // 字符串非空判断
            return string.IsNullOrEmpty(value as string)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
