using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Ro3.Launcher.Services;

/// <summary>Letter-spaces (tracks) uppercase status/caption text: "LEGACY OPEN" → "L E G A C Y   O P E N".</summary>
public sealed class TrackingConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Track(value as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    internal static string? Track(string? text)
    {
        // Strings shorter than two characters have nothing to space out, so null, empty and
        // single-character text pass through unchanged.
        if (string.IsNullOrEmpty(text) || text.Length < 2)
            return text;
        // Spacing out ideographic, Thai or Hangul text would break words and syllables apart, so
        // any string with one such character is returned as authored.
        if (ContainsCjk(text) || ContainsThaiOrHangul(text))
            return text;
        // Joins every character with one space, so an existing space becomes three: "AB C" becomes
        // "A B   C".
        return string.Join(" ", text.ToCharArray());
    }

    internal static bool ContainsThaiOrHangul(string text)
    {
        foreach (char c in text)
        {
            // Ranges checked are Thai, precomposed Hangul syllables, Hangul Jamo and Hangul
            // compatibility Jamo.
            if ((c >= '\u0E00' && c <= '\u0E7F') ||
                (c >= '\uAC00' && c <= '\uD7AF') ||
                (c >= '\u1100' && c <= '\u11FF') ||
                (c >= '\u3130' && c <= '\u318F'))
                return true;
        }

        return false;
    }

    internal static bool ContainsCjk(string text)
    {
        foreach (char c in text)
        {
            // Only the basic CJK block is checked; kana and the extension blocks do not stop
            // tracking.
            if (c >= '\u4E00' && c <= '\u9FFF') // CJK Unified Ideographs
                return true;
        }

        return false;
    }
}

/// <summary>Renders all-uppercase source strings as sentence case ("LEGACY OPEN" → "Legacy open"). Mixed-case strings are untouched.</summary>
public sealed class SentenceCaseConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return ToSentenceCase(value as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    internal static string? ToSentenceCase(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        bool hasUpper = false;
        foreach (char c in text)
        {
            // Any lowercase letter means the author chose the casing, so the string is kept
            // exactly.
            if (char.IsLower(c))
                return text; // already mixed case — keep as authored
            if (char.IsUpper(c))
                hasUpper = true;
        }

        // Strings without cased letters, such as digits or CJK text, have nothing to convert.
        if (!hasUpper)
            return text;

        // All-uppercase → sentence case: "LEGACY OPEN" → "Legacy open".
        string lower = text.ToLower(CultureInfo.InvariantCulture);
        int i = 0;
        // Leading punctuation or digits are skipped so the first letter gets the capital: "1
        // LEVEL" becomes "1 level" with a capital on the "l".
        while (i < lower.Length && !char.IsLetter(lower[i]))
            i++;
        if (i >= lower.Length)
            return lower;
        return lower.Substring(0, i) + char.ToUpper(lower[i], CultureInfo.InvariantCulture) + lower.Substring(i + 1);
    }
}

/// <summary>Sentence-case → tracked uppercase for display ("Visit website" → "V I S I T   W E B S I T E").</summary>
public sealed class UpperTrackingConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? text = value as string;
        if (string.IsNullOrEmpty(text))
            return text;
        // Upper-cases with the invariant culture before tracking, so results do not depend on the
        // user's locale.
        return TrackingConverter.Track(text.ToUpper(CultureInfo.InvariantCulture));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>Resolves an icon key name to a Geometry from the application's resource dictionaries
/// ("Icon_arrowRight" → the arrowRight glyph). Returns null for unknown keys.</summary>
public sealed class IconKeyConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns null rather than throwing when no application is running, which keeps
        // design-time rendering and tests working.
        if (value is not string key || string.IsNullOrEmpty(key) || Application.Current == null)
            return null;
        // A resource under this key that is not a Geometry also yields null.
        return Application.Current.TryFindResource(key) as Geometry;
    }

    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>Parses "#RRGGBB"/"#AARRGGBB" → SolidColorBrush.
///
/// Returns <c>Transparent</c> on a null, empty, or malformed string rather than throwing,
/// so a single bad colour doesn't break binding.</summary>
public sealed class HexBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string s || string.IsNullOrEmpty(s))
            return Brushes.Transparent;

        try
        {
            // ColorConverter also accepts named colours such as "Red", not only hex strings.
            var color = (Color)ColorConverter.ConvertFromString(s);
            var brush = new SolidColorBrush(color);
            // Frozen brushes are read-only and can be shared across threads without copying.
            brush.Freeze();
            return brush;
        }
        catch (FormatException)
        {
            return Brushes.Transparent;
        }
        catch (NotSupportedException)
        {
            return Brushes.Transparent;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>Maps the current language to its short badge code ("PT-BR", "EN-US"); empty for no language.</summary>
public sealed class LanguageToCodeConverter : IValueConverter
{
    /// <summary>
    /// Non-string values and empty strings give an empty badge, never null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not string lang || lang.Length == 0 ? "" : Platform.ShellRegionPolicy.LanguageBadge(lang);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>Vector icon control: a <c>Data</c> geometry with fill and stroke thickness options.</summary>
public sealed class IconGlyph : Control
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(IconGlyph), new PropertyMetadata(null));

    public static readonly DependencyProperty FilledProperty =
        DependencyProperty.Register(nameof(Filled), typeof(bool), typeof(IconGlyph), new PropertyMetadata(false));

    /// <summary>
    /// Default stroke thickness is 1.5 when a template does not set one.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(IconGlyph), new PropertyMetadata(1.5));

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }
}

/// <summary>Brings an already-running launcher window to the front before this instance exits (single-instance).</summary>
internal static class ExistingInstanceFocus
{
    private const int SW_RESTORE = 9;

    internal static void TryFocus(string launcherDirectory, string currentProcessPath)
    {
        try
        {
            var name = Platform.ShellRegionPolicy.LauncherProcessName;
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // The current process matches by name and must be skipped, or it would focus
                    // its own window.
                    if (process.Id == Environment.ProcessId)
                        continue;

                    // An unrelated "RO3Launcher.exe" from another folder isn't us — leave it be.
                    string? path = null;
                    // Reading MainModule can throw for processes owned by another user or with a
                    // different bitness; the path then stays null.
                    try
                    {
                        path = process.MainModule?.FileName;
                    }
                    catch
                    {
                    }

                    // When the path cannot be read, the process is still treated as a match; only
                    // a known path in a different folder rules it out.
                    if (path is not null &&
                        !string.Equals(System.IO.Path.GetDirectoryName(path), launcherDirectory,
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    var hwnd = process.MainWindowHandle;
                    // A process with no main window, for example one hidden to the tray, is
                    // skipped.
                    if (hwnd == IntPtr.Zero)
                        continue;

                    // Restore comes first so a minimized window is un-minimized before being
                    // brought to the front.
                    ShowWindow(hwnd, SW_RESTORE);
                    SetForegroundWindow(hwnd);
                    // Only the first matching window is focused.
                    return;
                }
            }
        }
        catch
        {
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
