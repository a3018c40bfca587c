/*
 * Wraps banner indexes both ways after clamping, with 0 for an empty list: for 3 banners, Next(2)
 * is 0, Previous(0) is 2, and Next(7) clamps to 2 and gives 0.
 */
namespace Ro3.Launcher.Platform;

/// <summary>Index arithmetic of the banner rotation.</summary>
public static class BannerCarousel
{
    public static int ClampIndex(int index, int count) => count <= 0 ? 0 : Math.Clamp(index, 0, count - 1);

    public static int Next(int index, int count) => count <= 0 ? 0 : (ClampIndex(index, count) + 1) % count;

    public static int Previous(int index, int count) => count <= 0 ? 0 : (ClampIndex(index, count) + count - 1) % count;

    public static bool ShowsControls(int count) => count > 1;
}
