/*
 * At startup, compares the configured server address with the one saved in secure storage. If they
 * differ, it clears the tokens so that credentials from another server are not reused.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.Services;
using FennoNo.RogerClient.Application.Shared.SecureStorage;

namespace FennoNo.RogerClient.Application.Shared.Services
{
    internal class ResetSettingsIfServerChanged : IInitializableService
    {
        private readonly ILogger<ResetSettingsIfServerChanged> _logger;
        private readonly ITokenManager _tokenManager;
        private readonly IStorage _storage;
        private readonly IOptionsSnapshot<GeneralOptions> _options;

        public ResetSettingsIfServerChanged(ILogger<ResetSettingsIfServerChanged> logger, ITokenManager tokenManager, IStorage storage, IOptionsSnapshot<GeneralOptions> options)
        {
            _logger = logger;
            _tokenManager = tokenManager;
            _storage = storage;
            _options = options;
        }

        public void Initialize()
        {
            ResetSettingsIfServerChanges(_options.Value.Server);
        }

        /// <summary>
        /// The first run has nothing saved yet, so it only stores the address. The comparison
        /// ignores case: a saved "Server1" and a configured "SERVER1" count as equal, and nothing
        /// is reset.
        /// </summary>
        public void ResetSettingsIfServerChanges(string server)
        {
            if (!_storage.TryGetValue("Server", out var storedServer))
            {
                _storage.Save("Server", server);
                return;
            }
            
            if (!string.Equals(server, storedServer, StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.LogTrace(LogEvents.TokenManager, "Server address has changed since the last run, removing tokens and application files.");
                // Reset runs before the new address is saved. If Reset throws, the old address
                // stays saved and the check repeats on the next run.
                _tokenManager.Reset();
                _storage.Save("Server", server);
            }
        }
    }
}
