/*
 * Declares the synchronous request/response contracts of the IPC client: fetching, updating and
 * deleting jobs, and server status, tenant configuration and blob storage settings lookups.
 */
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

namespace FennoNo.RogerClient.IPCClient.RequestResponse;

public interface IJobCaller
{
    List<Job> GetJobs(string sender);

    void UpdateJobs(IEnumerable<Job> updatedJobs);

    void DeleteJob(Job deleteJob);
}

public interface IServerCaller
{
    ServerInfoEventData GetServerInfo();

    void ConfigureTenant(TenantIdentity tenantIdentity);

    BlobStorageTenantSettings GetBlobStorageTenantSettings();
}
