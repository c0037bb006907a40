/*
 * Tests the IPC client's container wiring against an in-process WatsonTcp server on loopback. The
 * constructor starts the server, builds the container with the IPC client module, and hands the
 * server's port to IpcPortProvider; Connect then starts the client service and blocks until
 * IpcConnectedEventData arrives. The server records each synchronous request's endpoint and UTF-8
 * payload in _requests and each plain message in _events, and answers job/getJobs and
 * server/getStatus with fixed JSON. The tests check replies, events in both directions,
 * reconnection after the server is replaced on the same port, and that Stop keeps the client away.
 */
using System.Collections.Concurrent;
using System.Text;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.IpcApi;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Services;
using FennoNo.RogerClient.IPCClient;
using FennoNo.RogerClient.IPCClient.RequestResponse;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RogerClient.Tests.Harness;
using WatsonTcp;
using Xunit;

namespace RogerClient.Tests.Ipc;

/// <summary>
/// Folder 003's classes, joined as the agent's container joins them, against a WatsonTcp server on
/// a free loopback port.
/// </summary>
public class IpcClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, used as
    /// DataApplicationFolder and deleted in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("roger-ipc").FullName;
    /// <summary>
    /// The server callbacks run on WatsonTcp threads; BlockingCollection lets tests read what
    /// arrived safely and wait with TryTake timeouts.
    /// </summary>
    private readonly BlockingCollection<(string Endpoint, string Payload)> _requests = new();
    private readonly BlockingCollection<string> _events = new();
    private WatsonTcpServer _server;
    /// <summary>
    /// When false, server/getStatus is answered with a null body, which lets a test see what the
    /// client returns when it gets no status.
    /// </summary>
    private bool _answerStatus = true;
    private readonly IContainer _container;

    public IpcClientTests()
    {
        // The server must run before the container is built, because its Port is given to
        // IpcPortProvider right after.
        StartServer(0);
        var services = new ServiceCollection().AddLogging();
        services.Configure<StorageOptions>(o => o.DataApplicationFolder = _dir);
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule<IpcClientModule>();
        builder.RegisterType<IpcPortProvider>().SingleInstance();
        builder.RegisterType<AgentDistribution>().As<IAppDistribution>();
        _container = builder.Build();
        // The client takes its port from this provider, so this must happen before Connect starts
        // the service.
        _container.Resolve<IpcPortProvider>().UpdatePort(_server.Port);
    }

    private void StartServer(int port)
    {
        _server = new WatsonTcpServer("127.0.0.1", port);
        _server.Callbacks.SyncRequestReceived = request =>
        {
            // Every request is logged before it is answered, so tests can assert on the exact
            // payload afterwards, e.g. ("job/getJobs", "\"alice\"").
            var endpoint = request.Metadata["Endpoint"].ToString();
            _requests.Add((endpoint, Encoding.UTF8.GetString(request.Data)));
            // Arms are tried in order: while _answerStatus is true the guarded getStatus arm wins;
            // otherwise the next arm returns null; any other endpoint gets "{}".
            return new SyncResponse(request, endpoint switch
            {
                "job/getJobs" => JsonConvert.SerializeObject(new[] { new Job { Id = "j1", Name = "a.pdf", UserName = "alice" } }),
                "server/getStatus" when _answerStatus => JsonConvert.SerializeObject(new ServerInfoEventData(true, AuthenticationState.TenantConfigured,
                    new TenantIdentity { TenantProfile = new TenantProfile { Id = 5, TenancyName = "acme" } })),
                "server/getStatus" => null,
                _ => "{}"
            });
        };
        // One-way messages, such as events the client publishes, land here rather than in the sync
        // callback.
        _server.Events.MessageReceived += (_, e) => _events.Add(Encoding.UTF8.GetString(e.Data));
        _server.Start();
    }

    /// <summary>
    /// The subscription is made before trigger runs, so an event raised during trigger is not
    /// missed; it is dropped after one item or after 15 s with a failed assert.
    /// </summary>
    private T WaitFor<T>(IEventManager events, Action trigger)
    {
        var received = new BlockingCollection<T>();
        using var subscription = events.Subscribe<T>(received.Add);
        trigger();
        Assert.True(received.TryTake(out var item, 15000), $"{typeof(T).Name} did not arrive");
        return item;
    }

    private IEventManager Connect()
    {
        var events = _container.Resolve<IEventManager>();
        WaitFor<IpcConnectedEventData>(events, () => _container.Resolve<IIpcClientService>().Start());
        return events;
    }

    [Fact]
    public void Requests_get_their_replies()
    {
        Connect();
        // The argument travels as JSON, so the string alice arrives as "\"alice\"" with its
        // quotes.
        var jobs = _container.Resolve<IJobCaller>().GetJobs("alice");
        Assert.Equal("a.pdf", Assert.Single(jobs).Name);
        Assert.Contains(("job/getJobs", "\"alice\""), _requests);

        var info = _container.Resolve<IServerCaller>().GetServerInfo();
        Assert.Equal(AuthenticationState.TenantConfigured, info.State);
        Assert.Equal("acme", info.TenantIdentity.TenantProfile.TenancyName);

        // A null tenant is serialised as the JSON literal null.
        _container.Resolve<IServerCaller>().ConfigureTenant(null);
        Assert.Contains(("server/configureTenant", "null"), _requests);

        // Now getStatus yields a null body; the client still returns an info, not configured and
        // offline, instead of throwing.
        _answerStatus = false;
        var fallback = _container.Resolve<IServerCaller>().GetServerInfo();
        Assert.Equal(AuthenticationState.NotConfigured, fallback.State);
        Assert.False(fallback.Online);
    }

    [Fact]
    public void Events_travel_both_ways()
    {
        var events = Connect();

        // Publishing both reaches local subscribers and goes out over the link; the loop skips any
        // other messages until one naming UnlinkTenantEventData arrives, each wait up to 15 s.
        var local = WaitFor<UnlinkTenantEventData>(events, () => events.PublishAsync(new UnlinkTenantEventData()).Wait());
        Assert.NotNull(local);
        string wire;
        do
        {
            Assert.True(_events.TryTake(out wire, 15000), "the event did not reach the server");
        } while (!wire.Contains(nameof(UnlinkTenantEventData)));
        // On the wire an event is a Message whose Type is the event's full .NET type name.
        Assert.Equal(typeof(UnlinkTenantEventData).FullName, JsonConvert.DeserializeObject<Message>(wire).Type);

        // Single asserts exactly one client is connected; the server pushes a serialised event,
        // which must come out as a local JobReceivedEventData.
        var received = WaitFor<JobReceivedEventData>(events, () =>
            _server.SendAsync(_server.ListClients().Single(), EventsHelper.Serialize(new JobReceivedEventData(new Job { Id = "j2", Name = "b.pdf" }))).Wait());
        Assert.Equal("b.pdf", received.Job.Name);
    }

    [Fact]
    public void The_link_comes_back_after_the_service_restarts()
    {
        var events = Connect();
        // Kept so the new server listens where the provider still points.
        var port = _server.Port;
        WaitFor<IpcDisconnected>(events, () => _server.Dispose());
        // A request the service can't answer fails; it is not taken as done.
        Assert.ThrowsAny<Exception>(() => _container.Resolve<IJobCaller>().UpdateJobs([new Job { Id = "j3" }]));
        // StartServer replaces _server with fresh callbacks; the client reconnects by itself, with
        // no new Start call.
        WaitFor<IpcConnectedEventData>(events, () => StartServer(port));
        Assert.Equal(AuthenticationState.TenantConfigured, _container.Resolve<IServerCaller>().GetServerInfo().State);
    }

    [Fact]
    public void A_stopped_link_stays_down_until_started_again()
    {
        Connect();
        var client = _container.Resolve<IIpcClientService>();
        client.Stop();
        // After Stop, first wait until the client has gone, then wait one more second and check it
        // stays gone, showing no reconnect was attempted.
        Installation.WaitUntil(() => _server.ListClients().Count() == 0, "the client to leave");
        Thread.Sleep(1000);
        Assert.Empty(_server.ListClients());

        // Starting the same service instance again brings exactly one connection back.
        Connect();
        Assert.Single(_server.ListClients());
    }

    public void Dispose()
    {
        // The container is disposed first, then the server, then the temp folder.
        _container.Dispose();
        _server.Dispose();
        Directory.Delete(_dir, true);
    }
}
