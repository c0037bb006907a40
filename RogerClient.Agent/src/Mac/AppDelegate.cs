/*
 * Starts the agent when launch finishes and stops it on termination. It reads configuration,
 * creates the Serilog logger, and boots the container through AgentBootStrapper with a mutex. It
 * then resolves and starts AgentService and keeps the provider in a static property. If any step
 * throws, the failure is logged, and the log is flushed and the logger disposed.
 */
using System;

using AppKit;

using Foundation;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RogerClient.Agent.Mac.Services;
using RogerClient.Agent.Mac.Startup;

using FennoNo.RogerClient.Application.Shared.Helpers;
using FennoNo.RogerClient.Agent.Shared.Startup;

using Serilog;

namespace RogerClient.Agent.Mac
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        private AgentService _agentService;
        public static IServiceProvider ServiceProvider { get; private set; }
        /// <summary>
        /// The setter sends KVO will and did notifications under the key "AppTextName", so bindings
        /// to that key see each new value.
        /// </summary>
        [Export("AppTextName")] public string AppName { get => _appName;  set { WillChangeValue("AppTextName"); _appName = value; DidChangeValue("AppTextName"); } }
        private string _appName;


        public override void DidFinishLaunching(NSNotification notification)
        {
            // Declared outside the try so the catch can log; it is still null if reading
            // configuration or creating the logger failed, hence the null-conditional call.
            ILogger logger = null;
            try
            {
                var configuration = (IConfigurationRoot)Startup.ConfigurationProvider.Configuration;
                logger = SerilogConfiguration.CreateLogger(configuration);

                // The mutex is passed to the bootstrapper, which registers it in the container.
                ServiceProvider = AgentBootStrapper.Start(logger, configuration, MutexHelper.CreateMutexUpToOS("459cdb81-0aa4-4e9b-8d8f-2738729a71ac"));

                _agentService = ServiceProvider.GetRequiredService<AgentService>();
                _agentService.Start();
            }
            catch (Exception e)
            {
                logger?.Fatal(e, "Agent program failed");
                // The log is closed only when startup failed; a running agent keeps logging.
                SerilogConfiguration.CloseAndFlushLog();
                if (logger is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }

        public override void WillTerminate(NSNotification notification)
        {
            // Null-conditional because _agentService stays null when startup failed before it was
            // resolved.
            _agentService?.Stop();
        }
    }
}
