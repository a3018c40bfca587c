/*
 * Swaps the DisplayFont and BodyFont resources when the language changes. The first call to Apply
 * saves the font families it finds in the passed dictionary as the defaults. Later calls either
 * put those defaults back, or build composite families that insert the language's script font
 * right after the first family in each chain.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Ro3.Launcher.Platform;

namespace Ro3.Launcher.Services;

/// <summary>
/// Languages that need a script-specific fallback font get it inserted into DisplayFont and
/// BodyFont; all other languages restore the shipped default chains.
/// </summary>
internal static class LanguageFonts
{
    private static FontFamily? _defaultDisplay;
    private static FontFamily? _defaultBody;

    public static void Apply(ResourceDictionary resources, string languageCode)
    {
        // The defaults are captured once and reused later. The dictionary may already hold a
        // composite by then, and rereading it would stack a second script font onto the chain.
        if (_defaultDisplay == null)
        {
            // DisplayFont/BodyFont are FontFamily-typed resources — direct indexer reads.
            _defaultDisplay = (FontFamily)resources["DisplayFont"];
            _defaultBody = (FontFamily)resources["BodyFont"];
        }

        string? script = ShellRegionPolicy.FontFallbackForLanguageCode(languageCode);
        if (script == null)
        {
            resources["DisplayFont"] = _defaultDisplay;
            resources["BodyFont"] = _defaultBody;
        }
        else
        {
            resources["DisplayFont"] = WithScriptFont(_defaultDisplay, script);
            resources["BodyFont"] = WithScriptFont(_defaultBody, script);
        }
    }

    private static FontFamily WithScriptFont(FontFamily family, string scriptFont)
    {
        string source = family.Source;
        // For example, "A, B" with script font S becomes "A, S, B", and a single "A" becomes "A,
        // S". The tail taken from the comma keeps its leading ", ".
        int comma = source.IndexOf(',');
        string composite = comma < 0
            ? source + ", " + scriptFont
            : source.Substring(0, comma) + ", " + scriptFont + source.Substring(comma);

        // Keeping the BaseUri lets relative font references in the source still resolve.
        return family.BaseUri != null
            ? new FontFamily(family.BaseUri, composite)
            : new FontFamily(composite);
    }
}
