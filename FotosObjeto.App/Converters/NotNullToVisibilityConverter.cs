/*
 * Shows an element when the bound value has content. Null or a whitespace-only string collapses
 * it, and any other object, even an empty collection, makes it visible; ConvertBack throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FotosObjeto.App.Converters;

public sealed class NotNullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is null || (value is string s && string.IsNullOrWhiteSpace(s))
            ? Visibility.Collapsed
            : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
