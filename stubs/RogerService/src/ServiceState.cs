// Stand-in for the local background service of the product (not part of this code): the state it
// keeps — jobs (jobs.json), tenant identity (tenant.json), printers (printers.json), blob settings.
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;
using Newtonsoft.Json;

namespace RogerService;

/// <summary>Thread-safe service state; every change to jobs, tenant or printers is saved at once.</summary>
internal sealed class ServiceState
{
    private readonly object _sync = new();
    private readonly string _jobsFile, _tenantFile, _printersFile;
    private readonly List<Job> _jobs;
    private readonly List<FbPrinterData> _printers;
    private TenantIdentity _tenant;
    private AuthenticationState _state;
    private BlobStorageTenantSettings _blob = new();

    public ServiceState(string dataFolder)
    {
        _jobsFile = Path.Combine(dataFolder, "jobs.json");
        _tenantFile = Path.Combine(dataFolder, "tenant.json");
        _printersFile = Path.Combine(dataFolder, "printers.json");
        _jobs = Load<List<Job>>(_jobsFile) ?? [];
        _printers = Load<List<FbPrinterData>>(_printersFile) ?? [];
        _tenant = Load<TenantIdentity>(_tenantFile);
        _state = _tenant == null ? AuthenticationState.NotConfigured : AuthenticationState.TenantConfigured;
        Log.Info($"state: {_jobs.Count} job(s), {_printers.Count} printer(s), tenant {Describe(_tenant)}, State {_state}");
    }

    /// <summary>What server/getStatus answers and ServerInfoChangedEventArgs carries.</summary>
    public ServerInfoEventData ServerInfo
    {
        get { lock (_sync) return new ServerInfoEventData(true, _state, _tenant); }
    }

    public AuthenticationState State
    {
        set { lock (_sync) _state = value; }
    }

    /// <summary>A copy of the current blob-storage settings.</summary>
    public BlobStorageTenantSettings BlobSettings
    {
        get { lock (_sync) return new BlobStorageTenantSettings(_blob); }
    }

    /// <summary>Changes the blob-storage settings; a null size keeps the current one.</summary>
    public BlobStorageTenantSettings SetBlobSettings(bool enabled, int? maxMb)
    {
        lock (_sync)
        {
            _blob = new BlobStorageTenantSettings { Enabled = enabled, UploadJobMaxSizeMb = maxMb ?? _blob.UploadJobMaxSizeMb };
            return new BlobStorageTenantSettings(_blob);
        }
    }

    /// <summary>Links (or with null unlinks) the tenant; State follows: TenantConfigured or NotConfigured.</summary>
    public void SetTenant(TenantIdentity tenant)
    {
        lock (_sync)
        {
            _tenant = tenant;
            _state = tenant == null ? AuthenticationState.NotConfigured : AuthenticationState.TenantConfigured;
            if (tenant == null) File.Delete(_tenantFile);
            else Save(_tenantFile, tenant);
            Log.Info($"tenant set to {Describe(tenant)}, State {_state}");
        }
    }

    public List<Job> Jobs()
    {
        lock (_sync) return [.. _jobs];
    }

    /// <summary>Jobs whose UserName or Sender equals <paramref name="user"/> (case-insensitive).</summary>
    public List<Job> JobsOf(string user)
    {
        lock (_sync)
            return _jobs.Where(j => string.Equals(j.UserName, user, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(j.Sender, user, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public Job FindJob(string id)
    {
        lock (_sync) return _jobs.FirstOrDefault(j => j.Id == id);
    }

    /// <summary>Adds the job unless one for the same file is stored already.</summary>
    public bool TryAddJob(Job job)
    {
        lock (_sync)
        {
            if (_jobs.Any(j => string.Equals(j.FilePath, job.FilePath, StringComparison.Ordinal))) return false;
            _jobs.Add(job);
            Save(_jobsFile, _jobs);
            return true;
        }
    }

    /// <summary>Replaces stored jobs that have the same Id (unknown ones are ignored); returns how many were replaced.</summary>
    public int ReplaceJobs(IEnumerable<Job> jobs)
    {
        lock (_sync)
        {
            var replaced = 0;
            foreach (var job in jobs ?? [])
            {
                var index = _jobs.FindIndex(j => j.Id == job?.Id);
                if (index < 0) continue;
                job.FilePath = _jobs[index].FilePath; // the file stays where the service put it
                _jobs[index] = job;
                replaced++;
            }
            if (replaced > 0) Save(_jobsFile, _jobs);
            return replaced;
        }
    }

    /// <summary>Removes the stored job and deletes its file (the stored path, never one from the wire).</summary>
    public Job RemoveJob(string id, string reason)
    {
        Job job;
        lock (_sync)
        {
            job = _jobs.FirstOrDefault(j => j.Id == id);
            if (job == null)
            {
                Log.Warn($"job {id ?? "(null)"} is not stored; nothing removed ({reason})");
                return null;
            }
            _jobs.Remove(job);
            Save(_jobsFile, _jobs);
        }
        try
        {
            if (File.Exists(job.FilePath)) File.Delete(job.FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error($"cannot delete {job.FilePath}", ex);
        }
        Log.Info($"job {job.Id} '{job.Name}' removed and its file deleted ({reason})");
        return job;
    }

    /// <summary>Adds the printer or replaces the one with the same Id.</summary>
    public void AddPrinter(FbPrinterData printer)
    {
        lock (_sync)
        {
            _printers.RemoveAll(p => p.Id == printer.Id);
            _printers.Add(printer);
            Save(_printersFile, _printers);
        }
    }

    public FbPrinterData FindPrinter(long id)
    {
        lock (_sync) return _printers.FirstOrDefault(p => p.Id == id);
    }

    private static string Describe(TenantIdentity t) =>
        t == null ? "(none)" : $"{t.TenantProfile?.Id} '{t.TenantProfile?.TenancyName}'";

    private static T Load<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }
        catch (JsonException ex)
        {
            Log.Error($"ignoring unreadable {path}", ex);
            return null;
        }
    }

    /// <summary>Writes a temporary file and moves it over the target, so a crash leaves the old or the new content.</summary>
    private static void Save(string path, object value)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented));
        File.Move(temp, path, true);
    }
}
