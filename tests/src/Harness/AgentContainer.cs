using Autofac;
using Autofac.Extensions.DependencyInjection;
using FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using FennoNo.RogerClient.Agent.Shared.Services.Notifications;
using FennoNo.RogerClient.Agent.Shared.Startup;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.IPCClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Xunit;

namespace RogerClient.Tests.Harness;

/// <summary>
/// The agent's container as Startup joins it, in the test process, without the macOS windows:
/// notifications are collected and the fallback printer choice is given by the test. It uses the
/// installation's server and service, linked as the agent links them, and a user folder of its own.
/// </summary>
public sealed class AgentContainer : IDisposable
{
    public IContainer Container { get; }
    public List<string> Notifications { get; } = new();
    public FallbackWindowMessageResultCode FallbackChoice { get; set; } = FallbackWindowMessageResultCode.Canceled;

    public AgentContainer(Installation installation, string userFolder = "inproc-user")
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(installation.Dir, userFolder));
        // The agent's log folder is made before the container, so its keys folder can be made too.
        Directory.CreateDirectory(AgentOptionsConfiguration.UserAppDirectory);
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(installation.Dir, "Contents", "Resources", "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                ["General:RegionService"] = installation.General["RegionService"],
                ["General:DataApplicationFolder"] = installation.DataDir,
                ["General:JobsDir"] = installation.JobsDir
            })
            .Build();

        var services = new ServiceCollection();
        Startup.ConfigureServices(services, configuration, new LoggerConfiguration().CreateLogger());
        var builder = new ContainerBuilder();
        builder.RegisterInstance(new CollectedNotifications(Notifications)).As<INotificationManager>();
        builder.RegisterInstance(new GivenFallbackChoice(this)).As<IFallbackPrinterManager>();
        builder.RegisterInstance(new NoWindowHandle()).As<IWindowHandleProvider>();
        Startup.ConfigureContainer(builder);
        builder.Populate(services);
        Container = builder.Build();

        // The link to the service, as AgentStartupService starts it.
        var connected = new ManualResetEventSlim();
        using (Resolve<IEventManager>().Subscribe<IpcConnectedEventData>(_ => connected.Set()))
        {
            Resolve<IIpcClientService>().Start();
            Assert.True(connected.Wait(15000), "the service did not connect");
        }
    }

    public T Resolve<T>() => Container.Resolve<T>();

    private sealed class CollectedNotifications(List<string> notifications) : INotificationManager
    {
        public void SendNotification(string message)
        {
            lock (notifications) notifications.Add(message);
        }
    }

    private sealed class GivenFallbackChoice(AgentContainer container) : IFallbackPrinterManager
    {
        public FallbackNotificationResult GetFbReleasePrinter(Job job) => new(container.FallbackChoice);
    }

    private sealed class NoWindowHandle : IWindowHandleProvider
    {
        public IntPtr? GetWindowHandle() => IntPtr.Zero;
    }

    public void Dispose() => Container.Dispose();
}
