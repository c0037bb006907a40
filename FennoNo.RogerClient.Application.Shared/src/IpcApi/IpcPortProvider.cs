/*
 * Keeps the IPC port and an application id in services.ini, under section [Services] with keys
 * ipc.port and app.id, inside the data application folder. UpdatePort reads or recreates the file,
 * sets the port, makes sure an id exists, and writes the file back with retries; access denied
 * ends the process. GetPort and GetAppId read the file with retries, and AppId caches the first id
 * it sees. A separate lock-guarded routine gets or sets a Windows registry GUID under HKLM.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Helpers;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Services;
using Polly;

namespace FennoNo.RogerClient.Application.Shared.IpcApi
{
    public partial class IpcPortProvider : IDesktopClientAppIdProvider
    {
        /// <summary>
        /// Fixed at construction from StorageOptions.DataApplicationFolder; every read and write
        /// uses this one path.
        /// </summary>
        private readonly string _serviceIniFilePath;
        private readonly ILogger<IpcPortProvider> _logger;
        /// <summary>
        /// Null until AppId is first read; after that the cached value is returned and later file
        /// changes are not seen.
        /// </summary>
        private Guid? _appId;

        public Guid AppId => _appId ??= GetAppId();

        private const string RegistryPath = @"SOFTWARE\FennoNo Roger Client";
        private const string RegistryValueName = "AppGUID";

        public IpcPortProvider(
            ILogger<IpcPortProvider> logger, 
            IOptionsSnapshot<StorageOptions> options,
            IAppDistribution appDistribution)
        {
            _logger = logger;
            _serviceIniFilePath = GetProductionEnv(options.Value);
        }

        private string GetProductionEnv(StorageOptions options)
        {
            return Path.Combine(options.DataApplicationFolder, @"services.ini");
        }

        /// <summary>
        /// Walks three levels up from the current directory and accepts only an agent or client
        /// repository name there. Example: current /src/FennoNo.RogerClient.Agent/Dev/Agent/bin
        /// gives /src/FennoNo.RogerClient/Dev/Agent/service.debug.ini. Any other name gives null.
        /// </summary>
        private string GetDebugEnv()
        {
            var agentGitRepository = Directory.GetParent(Environment.CurrentDirectory);
            var devCompDirectory = agentGitRepository.Parent;
            var prodOrDevDir = devCompDirectory.Parent;

            string nameRepo = prodOrDevDir.Name;
            if (!string.Equals(nameRepo, "FennoNo.RogerClient.Agent", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(nameRepo, "FennoNo.RogerClient", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            nameRepo = "FennoNo.RogerClient";

            return Path.Combine(prodOrDevDir.Parent.FullName, nameRepo, devCompDirectory.Name, agentGitRepository.Name, "service.debug.ini");
        }

        /// <summary>
        /// Static, so registry access in GetOrCreateUpdateGuid is serialized across all instances,
        /// not just within one.
        /// </summary>
        private static readonly object lockObj = new object();
        public void UpdatePort(int port)
        {
            var path = _serviceIniFilePath;
            _logger.LogInformation(LogEvents.AppIni, "Storing IPC port & AppId... | File={File}, Port={Port}", path, port);
            
            var iniParser = new FileIniDataParser();
            IniData data = IniFileHelper.TryReadIfNotDeleteAndCreateNew(iniParser, path, _logger, LogEvents.AppIni);
            
            // Overwrites any port already in the section; the rest of the data read from the file
            // is kept.
            data["Services"]["ipc.port"] = port.ToString();
            // Puts app.id into the data before writing, so a newly generated id is persisted while
            // an existing one stays unchanged.
            GetOrCreateApplicationId(data);

            _logger.LogTrace(LogEvents.AppIni, "Writing data to the file | File={File}", path);

            // Outer policy: an UnauthorizedAccessException that survives the retries is logged and
            // the process exits with code -1.
            var fallbackPolicy = Policy
                .Handle<UnauthorizedAccessException>()
                .Fallback(ex =>
                {
                    LogUnauthorizedAccess(path);
                    Environment.Exit(-1);
                 });

            // Inner policy: any exception, including access denied, is retried 5 times 15 ms
            // apart, so 6 attempts and about 75 ms of waiting. Each retry is logged by
            // HandleException. Other errors still failing after that reach the caller.
            var retryPolicy = Policy
                .Handle<Exception>()
                .WaitAndRetry(5, tryCounter => TimeSpan.FromMilliseconds(15), (ex, sleep) =>
                {
                    HandleException(ex);
                });

            Policy
                .Wrap(fallbackPolicy, retryPolicy)
                .Execute(() =>
                {
                    iniParser.WriteFile(path, data);
                    // If AppId is not yet cached, reading it here happens after the write, so it
                    // returns the id just stored.
                    _logger.LogInformation(LogEvents.AppIni, "AppId | AppId={AppId}", AppId);
                });
        }

        /// <summary>
        /// Runs before each retry and logs a critical entry for that attempt.
        /// </summary>
        private bool HandleException(Exception ex)
        {
            _logger.LogCritical(LogEvents.Startup, "Unable to write IPC port to file | File={File}", _serviceIniFilePath);
            return true;
        }

        private void LogUnauthorizedAccess(string path)
        {
            _logger.LogCritical(LogEvents.Startup, "Unauthorized access to file | File={File}", path);
        }

        /// <summary>
        /// Null only when the file does not exist; a stored value that is not a number makes
        /// int.Parse throw.
        /// </summary>
        public int? GetPort()
        {
            var data = ReadFileRetry(_serviceIniFilePath);

            return data is null ? null 
                : int.Parse(data["Services"]["ipc.port"]);
        }

        /// <summary>
        /// When the file is missing, an empty IniData is used, so a new random id is returned
        /// without being written. Calls like this can return different ids until UpdatePort saves
        /// one.
        /// </summary>
        public Guid GetAppId()
        {
            IniData data = ReadFileRetry(_serviceIniFilePath);

            data ??= new IniData();

            return GetOrCreateApplicationId(data);
        }


        /// <summary>
        /// Reads the id from [Services] app.id; a missing or unreadable id is replaced in the data
        /// by a new one, which is kept only when the caller writes the data back.
        /// </summary>
        private Guid GetOrCreateApplicationId(IniData data)
        {
            if (Guid.TryParse(data["Services"]["app.id"], out var appId))
            {
                return appId;
            }

            appId = Guid.NewGuid();
            data["Services"]["app.id"] = appId.ToString();
            return appId;
        }

        /// <summary>
        /// Windows only; elsewhere it returns Guid.Empty. With newGuid it stores that value and
        /// returns it. Without it, it returns the stored GUID, or generates and stores a new one
        /// when the value is missing or unparseable.
        /// </summary>
        private Guid GetOrCreateUpdateGuid(Guid? newGuid = null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _logger.LogCritical(LogEvents.Startup, "This method should be only use on Windows platform");
                return Guid.Empty;
            }

            lock (lockObj)
            {


                try
                {
                    using RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

                    if (key == null)
                    {
                        throw new InvalidOperationException("Failed to access the registry.");
                    }

                    if (newGuid.HasValue)
                    {
                        key.SetValue(RegistryValueName, newGuid.Value.ToString(), RegistryValueKind.String);
                        return newGuid.Value;
                    }

                    var guidValue = key.GetValue(RegistryValueName);

                    if (guidValue != null && Guid.TryParse(guidValue.ToString(), out Guid result))
                    {
                        return result;
                    }

                    var guid = Guid.NewGuid();
                    key.SetValue(RegistryValueName, guid.ToString(), RegistryValueKind.String);
                    return guid;
                }
                catch (Exception ex)
                {
                    _logger.LogInformation(LogEvents.Startup,ex, "Application don't have access the registry | AppId={AppId}", newGuid.ToString());
                    // On any registry error the caller still gets the GUID it passed in, though it
                    // was not stored, or Guid.Empty when none was passed.
                    return newGuid ?? Guid.Empty;
                }
            }
        }
        private IniData ReadFileRetry(string path)
        {
            // A missing file gives null at once; other read and parse errors are retried 30 times
            // 500 ms apart, about 15 s of waiting, before they are thrown.
            var retryPolicy = Policy
                .Handle<IOException>()
                .Or<ParsingException>()
                .Or<SystemException>()
                .WaitAndRetry(30, cnt => TimeSpan.FromMilliseconds(500));

            var iniParser = new FileIniDataParser();
            
            return retryPolicy.Execute(() =>
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                // If the file vanishes between the existence check and the read, the exception is
                // retried, and the next attempt returns null.
                return iniParser.ReadFile(path);
            });
        }
    }
}
