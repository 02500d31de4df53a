/*
 * Negates a boolean in both directions; a non-bool value becomes true toward the view and false on
 * the way back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FotosObjeto.App.Converters;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : false;
}
