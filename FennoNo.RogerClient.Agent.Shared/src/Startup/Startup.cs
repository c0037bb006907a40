/*
 * Wires up the agent's dependency injection and starts it. ConfigureServices registers logging
 * through the given Serilog logger, along with options, HTTP clients, AutoMapper profiles,
 * localization and data protection with keys kept in a Keys folder under the user app directory.
 * ConfigureContainer adds the Autofac modules and every IService type in this assembly.
 * ConfigureAndProcessLimit runs after the provider is built: it stops a second instance for the
 * same user and then starts the agent startup service, which in turn starts the IPC client.
 */
using System;
using System.IO;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using FennoNo.RogerClient.Agent.Shared.AutoMapper;
using FennoNo.RogerClient.Agent.Shared.RogerClient.Extensions;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Helpers;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Settings;
using FennoNo.RogerClient.IPCClient;
using FennoNo.RogerClient.Startups.Utils.Extensions;
using Serilog;

namespace FennoNo.RogerClient.Agent.Shared.Startup;

public class Startup
{
    public static void ConfigureServices(IServiceCollection services, IConfigurationRoot cfgRoot, Serilog.ILogger sLogger)
    {
        services.AddLogging(builder =>
        {
            // Clearing the default providers leaves Serilog as the only logging output.
            builder.ClearProviders();
            builder.AddSerilog(sLogger);
        });

        services.ConfigureRogerOptions(cfgRoot);

        services.AddHttpClient();
        services.AddRogerHttpClients();
        services.AddOptions();

        // AutoMapper configuration
        services.AddAutoMapper(
            new[]
            {
                typeof(SharedModuleCustomMapperProfile).Assembly,
            });
        // This second call adds the agent profile on top of the profiles found in the shared
        // module's assembly.
        services.AddAutoMapper(cfg =>
        {
            cfg.AddProfile<AgentCustomMapperProfile>();
        });
        services.AddScoped<IConfiguration>(_ => cfgRoot);
        var directoryForKeys = GetDataProtectionKeysDirectoryInfo(AgentOptionsConfiguration.UserAppDirectory);

        var dataProtectionBuilder = services.AddDataProtection();
        dataProtectionBuilder.SetApplicationName(AgentOptionsConfiguration.ApplicationName);

        // When no keys directory is returned, no file location is set and data protection keeps
        // its default key storage.
        if (directoryForKeys != null)
        {
            dataProtectionBuilder.PersistKeysToFileSystem(directoryForKeys);
        }

        // only DPAPI is supported on Windows. https://github.com/dotnet/aspnetcore/issues/29520
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            dataProtectionBuilder.ProtectKeysWithDpapi();
        }

        services.AddLocalization(option => { });
    }

    private static DirectoryInfo GetDataProtectionKeysDirectoryInfo(string userAppDirectory)
    {
        return userAppDirectory.EnsureDirectoryExists(
            "Keys",
            NullLogger.Instance,
            LogEvents.Startup);
    }

    public static void ConfigureContainer(ContainerBuilder builder)
    {
        var assembly = new[] { System.Reflection.Assembly.GetExecutingAssembly() };

        builder.RegisterModule<IpcClientModule>();
        builder.RegisterModule<Application.Shared.ApplicationSharedModule>();

        builder.RegisterModule<AgentSharedModule>();

        // Register all implemented interfaces explicitly
        builder.RegisterAssemblyTypes(assembly)
            .Where(type => typeof(IService).IsAssignableFrom(type))
            .AsImplementedInterfaces()
            .SingleInstance();
    }

    /// <summary>
    /// Logs the startup, exits the process when another instance already runs for the user
    /// (unless a debugger is attached) and starts the agent.
    /// </summary>
    public static void ConfigureAndProcessLimit(IServiceProvider services)
    {
        var logger = services.GetRequiredService<ILogger<Startup>>();
        logger.LogInformation(LogEvents.Startup, "Starting Desktop Client | AppVersion={Version}",
            DesktopClientVersion.Version);

        var processLimiter = services.GetRequiredService<ProcessLimiter>();

        if (!processLimiter.VerifyProcessRunsOncePerUser())
        {
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                // Exit the process if another instance is already running
                SerilogConfiguration.CloseAndFlushLog();
                // Exit code 0 ends a duplicate launch as a normal exit; the log is closed first so
                // the startup entry above reaches the file.
                Environment.Exit(0);
            }
            else
            {
                logger.LogWarning(LogEvents.Startup,
                    "Debugger attached! Bypass exit due to attached debugger.");
            }
        }


        // Reached by the first instance, or by a duplicate while a debugger is attached.
        services.GetRequiredService<IAgentStartupService>().Start();
    }
}
