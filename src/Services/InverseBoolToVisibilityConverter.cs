/*
 * Mirrors the plain converter: a boxed true collapses the element, while false, null or any
 * non-boolean value shows it; converting back is unsupported and throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ro3.Launcher.Services;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
	// True -> Collapsed, False -> Visible.
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var isVisible = value is true;
		return isVisible ? Visibility.Collapsed : Visibility.Visible;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
