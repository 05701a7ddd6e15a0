/*
 * Picks a WPF Style from the resources visible to a bound element. The first multi-binding value
 * is the element whose TryFindResource does the lookup, the second is the style key, and the
 * converter parameter is a fallback key. It returns null when inputs are missing, and ConvertBack
 * is unsupported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    public class StyleNameToResourceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                return null;
            }

            var frameworkElement = values[0] as FrameworkElement;
            if (frameworkElement == null)
            {
                return null;
            }

            var styleName = values[1] as string;
            var fallbackStyleName = parameter != null ? parameter.ToString() : null;

            Style style = null;
            if (!String.IsNullOrWhiteSpace(styleName))
            {
                // A missing key gives null and falls through to the fallback, but a resource that
                // is not a Style makes this cast throw.
                style = (Style)frameworkElement.TryFindResource(styleName);
            }

            if (style == null && !String.IsNullOrWhiteSpace(fallbackStyleName))
            {
                style = (Style)frameworkElement.TryFindResource(fallbackStyleName);
            }

            return style;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
