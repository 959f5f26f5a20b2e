/*
 * Holds a single version string constant for the Waterline namespace.
 */
namespace Waterline
{
    public static class WaterlineInfo { public const string Version = "0.1.0"; }
}
