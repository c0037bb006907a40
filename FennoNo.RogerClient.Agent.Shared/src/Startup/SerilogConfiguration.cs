/*
 * Builds the agent's Serilog logger and closes it once at shutdown. CreateLogger picks a per-user
 * log folder by platform and creates it if missing. It then combines settings from configuration
 * with a console sink and an asynchronous rolling file sink that share one output template.
 * CloseAndFlushLog flushes the global Serilog logger.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Configuration;
using FennoNo.RogerClient.Startups.Utils.Mac.SystemApi;
using Serilog;
using Serilog.Sinks.File;

namespace FennoNo.RogerClient.Agent.Shared.Startup;

public static class SerilogConfiguration
{
    private static readonly object _lock = new object();
    /// <summary>
    /// Set under the lock, so only the first CloseAndFlushLog call closes the log and later calls
    /// return at once.
    /// </summary>
    private static bool _isLogClosed;

    /// <summary>
    /// Logs go under the user's local data folder on Windows or the user data folder on macOS and
    /// Linux, in Brand/ApplicationName/Logs; any other platform throws before a logger exists.
    /// </summary>
    public static ILogger CreateLogger(IConfiguration configuration)
    {
        var generalSection = configuration.GetSection("General");

        var folderRoot = string.Empty;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            folderRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                generalSection["Brand"], generalSection["ApplicationName"], "Logs");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            folderRoot = Path.Combine(Utils.GetUserDataFolder(), generalSection["Brand"],
                generalSection["ApplicationName"], "Logs");
        }
        else
        {
            throw new NotImplementedException();
        }

        var logFile = Path.Combine(folderRoot, "agent.log");

        if (!Directory.Exists(folderRoot))
        {
            Directory.CreateDirectory(folderRoot);
        }

        return new LoggerConfiguration()
            .ReadFrom.Configuration(configuration)
            .WriteTo.Console(outputTemplate: "[{Timestamp} {ThreadId}] [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Async(o =>
            {
                // Writes go through a background queue; the file rolls at 5,000,000 bytes and two
                // files are kept, so disk use stays near 10 MB.
                o.File(path: logFile,
                    outputTemplate: "[{Timestamp} {ThreadId}] [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 5000000,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 2
                );
            })
            .Enrich.FromLogContext()
            .Enrich.WithThreadId()
            .CreateLogger();
    }

    public static void CloseAndFlushLog()
    {
        lock (_lock)
        {
            if (_isLogClosed)
            {
                return;
            }

            _isLogClosed = true;
        }

        // Closing happens outside the lock, so a second caller does not wait for the flush.
        Log.CloseAndFlush();

        // Pauses 300 ms before returning, which in ConfigureAndProcessLimit comes just before
        // Environment.Exit.
        Thread.Sleep(300);
    }
}
