using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Ro3.Launcher.Services;

// Step header opacity: a step is dimmed until it becomes the active one.
public sealed class StepOpacityConverter : IValueConverter
{
	/// <summary>
	/// Inactive steps are drawn at half opacity.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		=> value is true ? 1d : 0.5;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}

// True when the bound index equals the step number given as ConverterParameter.
public sealed class IndexEqualsConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// The parameter may be a string or a number; one that doesn't parse yields false.
		return value is int index
			&& int.TryParse(System.Convert.ToString(parameter, culture), out var wanted)
			&& index == wanted;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Only a true value writes back; false leaves the source unchanged.
		return value is true && int.TryParse(System.Convert.ToString(parameter, culture), out var index)
			? index
			: Binding.DoNothing;
	}
}

// Numbered-circle + bullet accent — the launcher's existing gold.
public sealed class StepBrushConverter : IValueConverter
{
	private static readonly Brush Active = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
	/// <summary>
	/// White at alpha 0x55 (about a third opaque) for inactive steps.
	/// </summary>
	private static readonly Brush Inactive = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		=> value is true ? Active : Inactive;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
