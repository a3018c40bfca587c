namespace Ro3.Launcher.Platform;

/// <summary>The player's wording for a shield that did not start.</summary>
public static class AsiaProtectionRefusal
{
    private const string Prefix = "asia_protection_starting:";

    /// <summary>The localized <c>Protection_Starting_&lt;reason&gt;</c>, else <c>Protection_Starting</c>.</summary>
    public static string Describe(string code, Func<string, string> loc)
    {
        string key = "Protection_Starting_" + (code.StartsWith(Prefix, StringComparison.Ordinal) ? code[Prefix.Length..] : code);
        string text = loc(key);
        return text == key ? loc("Protection_Starting") : text;
    }
}
