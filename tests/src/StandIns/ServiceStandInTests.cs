using System.Collections.Concurrent;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.IPCClient;
using FennoNo.RogerClient.IPCClient.RequestResponse;
using RogerClient.Tests.Harness;
using Xunit;

namespace RogerClient.Tests.StandIns;

/// <summary>
/// The agent's own IPC callers and event manager against the running service stand-in.
/// </summary>
public class ServiceStandInTests : IDisposable
{
    private readonly Installation _installation = new();
    private readonly AgentContainer _agent;
    private readonly IEventManager _events;

    public ServiceStandInTests()
    {
        _agent = new AgentContainer(_installation);
        _events = _agent.Resolve<IEventManager>();
        var connected = new BlockingCollection<IpcConnectedEventData>();
        using (_events.Subscribe<IpcConnectedEventData>(connected.Add))
        {
            _agent.Resolve<IIpcClientService>().Start();
            Assert.True(connected.TryTake(out _, 30000), "not connected to the service");
        }
    }

    [Fact]
    public void Status_follows_the_configured_tenant()
    {
        var server = _agent.Resolve<IServerCaller>();
        Assert.Equal(AuthenticationState.NotConfigured, server.GetServerInfo().State);
        Assert.False(server.GetBlobStorageTenantSettings().Enabled);

        var changes = new BlockingCollection<ServerInfoChangedEventArgs>();
        using var subscription = _events.Subscribe<ServerInfoChangedEventArgs>(changes.Add);
        server.ConfigureTenant(new TenantIdentity { TenantProfile = new TenantProfile { Id = 5, Name = "Acme Corporation", TenancyName = "acme" }, Token = new Token { AccessToken = "t" } });

        var info = server.GetServerInfo();
        Assert.Equal(AuthenticationState.TenantConfigured, info.State);
        Assert.Equal("acme", info.TenantIdentity.TenantProfile.TenancyName);
        Assert.True(changes.TryTake(out var change, 15000));
        Assert.Equal(AuthenticationState.TenantConfigured, change.ServerInfo.State);
    }

    [Fact]
    public void A_dropped_file_becomes_a_job_that_can_be_updated_and_deleted()
    {
        var received = new BlockingCollection<JobReceivedEventData>();
        using var subscription = _events.Subscribe<JobReceivedEventData>(received.Add);
        var file = Path.Combine(_installation.JobsDir, "dropped.pdf");
        File.WriteAllBytes(file, new byte[512]);

        Assert.True(received.TryTake(out var arrived, 30000), "no JobReceivedEventData");
        Assert.Equal("dropped.pdf", arrived.Job.Name);
        Assert.Equal(512, arrived.Job.Size);
        Assert.Equal(JobType.ClientSpooling, arrived.Job.JobType);

        var jobs = _agent.Resolve<IJobCaller>();
        var job = Assert.Single(jobs.GetJobs(Environment.UserName));
        job.CreatedOnServer = true;
        jobs.UpdateJobs([job]);
        Assert.True(Assert.Single(jobs.GetJobs(Environment.UserName)).CreatedOnServer);

        jobs.DeleteJob(job);
        Assert.Empty(jobs.GetJobs(Environment.UserName));
        Assert.False(File.Exists(file));
    }

    public void Dispose()
    {
        _agent.Dispose();
        _installation.Dispose();
    }
}
