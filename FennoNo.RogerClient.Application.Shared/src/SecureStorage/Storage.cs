/*
 * Keeps string pairs in memory and mirrors them to one encrypted file: Initialize reads the file,
 * each Save rewrites the whole file, and reads come only from memory. Every member takes the same
 * lock, so a read never sees a half-applied save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FennoNo.RogerClient.Application.Shared.Logging;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared.SecureStorage;

/// <summary>
/// Key/value store kept in one file (IStorageFileProvider.FullFilePath), encrypted with Data
/// Protection. A file that can no longer be decrypted is treated as empty.
/// </summary>
public class Storage : IStorage
{
    private readonly object _lock = new();
    private readonly ILogger<Storage> _logger;
    private readonly IStorageFileProvider _fileProvider;
    private readonly IDataProtector _protector;
    /// <summary>
    /// Replaced as a whole by Initialize; otherwise only changed in place under the lock.
    /// </summary>
    private Dictionary<string, string> _values = new();

    public Storage(ILogger<Storage> logger, IStorageFileProvider fileProvider, IDataProtectionProvider dataProtectionProvider)
    {
        _logger = logger;
        _fileProvider = fileProvider;
        // The protector's purpose is "Storage", so only data protected with this same purpose can
        // be unprotected here.
        _protector = dataProtectionProvider.CreateProtector(nameof(Storage));
    }

    public void Initialize()
    {
        lock (_lock)
        {
            // With no file yet the store stays empty; the first Save creates it.
            if (!File.Exists(_fileProvider.FullFilePath))
            {
                return;
            }

            try
            {
                var content = _protector.Unprotect(File.ReadAllText(_fileProvider.FullFilePath));
                // A file that holds JSON null gives an empty dictionary instead of null.
                _values = JsonConvert.DeserializeObject<Dictionary<string, string>>(content) ?? new();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(LogEvents.Storage, "Secure storage can not be read and starts empty | File={File}, Error={Error}", _fileProvider.FullFilePath, ex.Message);
            }
        }
    }

    public void Save(string key, string content)
    {
        lock (_lock)
        {
            _values[key] = content;
            // Creates the folder on first save; an existing folder is left as it is.
            Directory.CreateDirectory(_fileProvider.FilePath);
            // The full dictionary is serialized and encrypted on each save, so the cost grows with
            // the number of keys.
            File.WriteAllText(_fileProvider.FullFilePath, _protector.Protect(JsonConvert.SerializeObject(_values)));
        }
    }

    public bool TryGetValue(string key, out string value)
    {
        lock (_lock)
        {
            return _values.TryGetValue(key, out value);
        }
    }

    public void DeleteApplicationData()
    {
        lock (_lock)
        {
            _values.Clear();
            // Memory is cleared before the file is deleted, so reads return nothing afterwards.
            File.Delete(_fileProvider.FullFilePath);
        }
    }
}
