// Stand-in for the local background service of the product (not part of this code): turns files
// spooled into JobsDir, JobsDir/Cloud and JobsDir/Lpm into jobs and announces them to the agent.
using System.Collections.Concurrent;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Events;

namespace RogerService;

/// <summary>
/// Watches the three spool folders (not recursively). A file becomes a job once its size has not
/// changed for <see cref="StableFor"/> and it can be opened exclusively; dot files, *.tmp and *.part
/// are skipped.
/// </summary>
internal sealed class JobFolderWatcher(string jobsDir, ServiceState state, IpcServer server) : IDisposable
{
    private static readonly TimeSpan StableFor = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(10);
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly ConcurrentDictionary<string, byte> _pending = new();

    /// <summary>Creates the folders, starts watching, then picks up files not yet stored in jobs.json.</summary>
    public void Start()
    {
        (string Folder, JobType Type)[] folders =
        [
            (jobsDir, JobType.ClientSpooling),
            (Path.Combine(jobsDir, "Cloud"), JobType.CloudSpooling),
            (Path.Combine(jobsDir, "Lpm"), JobType.LocalPrintingMonitoring),
        ];
        foreach (var (folder, type) in folders)
        {
            Directory.CreateDirectory(folder);
            var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = false };
            watcher.Created += (_, e) => Enqueue(e.FullPath, type);
            watcher.Renamed += (_, e) => Enqueue(e.FullPath, type);
            watcher.Error += (_, e) => Log.Error($"watching {folder} failed", e.GetException());
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
            Log.Info($"watching {folder} for {type} jobs");
        }
        foreach (var (folder, type) in folders)
        foreach (var file in Directory.GetFiles(folder))
            Enqueue(file, type);
    }

    public void Dispose() => _watchers.ForEach(w => w.Dispose());

    private void Enqueue(string path, JobType type)
    {
        var name = Path.GetFileName(path);
        if (name.StartsWith('.') || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".part", StringComparison.OrdinalIgnoreCase) || Directory.Exists(path)) return;
        if (state.Jobs().Any(j => j.FilePath == path) || !_pending.TryAdd(path, 0)) return;
        Task.Run(async () =>
        {
            try
            {
                if (await WaitUntilCompleteAsync(path)) Accept(path, type);
            }
            catch (Exception ex)
            {
                Log.Error($"spooled file {path} failed", ex);
            }
            finally
            {
                _pending.TryRemove(path, out _);
            }
        });
    }

    /// <summary>True once the file is non-empty, its size is stable and nobody holds it open for writing.</summary>
    private static async Task<bool> WaitUntilCompleteAsync(string path)
    {
        long lastSize = -1;
        var changedAt = DateTime.UtcNow;
        while (true)
        {
            await Task.Delay(250);
            if (!File.Exists(path)) return false;
            var size = new FileInfo(path).Length;
            var now = DateTime.UtcNow;
            if (size != lastSize)
            {
                lastSize = size;
                changedAt = now;
            }
            else if (size > 0 && now - changedAt >= StableFor && CanOpenExclusively(path))
            {
                return true;
            }
            else if (now - changedAt > GiveUpAfter)
            {
                Log.Warn($"spooled file {path} stayed incomplete ({size} bytes) for {GiveUpAfter.TotalMinutes} min; ignored");
                return false;
            }
        }
    }

    private static bool CanOpenExclusively(string path)
    {
        try
        {
            using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true; // read-only file: size stability has to do
        }
    }

    private void Accept(string path, JobType type)
    {
        var job = new Job
        {
            Id = Guid.NewGuid().ToString(),
            Name = Path.GetFileName(path),
            FilePath = path,
            Sender = Environment.UserName,
            UserName = Environment.UserName,
            HostName = Environment.MachineName,
            Created = DateTime.Now,
            Size = new FileInfo(path).Length,
            JobType = type,
            IsPdf = string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase),
            State = JobState.Created,
            CreatedOnServer = false,
            JobInfo = new JobInfo { Copies = 1 },
        };
        if (!state.TryAddJob(job)) return;
        Log.Info($"new {type} job {job.Id} '{job.Name}' ({job.Size} bytes)");
        if (type == JobType.LocalPrintingMonitoring) server.Broadcast(new LpmJobReceivedEventData(job));
        else server.Broadcast(new JobReceivedEventData(job));
    }
}
