/*
 * Keeps the desktop client's printer profiles and blob storage settings in the live
 * DesktopClientOptions value, filling them from secure user storage or, failing that, from the
 * Roger server. Initialize loads the profiles saved under the "PrinterProfiles" storage key. A
 * server fetch overwrites both profiles and blob settings in the options and saves the profiles
 * back under that key, so a later start can read them without the server. Each change of blob
 * settings raises BlobStorageSettingsChanged, which this instance handles itself by logging and
 * publishing a DesktopClientSettingsEventData.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FennoNo.RogerClient.Application.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;
using FennoNo.RogerClient.Application.Shared.Helpers;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using Newtonsoft.Json;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    public class DesktopClientSettings : IDesktopClientSettings
    {
        private ILogger<DesktopClientSettings> _logger;
        private readonly IRogerClient _rogerClient;
        private readonly IStorage _secureUserStorage;
        private readonly IEventManager _eventManager;
        private readonly IOptionsMonitor<DesktopClientOptions> _desktopClientOptions;
        /// <summary>
        /// Set by GetPrinterProfile; once set, GetCurrentPrinterProfile returns it without touching
        /// storage.
        /// </summary>
        private PrinterProfile _currentPrinterProfile;
        private readonly object _lock = new object();
        private readonly object _lockBlobStorageSettings = new object();

        public event EventHandler<BlobStorageTenantSettings> BlobStorageSettingsChanged;

        public DesktopClientSettings(
                    ILogger<DesktopClientSettings> logger,
                    IRogerClient rogerClient,
                    IStorage secureUserStorage,
                    IOptionsMonitor<DesktopClientOptions> desktopClientOptions,
                    IEventManager eventManager
            )
        {
            _logger = logger;
            _rogerClient = rogerClient;
            _secureUserStorage = secureUserStorage;
            _desktopClientOptions = desktopClientOptions;
            _eventManager = eventManager;

            // With this subscription, every raise of the event, from GetAzureBlobStorageProfile or
            // SetBlobStorageSettings, reaches other modules through the event manager.
            BlobStorageSettingsChanged += DesktopClientSettings_BlobStorageSettingsChanged;
        }

        private async void DesktopClientSettings_BlobStorageSettingsChanged(object sender, BlobStorageTenantSettings e)
        {
            _logger.LogInformation(LogEvents.Startup, "Cloud Storage Blob settings | Enabled={Enabled}, SizeLimitPerJob(MB)={Size}", e?.Enabled, e?.UploadJobMaxSizeMb);
            await _eventManager.PublishAsync(new DesktopClientSettingsEventData(e)).ConfigureAwait(false);
        }


        public void Initialize()
        {
            _logger.LogTrace(LogEvents.Startup, "Initializing Desktop Client Settings");
            LoadPrinterProfile();
        }


        /// <summary>
        /// Blocks the calling thread until the server answers. The policy makes up to four attempts
        /// (one try plus three retries) 100 ms apart; if all throw, Task.Result passes the last
        /// error on wrapped in an AggregateException.
        /// </summary>
        private void LoadSettingsByDesktopClient(int? printerProfileId)
        {
            // Policy to retry on exception.
            AsyncPolicy policy = Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(
                    retryCount: 3, // number of retries
                    sleepDurationProvider: retry => TimeSpan.FromMilliseconds(100)); // delay between retries

            // Execute within retry policy.
            var result = policy.ExecuteAsync(() =>
            {
                return _rogerClient.DesktopClients_GetSettingsByDesktopClient(new RogerDekstopClientGetSettingsInput() { PrinterProfileId = printerProfileId});
            }).Result;

            // A null response with no exception is not retried by the policy, so it becomes an
            // exception here.
            if (result == null)
            {
                _logger.LogError(LogEvents.AppProfile, "Failed to get desktop client settings from Roger server.");
                throw new Exception("Failed to get desktop client settings from Roger server.");
            }

            lock (_lock)
            {
                // Both values are replaced whole, not merged, and the profiles are saved at once
                // so storage matches the options.
                _desktopClientOptions.CurrentValue.PrinterProfiles = result.Result.PrinterProfiles;
                _desktopClientOptions.CurrentValue.BlobStorageTenantSettings = result.Result.BlobStorageTenantSettings;
                SavePrinterProfile();
            }
        }

        private void SavePrinterProfile()
        {
            _logger.LogTrace(LogEvents.SessionManager, "Saving printer profiles | Print Profile count ={profileCount}", _desktopClientOptions.CurrentValue.PrinterProfiles.Count);
            // Stored as JSON text that LoadPrinterProfile reads back into a List<PrinterProfile>.
            _secureUserStorage.Save("PrinterProfiles", JsonConvert.SerializeObject(_desktopClientOptions.CurrentValue.PrinterProfiles));
        }

        /// <summary>
        /// Returns false when nothing is saved or the JSON cannot be parsed; either way the
        /// profiles already in the options stay as they were.
        /// </summary>
        private bool LoadPrinterProfile()
        {
            _logger.LogInformation(LogEvents.SessionManager, "Loading printer profile");

            if (!_secureUserStorage.TryGetValue("PrinterProfiles", out var savedPrinterProfiles))
            {
                _logger.LogTrace(LogEvents.SessionManager, "Printer profile not found");
                return false;
            }

            try
            {
                lock (_lock)
                {
                    _desktopClientOptions.CurrentValue.PrinterProfiles = JsonConvert.DeserializeObject<List<PrinterProfile>>(savedPrinterProfiles);
                }
                _logger.LogInformation(LogEvents.SessionManager, "Printer profiles loaded | Printer Profile count ={PrinterProfileCount}", _desktopClientOptions.CurrentValue?.PrinterProfiles?.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.SessionManager, "Unable to deserialize printer profiles | Error={Message}", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Until GetPrinterProfile has chosen a profile, each call reloads from storage and picks
        /// the first profile with IsDefault set, else the first in the list, else null; this pick
        /// is not kept in _currentPrinterProfile.
        /// </summary>
        public PrinterProfile GetCurrentPrinterProfile()
        {
            if (_currentPrinterProfile is null)
            {
                LoadPrinterProfile();
                var printerProfile = _desktopClientOptions.CurrentValue.PrinterProfiles.Find(pf => pf.IsDefault);

                if (printerProfile == null)
                {
                    printerProfile = _desktopClientOptions.CurrentValue.PrinterProfiles.FirstOrDefault();
                }

                return printerProfile;
            }
            return _currentPrinterProfile;
        }

        /// <summary>
        /// A local profile must match both id and hash. A hash mismatch counts as a miss: settings
        /// are fetched from the server and then matched by id alone, so a stored profile with id 7
        /// but an older hash is replaced by the server's id 7 profile. Either result, null
        /// included, becomes the current profile.
        /// </summary>
        public PrinterProfile GetPrinterProfile(int? printerProfileId, string hash)
        {
            PrinterProfile printerProfile = null;
            if (_desktopClientOptions.CurrentValue.PrinterProfiles is not null)
            {
                lock (_lock)
                {
                    _currentPrinterProfile = printerProfile = _desktopClientOptions.CurrentValue.PrinterProfiles.Find(ps => ps.PrinterProfileId == printerProfileId && ps.Hash == hash);
                }
            }

            if (printerProfile is null)
            {
                LoadSettingsByDesktopClient(printerProfileId);
                lock (_lock)
                {
                    _currentPrinterProfile = printerProfile = _desktopClientOptions.CurrentValue.PrinterProfiles?.Find(ps => ps.PrinterProfileId == printerProfileId);
                }
            }
            return printerProfile;
        }

        public BlobStorageTenantSettings GetAzureBlobStorageProfile()
        {
            // Null settings trigger one server fetch, and listeners are then told the new value,
            // which is still null if the server sent none.
            if (_desktopClientOptions?.CurrentValue?.BlobStorageTenantSettings == null)
            {
                LoadSettingsByDesktopClient(null);
                BlobStorageSettingsChanged?.Invoke(this, _desktopClientOptions?.CurrentValue?.BlobStorageTenantSettings);
            }

            lock (_lockBlobStorageSettings)
            {
                return _desktopClientOptions?.CurrentValue.BlobStorageTenantSettings;
            }
        }


        public void SetBlobStorageSettings(BlobStorageTenantSettings blobStorageTenantSettings)
        {
            lock (_lockBlobStorageSettings)
            {
                // Assignment and event share one lock, so two concurrent setters cannot raise
                // their events in an order different from their assignments.
                _desktopClientOptions.CurrentValue.BlobStorageTenantSettings = blobStorageTenantSettings;
                BlobStorageSettingsChanged?.Invoke(this, blobStorageTenantSettings);
            }
        }
    }
}
