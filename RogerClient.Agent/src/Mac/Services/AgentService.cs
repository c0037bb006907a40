/*
 * Starts and stops the agent. Start logs, initializes the menu bar icon and logs success; Stop
 * only writes log entries.
 */
using Microsoft.Extensions.Logging;
using RogerClient.Agent.Mac.Control;

namespace RogerClient.Agent.Mac.Services
{
    public class AgentService
    {
        private readonly ILogger _logger;
        private readonly MenuBarIcon _menuBarIcon;

        public AgentService(ILogger<AgentService> logger, MenuBarIcon menuBarIcon)
        {
            _logger = logger;
            _menuBarIcon = menuBarIcon;
        }

        /// <summary>
        /// With no await, the whole body runs on the caller's thread and the returned task is
        /// already complete.
        /// </summary>
        public async Task Start()
        {
            _logger.LogInformation("Starting MDC Agent...");

            try
            {
                _menuBarIcon.Init();
            }
            catch (Exception ex)
            {
                // A failure from Init is logged as critical and swallowed. Start then completes
                // normally without the started entry, so callers cannot tell the failure from the
                // task.
                _logger.LogCritical("Starting MDC Agent failed. | Error={Message}", ex.Message);

                return;
            }

            _logger.LogInformation("MDC Agent started.");
        }

        public async Task Stop()
        {
            _logger.LogInformation("Stopping MDC Agent...");

            try
            {
                _logger.LogInformation("MDC Agent stopped.");
            }
            catch (Exception ex)
            {
                _logger.LogError("Stopping MDC agent failed. | Error={Message}", ex.Message);
            }
        }
    }
}
