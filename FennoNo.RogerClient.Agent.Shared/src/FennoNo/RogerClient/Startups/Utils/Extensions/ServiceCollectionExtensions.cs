using FennoNo.RogerClient.Agent.Shared.Startup;
using FennoNo.RogerClient.Application.Shared.Authorization.Google;
using FennoNo.RogerClient.Application.Shared.Authorization.Microsoft;
using FennoNo.RogerClient.Application.Shared.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FennoNo.RogerClient.Startups.Utils.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Binds each options class to its section, named after the class without "Options"
    /// (GeneralOptions and StorageOptions share "General"); options follow reloads of the
    /// configuration. The user's folder defaults to the agent's folder in the user data folder.
    /// </summary>
    public static IServiceCollection ConfigureRogerOptions(this IServiceCollection services, IConfigurationRoot configuration)
    {
        services.Configure<GeneralOptions>(configuration.GetSection("General"));
        services.Configure<StorageOptions>(configuration.GetSection(StorageOptions.Section));
        services.PostConfigure<StorageOptions>(options => options.UserApplicationFolder ??= AgentOptionsConfiguration.UserAppDirectory);
        services.Configure<RogerInstallationOptions>(configuration.GetSection("RogerInstallation"));
        services.Configure<QrCodeOptions>(configuration.GetSection("QrCode"));
        services.Configure<GoogleAuthenticationOptions>(configuration.GetSection("GoogleAuthentication"));
        services.Configure<MicrosoftAuthenticationOptions>(configuration.GetSection("MicrosoftAuthentication"));
        return services;
    }
}
