/*
 * Sends messages to the server as service log entries at Information, Warning or Error level. A
 * failed send is logged locally and not rethrown.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Logging
{
    internal class ServerLogger : IServerLogger
    {
        private readonly IRogerClient _rogerClient;
        private readonly ILogger<ServerLogger> _logger;

        public ServerLogger(
            IRogerClient rogerClient,
            ILogger<ServerLogger> logger)
        {
            _rogerClient = rogerClient;
            _logger = logger;
        }

        public async Task LogInfo(string message)
        {
            await Log(message, LogLevel.Information);
        }

        public async Task LogWarning(string message)
        {
            await Log(message, LogLevel.Warning);
        }

        public async Task LogError(string message)
        {
            await Log(message, LogLevel.Error);
        }

        /// <summary>
        /// A single attempt with no retry; the catch keeps a server or network failure from
        /// reaching the caller.
        /// </summary>
        private async Task Log(string message, LogLevel level)
        {
            var logEntry = new RogerDesktopClientServiceLog { Level = level, Message = message };

            try
            {
                await _rogerClient.DesktopClient_ServiceLogByDesktopClient(logEntry);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending the log entrance to the server");
            }
        }
    }
}
