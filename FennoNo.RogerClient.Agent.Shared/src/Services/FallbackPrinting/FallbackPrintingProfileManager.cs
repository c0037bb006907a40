/*
 * Keeps an in-memory list of fallback-printing entries, each pairing a user profile with printer
 * data, and mirrors it as one JSON array under the storage key "FbPrintersProfiles". Saving
 * replaces any entry with the same printer serial number and then rewrites the whole array.
 * Loading replaces the list with whatever the stored array deserializes to. Saving and the load
 * assignment take the same lock.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;

namespace FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting
{
    /// <summary>
    /// One cached entry. Within the manager's list, the serial number of PrinterData is what
    /// identifies it.
    /// </summary>
    public class UserPrinterCache
    {
        public UserProfile Profile { get; set; }

        public FbPrinterData PrinterData { get; set; }

        public UserPrinterCache(UserProfile profile, FbPrinterData printerData) { Profile = profile; PrinterData = printerData; }
    }

    public class FallbackPrintingProfileManager : IFallbackPrintingProfileManager
    {
        #region Fallback Printing
        /// <summary>
        /// Starts empty. It becomes null if the stored JSON is the literal null, and
        /// GetFbPrintersProfiles reloads in that case.
        /// </summary>
        private List<UserPrinterCache> FbPrinterProfiles;
        private readonly object _lock = new object();

        private readonly ILogger<FallbackPrintingProfileManager> _logger;
        private readonly IStorage _secureStorage;


        public FallbackPrintingProfileManager(
            ILogger<FallbackPrintingProfileManager> logger,
            IStorage storage)
        {
            FbPrinterProfiles = new List<UserPrinterCache>();
            _logger = logger;
            _secureStorage = storage;
        }

        /// <summary>
        /// Expects the caller to hold _lock. Keeps one entry per serial number, with the newest at
        /// the end. Example: with entries [A, B], saving B again removes the old B and appends the
        /// new one, giving [A, B'].
        /// </summary>
        private void AddFbPrinterProfile(UserPrinterCache userPrinterProfile)
        {
            var exists = FbPrinterProfiles.FirstOrDefault(p => p.PrinterData.SerialNumber == userPrinterProfile.PrinterData.SerialNumber);
            if (exists != null)
            {
                FbPrinterProfiles.Remove(exists);
            }

            FbPrinterProfiles.Add(userPrinterProfile);
        }


        public void SaveFbPrinterProfiles(UserPrinterCache fbPrinterProfile)
        {
            lock (_lock)
            {
                AddFbPrinterProfile(fbPrinterProfile);

                _logger.LogTrace(LogEvents.JobsReleaser, "Saving printer profile for failover printing| UserName={UserName} | PrinterSn={SerialNumber}", fbPrinterProfile.Profile?.UserName, fbPrinterProfile.PrinterData.SerialNumber);

                // The full list is rewritten on every save, not just the changed entry, so storage
                // always matches memory after a save.
                _secureStorage.Save("FbPrintersProfiles", JsonConvert.SerializeObject(FbPrinterProfiles));
            }
        }

        public void LoadFbPrinterProfiles()
        {
            _logger.LogInformation(LogEvents.JobsReleaser, "Loading printers profiles for fb printing");

            var encryptedSerializedProfile = string.Empty;
            // When the key is absent, the current list is kept as it is, which is the empty list
            // from the constructor on first start.
            if (!_secureStorage.TryGetValue("FbPrintersProfiles", out encryptedSerializedProfile))
            {
                _logger.LogInformation(LogEvents.JobsReleaser, "Printers profiles not found");
                return;
            }

            try
            {
                lock (_lock)
                {
                    // Replaces the list outright instead of merging. If deserialization throws,
                    // the previous list stays in place.
                    FbPrinterProfiles = JsonConvert.DeserializeObject<List<UserPrinterCache>>(encryptedSerializedProfile);
                }
                _logger.LogInformation(LogEvents.JobsReleaser, "Printers profile for failover printing loaded | Total printers loaded={Count}", FbPrinterProfiles?.Count);
            }
            catch (Exception e)
            {
                _logger.LogError(LogEvents.JobsReleaser, "Unable to deserialize failover printers profiles | Error={Message}", e.Message);
            }
        }

        public List<UserPrinterCache> GetFbPrintersProfiles()
        {
            if (FbPrinterProfiles == null)
            {
                LoadFbPrinterProfiles();
            }

            // Returns the live list instance, not a copy, so callers see later saves and loads.
            return FbPrinterProfiles;
        }

        #endregion
    }
}
