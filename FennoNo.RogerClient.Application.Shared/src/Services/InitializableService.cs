/*
 * Wraps an IInitializableService so that its Initialize runs at most once for each wrapper, even
 * when several threads call InitializeIfNotYet.
 */
using Easy.MessageHub;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Logging;

namespace FennoNo.RogerClient.Application.Shared.Services
{
    public class InitializableService
    {
        private readonly IInitializableService _initializableService;
        private readonly object _lock = new object();

        public InitializableService(IInitializableService initializableService)
        {
            _initializableService = initializableService;
        }

        public bool IsInitialized { get; private set; }

        public void InitializeIfNotYet()
        {
            // The flag is set inside the lock but Initialize is called outside it. A second caller
            // therefore returns at once, even while the first call is still running. If Initialize
            // throws, the flag stays true, so it is not tried again.
            lock (_lock)
            {
                if (IsInitialized) return;
                IsInitialized = true;
            }

            _initializableService.Initialize();
        }
    }
}
