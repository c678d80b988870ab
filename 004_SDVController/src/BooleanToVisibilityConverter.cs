using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

/// <summary>
/// Converts true to <see cref="Visibility.Visible" /> and false to <see cref="Visibility.Collapsed" />.
/// </summary>
public class BooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Converts true to <see cref="Visibility.Visible" /> and false to <see cref="Visibility.Collapsed" />.
    /// </summary>
    /// <param name="value">true to convert to <see cref="Visibility.Visible" /> and false to
    /// <see cref="Visibility.Collapsed" />.</param>
    /// <param name="targetType">Type to convert to.</param>
    /// <param name="parameter">The parameter is not used. </param>
    /// <param name="culture">The culture is not used. </param>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed bool is mapped; the visible and collapsed values are the only two this
        // method produces.
        if (value is bool)
            return ((bool)value) ? Visibility.Visible : Visibility.Collapsed;
        // Any non-bool value, including null, is handed back unchanged rather than converted, so a
        // bad binding shows the raw value instead of throwing.
        return value;
    }

    /// <summary>
    /// Unimplemented.
    /// </summary>
    /// <param name="value">Unused.</param>
    /// <param name="targetType">Unused.</param>
    /// <param name="parameter">Unused.</param>
    /// <param name="culture">Unused.</param>
    /// <returns>Unused.</returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Binding this converter two-way makes WPF call this and throw; use it only on one-way
        // bindings.
        throw new NotImplementedException();
    }
}
