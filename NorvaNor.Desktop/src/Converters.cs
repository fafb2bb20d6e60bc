/*
 * Binding converters: one shows an element only for a non-null, non-empty value, and two invert a
 * boolean, either into visibility or into a bool.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NorvaNor.Desktop;

public sealed class NotEmptyToVisibility : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Only null and the empty string collapse; whitespace, zero or false still count as
        // present.
        if (value != null && !(value is string s && s.Length == 0))
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
    {
        throw new NotSupportedException();
    }
}

public sealed class InverseBoolToVisibility : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Anything other than a boxed true, null included, yields Visible.
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
    {
        throw new NotSupportedException();
    }
}

public sealed class InverseBool : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        return !(value is true);
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
    {
        // Inverting back as well lets two-way bindings write the negation to the source.
        return !(value is true);
    }
}
