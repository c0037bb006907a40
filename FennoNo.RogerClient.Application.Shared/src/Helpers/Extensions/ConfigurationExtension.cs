/*
 * Reads typed settings from a named section, with fallbacks instead of exceptions. A missing key
 * or a value that does not parse gives false for booleans and -1 for integers.
 */
using Microsoft.Extensions.Configuration;

namespace FennoNo.RogerClient.Application.Shared.Helpers.Extensions;

public static class ConfigurationExtension
{
    public static bool GetBoolValue(this IConfiguration configuration, string section, string key)
    {
        var configurationSection = configuration.GetSection(section);
        // Only text that bool.TryParse accepts as true, in any letter case, yields true; "1" or
        // "yes" give false.
        return configurationSection != null && bool.TryParse(configurationSection[key], out var boolValue) && boolValue;
    }

    public static int GetIntValue(this IConfiguration configuration, string section, string key)
    {
        var configurationSection = configuration.GetSection(section);
        if (configurationSection == null)
        {
            return -1;
        }

        // A stored -1 cannot be told apart from a missing or invalid value.
        if (!int.TryParse(configurationSection[key], out var value))
        {
            return -1;
        }

        return value;
    }
}
