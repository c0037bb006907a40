using Microsoft.Extensions.Configuration;

namespace FennoNo.RogerClient.Application.Shared.Helpers.Extensions;

public static class ConfigurationExtension
{
    public static bool GetBoolValue(this IConfiguration configuration, string section, string key)
    {
        var appInfoOptions = configuration.GetSection(section);
        return appInfoOptions != null && bool.TryParse(appInfoOptions[key], out var boolValue) && boolValue;
    }

    public static int GetIntValue(this IConfiguration configuration, string section, string key)
    {
        var applicationInfoOptions = configuration.GetSection(section);
        if (applicationInfoOptions == null)
        {
            return -1;
        }

        var isSet = int.TryParse(applicationInfoOptions[key], out var valueToParse);
        if (!isSet)
        {
            return -1;
        }

        return valueToParse;
    }
}
