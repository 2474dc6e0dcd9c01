/*
 * Reads the "mode" and "window" configuration keys as flags, using exact, case-sensitive string
 * matches; a missing key reads as null and gives false.
 */
using Microsoft.Extensions.Configuration;

namespace ixvoTra.Sync.UI.Extensions;

public static class ConfigurationExtensions
{
    public static bool IsClientMode(this IConfiguration configuration)
    {
        var modeString = configuration.GetValue<string>("mode");

        return modeString == "client";
    }

    public static bool IsMinimizedWindow(this IConfiguration configuration)
    {
        var windowString = configuration.GetValue<string>("window");

        return windowString == "hidden";
    }
}
