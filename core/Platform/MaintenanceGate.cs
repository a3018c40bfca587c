/*
 * Decides whether a maintenance window covers a given moment, then turns that state and the
 * primary action into Play enablement, Repair availability and an optional button label showing
 * the window's end.
 */
using System.Globalization;
using Ro3.Launcher.Platform.Notices;

namespace Ro3.Launcher.Platform;

public readonly record struct MaintenanceState(bool IsActive);

public readonly record struct MaintenanceGateResult(bool PrimaryEnabled, bool CanRepair, string? LabelOverride);

/// <summary>What a maintenance window holds back: Play and Repair, with the window's end on the button.</summary>
public static class MaintenanceGate
{
    /// <summary>
    /// Start is inclusive and End is exclusive: a 10:00–12:00 window is active at 10:00 but not at
    /// 12:00.
    /// </summary>
    public static MaintenanceState Evaluate(MaintenanceWindow? window, DateTimeOffset now)
        => new(window is not null && window.Start <= now && now < window.End);

    public static MaintenanceGateResult Apply(
        PrimaryActionKind kind, MaintenanceState state, string maintenanceLabel, MaintenanceWindow? window, string windowPattern)
    {
        // Only Play is held; Download or Verify stay enabled. Repair, however, is off for the
        // whole window.
        bool holdsPlay = state.IsActive && kind == PrimaryActionKind.Play;
        return new(
            !holdsPlay,
            !state.IsActive,
            holdsPlay && window is not null
                ? maintenanceLabel + "\n" + string.Format(CultureInfo.CurrentCulture, windowPattern, window.End.ToLocalTime())
                : null);
    }
}
