/*
 * WPF binding converter that shows an element only when the bound value is the boolean false; null
 * or any non-bool collapses it, and converting back yields true for every non-Visible state.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FotosObjeto.App.Converters;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}
