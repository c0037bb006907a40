/*
 * Picks the secure storage folder and file name once, from the options snapshot and the app
 * distribution, and joins them on each read of FullFilePath.
 */
using System.IO;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Server;
using FennoNo.RogerClient.Application.Shared.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FennoNo.RogerClient.Application.Shared.SecureStorage;

/// <summary>
/// The agent keeps its secure storage in the user's folder, the service in the shared data folder.
/// </summary>
public abstract class StorageFileProviderBase : IStorageFileProvider
{
    protected StorageFileProviderBase(ILogger logger, IOptionsSnapshot<StorageOptions> options, IAppDistribution appDistribution)
    {
        // Both choices rest on the same IsAgent test, so folder and file name always switch
        // together; option values are read only here, so later changes do not reach this instance.
        FilePath = appDistribution.IsAgent ? options.Value.UserApplicationFolder : options.Value.DataApplicationFolder;
        FileName = appDistribution.IsAgent ? ApplicationConstants.UserProfileFileName : ApplicationConstants.TenantProfileFileName;
        logger.LogTrace(LogEvents.Storage, "Secure storage file | File={File}", FullFilePath);
    }

    public string FilePath { get; }

    public string FileName { get; }

    /// <summary>
    /// Path.Combine puts the platform's separator between folder and file name.
    /// </summary>
    public string FullFilePath => Path.Combine(FilePath, FileName);
}
