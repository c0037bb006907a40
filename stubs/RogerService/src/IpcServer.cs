// Stand-in for the local background service of the product (not part of this code): the loopback
// WatsonTcp server — answers the agent's requests, reacts to its events and broadcasts events.
using System.Text;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.CloudStorage;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Events.StoreToCloudEvents;
using FennoNo.RogerClient.Application.Shared.Models;
using Newtonsoft.Json;
using WatsonTcp;

namespace RogerService;

/// <summary>
/// A message with metadata "Endpoint" is a request (answered with JSON); any other message is an
/// event envelope {Type, Payload} as made by EventsHelper.
/// </summary>
internal sealed class IpcServer : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly WatsonTcpServer _server = new("127.0.0.1", 0);
    private readonly Dictionary<string, Action<string>> _eventHandlers = new();
    private readonly ServiceState _state;

    public IpcServer(ServiceState state)
    {
        _state = state;
        On<LinkTenantEventData>(e => _state.SetTenant(e?.TenantProfile == null && e?.Token == null
            ? null : new TenantIdentity { TenantProfile = e.TenantProfile, Token = e.Token }));
        On<UnlinkTenantEventData>(_ => _state.SetTenant(null));
        On<UserLoggedInRogerEventData>(e => Log.Info($"user signed in to Roger (event {e?.Guid})"));
        On<UserLoggedOutFromRogerEventData>(e => Log.Info($"user signed out from Roger (event {e?.Guid})"));
        On<FbJobReleaseEventData>(ReleaseToFallbackPrinter);
        On<FbJobDeleteEventData>(e => _state.RemoveJob(e?.Job?.Id, "fallback job deleted by the agent"));
        On<DeleteAzureBlobDiscardedJobEventData>(e => _state.RemoveJob(e?.Job?.Id, $"discarded by the agent: {e?.Message}"));
        On<UploadJobToAzureBlobCloudEventData>(e => Task.Run(() => UploadToBlobAsync(e)));
        On<UploadJobToCloudEventData>(e =>
        {
            Log.Warn($"job {e?.Job?.Id}: {e?.JobLocation} cannot be reached from this machine");
            _state.RemoveJob(e?.Job?.Id, "cloud upload failed, the agent discards it");
            Broadcast(new UploadToCloudEventResponseEventData(UploadToCloudResult.CloudError, e?.Job, null, MimeType(e?.Job), e?.JobLocation ?? default));
        });
    }

    /// <summary>The port listened on, known after <see cref="Start"/>.</summary>
    public int Port => _server.Port;

    public void Start()
    {
        _server.Events.ClientConnected += (_, e) => Log.Info($"client connected: {e.IpPort}");
        _server.Events.ClientDisconnected += (_, e) => Log.Info($"client disconnected: {e.IpPort}");
        _server.Events.MessageReceived += (_, e) => OnEvent(e);
        _server.Callbacks.SyncRequestReceived = OnRequest;
        _server.Start();
    }

    /// <summary>Sends the event (envelope Type = typeof(T).FullName) to every connected client.</summary>
    public void Broadcast<T>(T eventData)
    {
        var message = EventsHelper.Serialize(eventData);
        var clients = _server.ListClients().ToList();
        var sent = clients.Count(c => _server.SendAsync(c, message).GetAwaiter().GetResult());
        Log.Info($"event sent: {typeof(T).Name} to {sent}/{clients.Count} client(s)");
    }

    public void Dispose() => _server.Dispose();

    private void On<T>(Action<T> handler) =>
        _eventHandlers[typeof(T).FullName!] = payload => handler(JsonConvert.DeserializeObject<T>(payload));

    private void OnEvent(MessageReceivedEventArgs e)
    {
        try
        {
            var message = JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(e.Data));
            var name = message.Type?[(message.Type.LastIndexOfAny(['.', '+']) + 1)..];
            if (_eventHandlers.TryGetValue(message.Type ?? "", out var handler))
            {
                Log.Info($"event received: {name} from {e.IpPort}");
                handler(message.Payload);
            }
            else
            {
                Log.Info($"event received: {name} from {e.IpPort} (ignored)");
            }
        }
        catch (Exception ex)
        {
            Log.Error($"event from {e.IpPort} failed", ex);
        }
    }

    private SyncResponse OnRequest(SyncRequest request)
    {
        var endpoint = request.Metadata.TryGetValue("Endpoint", out var value) ? value?.ToString() : null;
        Log.Info($"request: {endpoint ?? "(no endpoint)"} from {request.IpPort}");
        try
        {
            return new SyncResponse(request, Answer(endpoint, Encoding.UTF8.GetString(request.Data)));
        }
        catch (Exception ex)
        {
            Log.Error($"request {endpoint} failed", ex);
            return new SyncResponse(request, "null");
        }
    }

    private string Answer(string endpoint, string payload)
    {
        switch (endpoint)
        {
            case "job/getJobs":
                var user = JsonConvert.DeserializeObject<string>(payload);
                var jobs = _state.JobsOf(user);
                Log.Info($"  {jobs.Count} job(s) of '{user}'");
                return JsonConvert.SerializeObject(jobs);
            case "job/updateJobs":
                var updates = JsonConvert.DeserializeObject<List<Job>>(payload) ?? [];
                Log.Info($"  {_state.ReplaceJobs(updates)} of {updates.Count} job(s) updated");
                return "{}";
            case "job/deleteJob":
                _state.RemoveJob(JsonConvert.DeserializeObject<Job>(payload)?.Id, "deleted by the agent");
                return "{}";
            case "server/getStatus":
                return JsonConvert.SerializeObject(_state.ServerInfo);
            case "server/configureTenant":
                _state.SetTenant(JsonConvert.DeserializeObject<TenantIdentity>(payload));
                // The reply goes out when this method returns; the broadcast follows it.
                Task.Delay(100).ContinueWith(_ => Broadcast(new ServerInfoChangedEventArgs(_state.ServerInfo)));
                return "{}";
            case "server/getBlobStorageTenantSettings":
                return JsonConvert.SerializeObject(_state.BlobSettings);
            default:
                Log.Warn($"  unknown endpoint '{endpoint}', replying null");
                return "null";
        }
    }

    /// <summary>
    /// "Prints" the job on the fallback printer, then reports.
    /// </summary>
    private void ReleaseToFallbackPrinter(FbJobReleaseEventData e)
    {
        var job = _state.FindJob(e?.Job?.Id);
        var printer = e?.FbPrinter;
        var released = job != null && File.Exists(job.FilePath);
        if (released)
        {
            var address = printer?.IpAddresses?.FirstOrDefault() ?? printer?.Hosts?.FirstOrDefault();
            Log.Info($"printing job {job.Id} '{job.Name}' ({job.Size} bytes) for '{e.UserProfile?.UserName}' on fallback printer '{printer?.DisplayName}' ({address})");
            job.State = JobState.FailOverPrinted;
            _state.RemoveJob(job.Id, "printed on the fallback printer");
            Broadcast(new ReleasingJobToPrinterEvent(printer?.DisplayName, job.Id));
        }
        else
        {
            Log.Warn($"fallback release of job {e?.Job?.Id}: the job or its file is gone");
            if (job != null) _state.RemoveJob(job.Id, "file missing at fallback release");
        }
        Broadcast(new FbJobReleasedResultEventData { IsReleased = released });
    }

    /// <summary>PUTs the job file to the blob URI from the event and reports the outcome.</summary>
    private async Task UploadToBlobAsync(UploadJobToAzureBlobCloudEventData e)
    {
        var job = _state.FindJob(e?.Job?.Id);
        var result = UploadToCloudResult.Succeed;
        if (job == null || !File.Exists(job.FilePath))
        {
            result = UploadToCloudResult.SourceFileNotFound;
        }
        else
        {
            try
            {
                await using var file = File.OpenRead(job.FilePath);
                using var request = new HttpRequestMessage(HttpMethod.Put, e.CreateBlobInfo?.Uri) { Content = new StreamContent(file) };
                request.Headers.Add("x-ms-blob-type", "BlockBlob");
                request.Content.Headers.ContentType = new(MimeType(job));
                using var response = await Http.SendAsync(request);
                Log.Info($"upload of job {job.Id} ({job.Size} bytes) to {request.RequestUri}: HTTP {(int)response.StatusCode}");
                if (!response.IsSuccessStatusCode) result = UploadToCloudResult.CloudError;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException or IOException)
            {
                Log.Error($"upload of job {job.Id} failed", ex);
                result = UploadToCloudResult.CloudError;
            }
        }
        Log.Info($"upload of job {e?.Job?.Id}: {result}");
        // Whatever the outcome the agent is done with the job: uploaded, or discarded with a notice.
        if (job != null) _state.RemoveJob(job.Id, $"upload finished: {result}");
        Broadcast(new UploadToCloudEventResponseEventData(result, e?.Job, e?.CreateBlobInfo?.Blob?.Id.ToString(), MimeType(e?.Job), e?.JobLocation ?? default));
    }

    private static string MimeType(Job job) => job?.IsPdf == true ? "application/pdf" : "application/octet-stream";
}
