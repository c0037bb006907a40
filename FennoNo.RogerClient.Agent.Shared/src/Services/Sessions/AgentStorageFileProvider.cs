/*
 * An agent-side storage file provider that adds nothing to StorageFileProviderBase. Its
 * constructor only forwards the logger, the storage options snapshot and the app distribution to
 * the base class.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using FennoNo.RogerClient.Application.Shared.Services;

namespace FennoNo.RogerClient.Agent.Shared.Services.Sessions
{
    internal class AgentStorageFileProvider : StorageFileProviderBase
    {
        public AgentStorageFileProvider(ILogger<AgentStorageFileProvider> logger, IOptionsSnapshot<StorageOptions> options, IAppDistribution appDistribution) : base(logger, options, appDistribution)
        {
        }
    }
}
