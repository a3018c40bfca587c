/*
 * Converts a bound value to Visibility for XAML bindings: only a boxed true gives Visible; false,
 * null or any other value gives Collapsed, and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ro3.Launcher.Services;

public sealed class BoolToVisibilityConverter : IValueConverter
{
	// True -> Visible, anything else -> Collapsed.
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var isVisible = value is true;
		return isVisible ? Visibility.Visible : Visibility.Collapsed;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
