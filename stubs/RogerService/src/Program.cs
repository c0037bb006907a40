// Stand-in for the local background service of the product (not part of this code): start-up —
// settings, folders, log file, IPC server, services.ini, spool-folder watcher, stdin commands.
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.IpcApi;
using FennoNo.RogerClient.Application.Shared.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RogerService;

internal static class Program
{
    private const string PlistPath = "/Library/Preferences/cz.fennono.mrc.plist";
    private static bool _plistRead;

    private static int Main()
    {
        IConfiguration config;
        try
        {
            config = LoadConfiguration();
        }
        catch (Exception ex) when (ex is IOException or FormatException or InvalidDataException or InvalidCastException or PropertyListFormatException)
        {
            Console.Error.WriteLine($"service: error cannot read the settings: {ex.Message}");
            return 2;
        }
        var services = new ServiceCollection()
            .AddLogging(b => b.ClearProviders().AddProvider(new ServiceLoggerProvider()).SetMinimumLevel(LogLevel.Information))
            .AddSingleton<IAppDistribution, ServiceDistribution>()
            .AddScoped<IpcPortProvider>();
        services.Configure<StorageOptions>(config.GetSection(StorageOptions.Section));
        // Relative folders are relative to the working directory, as for the agent.
        services.PostConfigure<StorageOptions>(o =>
        {
            if (o.DataApplicationFolder != null) o.DataApplicationFolder = Path.GetFullPath(o.DataApplicationFolder);
            if (o.JobsDir != null) o.JobsDir = Path.GetFullPath(o.JobsDir);
        });
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<StorageOptions>>().Value;
        if (string.IsNullOrEmpty(storage.DataApplicationFolder) || string.IsNullOrEmpty(storage.JobsDir))
        {
            Console.Error.WriteLine("service: error General:DataApplicationFolder and General:JobsDir must be set " +
                                    $"(Contents/Resources/appsettings.json in {Environment.CurrentDirectory} or {PlistPath})");
            return 2;
        }

        Directory.CreateDirectory(storage.DataApplicationFolder);
        Log.OpenFile(Path.Combine(storage.DataApplicationLogFolder, "service.log"));
        Log.Info($"service starting in {Environment.CurrentDirectory}, data folder {storage.DataApplicationFolder}, jobs folder {storage.JobsDir}, " +
                 (_plistRead ? $"settings from appsettings.json and {PlistPath}" : "settings from appsettings.json (no plist)"));

        var state = new ServiceState(storage.DataApplicationFolder);
        using var server = new IpcServer(state);
        server.Start();
        scope.ServiceProvider.GetRequiredService<IpcPortProvider>().UpdatePort(server.Port);
        Log.Info($"listening on 127.0.0.1:{server.Port}, port written to {Path.Combine(storage.DataApplicationFolder, "services.ini")}");

        using var watcher = new JobFolderWatcher(storage.JobsDir, state, server);
        watcher.Start();

        var stop = new ManualResetEventSlim();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        var commands = new ConsoleCommands(state, server);
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line) commands.Execute(line);
            Log.Info("standard input closed; running until stopped");
        }) { IsBackground = true, Name = "stdin" }.Start();

        stop.Wait();
        Log.Info("service stopping");
        return 0;
    }

    /// <summary>
    /// Contents/Resources/appsettings.json (optional) then the preferences plist if present, whose
    /// top-level dictionaries are flattened one level ("General" / "X" -> "General:X"), as the agent does.
    /// </summary>
    private static IConfiguration LoadConfiguration()
    {
        var builder = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("Contents/Resources/appsettings.json", optional: true, reloadOnChange: false);
        if (File.Exists(PlistPath))
        {
            if (PropertyListParser.Parse(PlistPath) is not NSDictionary root)
                throw new InvalidDataException($"{PlistPath}: the root is not a dictionary");
            var data = new Dictionary<string, string>();
            foreach (var (key, value) in root)
            {
                if (value is NSDictionary nested)
                    foreach (var (nestedKey, nestedValue) in nested) data[key + ":" + nestedKey] = nestedValue.ToString();
                else
                    data[key] = value.ToString();
            }
            builder.AddInMemoryCollection(data);
            _plistRead = true;
        }
        return builder.Build();
    }

    /// <summary>Tells the shared code (IpcPortProvider) that this is the service side.</summary>
    private sealed class ServiceDistribution : IAppDistribution
    {
        public bool IsService => true;
        public bool IsAgent => false;
    }
}
