/*
 * Inverse of the not-null converter: shows an element only when the value is null or a
 * whitespace-only string, and collapses it for anything else.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FotosObjeto.App.Converters;

public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-string objects never count as empty, whatever their contents.
        var vacio = value is null || (value is string s && string.IsNullOrWhiteSpace(s));
        return vacio ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
