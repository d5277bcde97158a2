/*
 * Elevation check that always reports success and ignores the arguments.
 */
namespace TalleTia.App.Services;

internal static class ElevationBootstrap
{
    public static bool EnsureElevated(string[] args)
    {
        _ = args;
        return true;
    }
}
