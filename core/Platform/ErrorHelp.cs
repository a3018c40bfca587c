/*
 * Maps an error code to a help card by matching substrings against an ordered marker table, then
 * lets a string catalogue replace the card's English text. For picks the first marker the code
 * contains, or the unknown card when none matches or the code is null. Localize swaps each field
 * whose key the catalogue returns.
 */
namespace Ro3.Launcher.Platform;

/// <summary>One help card: what went wrong, why, and what to do.</summary>
public sealed record ErrorHelpEntry(string Family, string Title, string Cause, IReadOnlyList<string> Steps);

/// <summary>Help for an engine error code, grouped by family, in English unless the catalogue has it.</summary>
public static class ErrorHelp
{
    /// <summary>
    /// Order matters: launcher_hash_mismatch must come before hash_mismatch, which it contains, or
    /// a launcher failure would show the damaged-files card. asia_ matches every code containing
    /// that text.
    /// </summary>
    private static readonly (string Marker, ErrorHelpEntry Entry)[] Families =
    [
        ("launcher_hash_mismatch", new("launcher", "The launcher update could not be checked",
            "The downloaded launcher did not match the published one.",
            ["Press Retry to download it again.", "If it keeps failing, download the launcher again from the website."])),
        ("release_unreachable", Network),
        ("download_failed", Network),
        ("hash_mismatch", Files),
        ("verify_failed", Files),
        ("game_start_failed", Game),
        ("game_exited", Game),
        ("asia_", new("protection", "Game protection did not start",
            "The protection component the game needs could not be started.",
            ["Close other copies of the game.", "Repair the game files, then press Play again."])),
    ];

    /// <summary>
    /// These properties are expression-bodied, so each read builds a new entry; the table reads
    /// them once when the type initialises.
    /// </summary>
    private static ErrorHelpEntry Network => new("network", "The update server can't be reached",
        "The launcher could not download from the release server.",
        ["Check your internet connection.", "Allow the launcher through your firewall or antivirus.", "Press Retry."]);

    private static ErrorHelpEntry Files => new("files", "Some game files are damaged",
        "A game file does not match the published release.",
        ["Press Repair to download the damaged files again.", "Make sure the disk has free space."]);

    private static ErrorHelpEntry Game => new("game", "The game did not start",
        "The game client stopped before it opened its window.",
        ["Repair the game files.", "Restart your computer and press Play again."]);

    private static readonly ErrorHelpEntry Unknown = new("unknown", "Something went wrong",
        "The launcher hit an error it does not know.",
        ["Press Retry.", "If it keeps happening, restart the launcher."]);

    /// <summary>
    /// With no match, FirstOrDefault gives the default tuple, whose Entry is null, and that falls
    /// through to Unknown.
    /// </summary>
    public static ErrorHelpEntry For(string? error)
        => Families.FirstOrDefault(f => error is not null && error.Contains(f.Marker, StringComparison.Ordinal)).Entry ?? Unknown;

    /// <summary>Takes <c>ErrorHelp_&lt;family&gt;_Title</c>, <c>_Cause</c> and <c>_Step1…</c> where the catalogue has them.</summary>
    public static ErrorHelpEntry Localize(ErrorHelpEntry entry, Func<string, string?> lookup)
    {
        // Steps are keyed from 1, so the first step is ErrorHelp_network_Step1. A missing key
        // keeps the English text, and the number of steps never changes.
        string prefix = "ErrorHelp_" + entry.Family + "_";
        return entry with
        {
            Title = lookup(prefix + "Title") ?? entry.Title,
            Cause = lookup(prefix + "Cause") ?? entry.Cause,
            Steps = entry.Steps.Select((step, i) => lookup(prefix + "Step" + (i + 1)) ?? step).ToList(),
        };
    }
}
