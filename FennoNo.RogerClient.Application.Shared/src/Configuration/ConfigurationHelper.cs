/*
 * Builds the client configuration and picks the client's region. CreateConfiguration finds the
 * directory holding oem.ini, then layers three optional JSON files and the required oem.ini from
 * that directory. GetRegionItemForClient needs an IConfiguration and an IRegionProvider registered
 * in the service provider, and reads the region id from the resulting configuration.
 */
using System;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using FennoNo.RogerClient.Application.Shared.Helpers;

namespace FennoNo.RogerClient.Application.Shared.Configuration;

public static class ConfigurationHelper
{
    public static RegionItem GetRegionItemForClient(IServiceProvider serviceProvider)
    {
        var configuration = serviceProvider.GetRequiredService<IConfiguration>();
        var regionProvider = serviceProvider.GetRequiredService<IRegionProvider>();
        // The key may be missing, and then a null id goes to the provider; otherwise it is
        // lowercased first, so "EU" and "eu" ask for the same region.
        var regionId = configuration.GetSection("General")["RegionId"]?.ToLowerInvariant();

        return regionProvider.GetRegionItem(regionId);
    }

    public static IConfigurationRoot CreateConfiguration(string workDir, Assembly devUserSecretsAssembly, string environmentName)
    {
        // If none of the three files exists, this still returns the directory of the ..\Agent
        // candidate, and Build then fails there because oem.ini is required.
        var path = IniFileHelper.GetDirectoryOfExistsOemIni(workDir, @"..\Agent\oem.ini", @"..\Service\oem.ini", ".\\oem.ini");
        // Later sources override earlier ones for the same key, so oem.ini values win over any
        // appsettings file.
        var builder =
            new ConfigurationBuilder()
                .SetBasePath(path)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile("appsettings.agent.json", optional: true, reloadOnChange: true)
                .AddJsonFile("appsettings.service.json", optional: true, reloadOnChange: true)
                .AddIniFile("oem.ini", optional: false, reloadOnChange: true);

        // reloadOnChange makes the built root watch these files and pick up edits while the
        // process runs.
        return builder.Build();
    }
}
