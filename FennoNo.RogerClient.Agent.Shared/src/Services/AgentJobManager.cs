/*
 * Collects print jobs in an in-memory queue and sends each one to the server or to cloud storage,
 * based on the job type. Jobs enter the queue when job events arrive, when a failed attempt puts
 * them back, or through RefreshLocalJobsList. The queue is drained on a new job, on login, when
 * the server comes online, and on a retry timer tick. Cloud-spooling jobs are uploaded through the
 * event bus, and the upload result comes back as an event. LPM jobs are reported to the server.
 * All other jobs are created on the server as client-spooled jobs. If that fails, they go to a
 * fallback printer. Shared flags hold the retry gate, the message-bus connection state and the
 * blob settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection.PortableExecutable;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Helpers;
using FennoNo.RogerClient.Agent.Shared.Localization;
using FennoNo.RogerClient.Agent.Shared.Services.CloudStorage;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using FennoNo.RogerClient.Agent.Shared.Services.Notifications;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.CloudStorage;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Events.StoreToCloudEvents;
using FennoNo.RogerClient.Application.Shared.Helpers;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Network.Extensions;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;
using FennoNo.RogerClient.IPCClient.RequestResponse;

namespace FennoNo.RogerClient.Agent.Shared.Services;

/// <summary>
/// Implements IInteractiveActionRequired; InteractiveActionFinished is raised from OnUserLoggedIn
/// once a login completes.
/// </summary>
public class AgentJobManager : IAgentJobManager, IInteractiveActionRequired
{
    private readonly ILogger _logger;
    private readonly IEventManager _eventManager;
    private readonly IUserSessionManager _sessionManager;
    private readonly INotificationManager _notificationManager;
    private readonly IFallbackPrinterManager _fallbackPrinterManager;
    private readonly PrintableJobsApi _printableJobsApi;
    private readonly IJobCaller _ipcJobCaller;
    private readonly IStringLocalizer<Roger> _localizer;
    private readonly IServerCaller _ipcServerCaller;
    private readonly IHealthCheckService _healthCheckService;
    private readonly AgentCloudStorageCredentialsManager _agentCloudStorageCredentialsManager;
    private readonly IAgentTenantManager _agentTenantManager;

    /// <summary>
    /// Holds jobs until a drain dispatches them. It is unbounded, so writes complete at once. Jobs
    /// that fail for a retriable reason are written back here.
    /// </summary>
    private readonly Channel<Job> _jobsNotOnServerYet;
    private readonly object _lock = new();
    private readonly object _cloudLock = new();
    private readonly object _eventBusStatusLock = new();
    private readonly object _blobStorageTenantSettingsLock = new();
    /// <summary>
    /// Default lifetime used for ExpireOn and the create requests. The General:JobExpirationInDays
    /// setting replaces it when that setting parses as an int.
    /// </summary>
    private int _jobExpirationInDays = 7;
    /// <summary>
    /// Started only after a failed client-spooled create. Each tick stops it, reopens the retry
    /// gate and drains the queue.
    /// </summary>
    private readonly System.Timers.Timer _timerRetryCreateJobOnServer = new();
    /// <summary>
    /// One entry, so every retry waits 10 seconds: GetIntervalOffset always clamps back to index 0.
    /// </summary>
    private readonly int[] timerIntervalInSeconds = [10];
    private int _timerOffset = 0;
    /// <summary>
    /// Retry gate for client-spooled jobs. While false, those jobs are re-queued without contacting
    /// the server.
    /// </summary>
    private bool _canTryCreateJobsOnServer = true;
    /// <summary>
    /// Starts true and follows RabbitStateEventData. When false, TrySendJobToServerAsync makes no
    /// server call and returns false.
    /// </summary>
    private bool _isRabbitConnected = true;
    /// <summary>
    /// These two fields are written under _blobStorageTenantSettingsLock by
    /// UpdateLocalBlobStorageSettings.
    /// </summary>
    private bool _isBlobStorageCloudSpoolingEnabled;
    /// <summary>
    /// A limit of 0 means a blob job is refused as soon as its converted size is above 0.
    /// </summary>
    private int _blobStorageJobMaxSizeMb = 0;
    /// <summary>
    /// Signalled by the FbJobReleasedResultEventData handler so the waiting release call can
    /// continue.
    /// </summary>
    AutoResetEvent fbAutoResetEvent = new AutoResetEvent(false);
    /// <summary>
    /// One count: only one fallback release at a time waits for its result event.
    /// </summary>
    private readonly SemaphoreSlim _fbReleaseLock = new(1, 1);

    public event EventHandler<PendingActionRequiredEventArgs> PendingActionRequired;
    public event EventHandler<InteractiveActionFinishedEventArgs> InteractiveActionFinished;

    public AgentJobManager(
        ILogger<AgentJobManager> logger,
        IEventManager eventManager,
        IUserSessionManager sessionManager,
        IJobCaller ipcJobCaller,
        PrintableJobsApi printableJobs,
        IServerCaller ipcServerCaller,
        IHealthCheckService healthCheckService,
        IConfiguration configuration,
        IStringLocalizer<Roger> localizer,
        INotificationManager notificationManager,
        IFallbackPrinterManager fallbackPrinterManager,
        AgentCloudStorageCredentialsManager agentCloudStorageCredentialsManager,
        IAgentTenantManager agentTenantManager)
    {
        _logger = logger;
        _fallbackPrinterManager = fallbackPrinterManager;
        _notificationManager = notificationManager;
        _healthCheckService = healthCheckService;
        _printableJobsApi = printableJobs;
        _sessionManager = sessionManager;
        _ipcJobCaller = ipcJobCaller;
        _eventManager = eventManager;
        _localizer = localizer;
        _ipcServerCaller = ipcServerCaller;
        _agentTenantManager = agentTenantManager;
        _agentCloudStorageCredentialsManager = agentCloudStorageCredentialsManager;
        // Created before the subscriptions below, because their handlers write to it.
        _jobsNotOnServerYet = Channel.CreateUnbounded<Job>();

        // Both job kinds go through the same queue. JobType decides their route later, in
        // ReportToServer.
        _eventManager.Subscribe<JobReceivedEventData>(e => OnJobReceived(e));
        _eventManager.Subscribe<LpmJobReceivedEventData>(e => OnLpmJobReceived(e));
        _eventManager.Subscribe<UploadToCloudEventResponseEventData>(e => OnJobCloudStorageResponseReceived(e));
        // Only records the flag. Queued jobs are not resent when the connection comes back.
        _eventManager.Subscribe<RabbitStateEventData>(e =>
        {
            _logger.LogEvent<AgentJobManager, RabbitStateEventData>(LogLevel.Trace);

            lock (_eventBusStatusLock)
            {
                _isRabbitConnected = e.Connected;
            }
        });

        _eventManager.Subscribe<DesktopClientSettingsEventData>(e =>
        {
            _logger.LogInformation(LogEvents.JobsManager, "Cloud Storage Blob settings changed event");
            // A null event or null settings become a default BlobStorageTenantSettings instance.
            UpdateLocalBlobStorageSettings(e?.BlobStorageTenantSettings ?? new BlobStorageTenantSettings());
        });

        _sessionManager.UserLoggedIn += OnUserLoggedIn;
        _healthCheckService.ServerInfoChanged += OnServerStateChanged;

        _agentTenantManager.TenantIdentityChanged += _agentTenantManager_TenantIdentityChanged;

        // For example, "JobExpirationInDays": "14" gives 14. A missing or non-numeric value keeps
        // 7.
        var generalSection = configuration.GetSection("General");

        if (generalSection != null && int.TryParse(generalSection["JobExpirationInDays"], out var expirationDays))
        {
            _jobExpirationInDays = expirationDays;
        }

        // 10 × 1000 = 10000 ms. The timer is not started here.
        _timerRetryCreateJobOnServer.Interval = timerIntervalInSeconds[0] * 1000;
        _timerRetryCreateJobOnServer.Elapsed += OnTimerTick;

        _agentCloudStorageCredentialsManager = agentCloudStorageCredentialsManager;
    }

    private void UpdateLocalBlobStorageSettings(BlobStorageTenantSettings blobStorageTenantSettings)
    {
        // Called from the settings event and again before every cloud-spooling job. Null input
        // gives a limit of 0 and disables blob spooling.
        lock (_blobStorageTenantSettingsLock)
        {
            _logger.LogInformation(LogEvents.JobsManager, "Cloud Storage Blob settings | Enabled={Enabled}, SizeLimitPerJob(MB)={Size}", blobStorageTenantSettings?.Enabled, blobStorageTenantSettings?.UploadJobMaxSizeMb);
            _blobStorageJobMaxSizeMb = blobStorageTenantSettings?.UploadJobMaxSizeMb ?? 0;
            _isBlobStorageCloudSpoolingEnabled = blobStorageTenantSettings?.Enabled ?? false;
        }
    }

    /// <summary>
    /// Event handler, so async void. PairLocalJobsWithServerJobs catches its own exceptions.
    /// </summary>
    private async void _agentTenantManager_TenantIdentityChanged(object sender, TenantIdentityChangedEventArgs e)
    {
        await PairLocalJobsWithServerJobs(e.TenantIdentity);
    }

    /// <summary>
    /// Asks the server to delete every job of this desktop client except those still present
    /// locally. A null identity does nothing. After a success the handler unsubscribes, so this
    /// runs once. After a failure it stays subscribed and tries again on the next identity change.
    /// </summary>
    private async Task PairLocalJobsWithServerJobs(TenantIdentity tenantIdentity)
    {
        if (tenantIdentity != null)
        {
            try
            {
                // Local jobs are looked up by the OS account name, not by the signed-in profile.
                var localJobs = _ipcJobCaller.GetJobs(GetUserName());

                _logger.LogInformation(LogEvents.JobsManager, "Reporting local existing jobs to the server | JobsCounter={JobsCounter}", localJobs?.Count);

                // When the IPC call returns null, ExcludedJobIds is null as well.
                await _printableJobsApi.DeleteAllByDesktopClient(new DeleteAllByDesktopClientInput()
                {
                    ExcludedJobIds = localJobs?.Select(job => job.Id).ToList()
                });

                _logger.LogInformation(LogEvents.JobsManager, "Local jobs successfully reported to the server.");

                _agentTenantManager.TenantIdentityChanged -= _agentTenantManager_TenantIdentityChanged;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(LogEvents.JobsManager, "Error while trying to report the local existing jobs to the server | Error={Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Stopping first makes each failure produce one tick. The timer runs again only when another
    /// create fails.
    /// </summary>
    private void OnTimerTick(object sender, System.Timers.ElapsedEventArgs e)
    {
        _timerRetryCreateJobOnServer.Stop();

        // Recomputed on every tick. With a single entry the interval stays 10000 ms.
        int offset = GetIntervalOffset();
        _timerRetryCreateJobOnServer.Interval = timerIntervalInSeconds[offset] * 1000;

        _logger.LogInformation(LogEvents.JobsManager, "Scheduling retry for creating job on server in {Seconds} seconds", timerIntervalInSeconds[offset]);
        // Reopens the gate before draining, so the re-queued client-spooled jobs are sent again.
        _canTryCreateJobsOnServer = true;
        ReportToServer();
    }

    /// <summary>
    /// Moves to the next interval and clamps at the last index. With one entry: _timerOffset 0
    /// becomes 1, which is clamped to 0, so the result is 0.
    /// </summary>
    private int GetIntervalOffset()
    {
        int offset = ++_timerOffset;
        if (offset >= timerIntervalInSeconds.Length)
        {
            offset = timerIntervalInSeconds.Length - 1;
        }
        _timerOffset = offset;
        return offset;
    }

    /// <summary>
    /// Results other than the three handled here are ignored.
    /// </summary>
    private void OnJobCloudStorageResponseReceived(UploadToCloudEventResponseEventData eventArgs)
    {
        _logger.LogEvent<AgentJobManager, UploadToCloudEventResponseEventData>(LogLevel.Trace);

        switch (eventArgs.Result)
        {
            case UploadToCloudResult.Succeed:
                HandleSuccessfulUpload(eventArgs);
                break;

            case UploadToCloudResult.CloudError:
                HandleCloudError(eventArgs);
                break;

            case UploadToCloudResult.SourceFileNotFound:
                HandleSourceFileNotFound(eventArgs);
                break;
        }
    }

    /// <summary>
    /// Runs on the thread pool so the event handler returns at once. Blob storage results are
    /// confirmed with SuccessDocumentUploadedAsync, and drive results create the job on the server.
    /// Exceptions are only logged.
    /// </summary>
    private void HandleSuccessfulUpload(UploadToCloudEventResponseEventData eventArgs)
    {
        Task.Run(async () =>
        {
            _logger.LogInformation(LogEvents.JobsManager, "The job file successfully uploaded to cloud storage | JobId={JobId}", eventArgs.Job.Id);
            try
            {
                if (eventArgs.JobLocation == JobLocation.BlobStorage)
                {
                    await ReportSuccessToBlobStorage(eventArgs);
                    return;
                }

                await CreateJobOnCloud(eventArgs);
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.JobsManager, ex, "Error while reporting the cloud spooled job to the Roger server. | JobId={JobId} | Error={Error}", eventArgs.Job.Id, ex.Message);
            }
        });
    }

    /// <summary>
    /// JobIdOnCloud must be numeric. Otherwise long.Parse throws, and the caller's catch logs it.
    /// ExpireOn is local time now plus _jobExpirationInDays, e.g. 7 days ahead.
    /// </summary>
    private async Task ReportSuccessToBlobStorage(UploadToCloudEventResponseEventData eventArgs)
    {
        var blobInput = new SuccessDocumentBlobInfoInput
        {
            Id = long.Parse(eventArgs.JobIdOnCloud),
            PrintableJob = new PrintableJob
            {
                Size = eventArgs.Job.Size,
                DisplayName = eventArgs.Job.Name,
                MimeType = eventArgs.MimeType,
                FileCreatedAt = eventArgs.Job.Created,
                ExpireOn = DateTime.Now.AddDays(_jobExpirationInDays),
                PrintParameters = JobApiHelper.GetPrintParameters(eventArgs.Job.JobInfo),
            }
        };

        await _printableJobsApi.SuccessDocumentUploadedAsync(blobInput);
    }

    private async Task CreateJobOnCloud(UploadToCloudEventResponseEventData eventArgs)
    {
        // The request carries the cloud id, MIME type and location, so the server can find the
        // file in the user's drive.
        CreateInCloudByDesktopClientRequest request = new(eventArgs.Job, _jobExpirationInDays, eventArgs.JobIdOnCloud, eventArgs.MimeType, eventArgs.JobLocation);

        await _printableJobsApi.CreateInCloudByDesktopClient(request);
    }

    /// <summary>
    /// Only notifies the user. The job is not written back to the queue.
    /// </summary>
    private void HandleCloudError(UploadToCloudEventResponseEventData eventArgs)
    {
        lock (_cloudLock)
        {
            _logger.LogWarning(LogEvents.JobsManager, "Error while uploading the job file. The job will be discarded! | JobId={JobId}", eventArgs.Job.Id);
            // The toast text takes the job name as format argument {0}.
            _notificationManager.SendNotification(string.Format(_localizer["JobCloud_UploadToUserStorageError_ToastMessage"].Value, eventArgs.Job.Name));
        }
    }

    private void HandleSourceFileNotFound(UploadToCloudEventResponseEventData eventArgs)
    {
        lock (_cloudLock)
        {
            _logger.LogInformation(LogEvents.JobsManager, "The source job file is not found and the job will be discarded! | JobId={JobId}", eventArgs.Job.Id);
            _notificationManager.SendNotification(string.Format(_localizer["JobCloud_UploadToUserStorageSourceFileNotFound_ToastMessage"].Value, eventArgs.Job.Name));
        }
    }

    /// <summary>
    /// Event handler, so async void. Writes the job to the queue and then starts a drain.
    /// </summary>
    private async void OnLpmJobReceived(LpmJobReceivedEventData eventArgs)
    {
        _logger.LogEvent<AgentJobManager, LpmJobReceivedEventData>(LogLevel.Trace);
        await _jobsNotOnServerYet.Writer.WriteAsync(eventArgs.LpmJob);
        ReportToServer();
    }

    /// <summary>
    /// On success the local copy is deleted through IPC. A 403 discards the job: it is deleted and
    /// the user is told. Any other error writes the job back to the queue without starting a drain,
    /// so it waits for the next trigger.
    /// </summary>
    private void TryCreateLpmJobsOnServer(Job lpmJob)
    {
        _logger.LogInformation(LogEvents.JobsManager, "Reporting LPM jobs to the Roger server");

        Task.Run(async () =>
        {
            _logger.LogInformation(LogEvents.JobsManager, "LPM job received asigned to the user | JobId={JobId}, UserName={UserName}", lpmJob.Id, lpmJob.UserName);

            try
            {
                _logger.LogInformation(LogEvents.JobsManager, "Creating LPM job on server | JobId={JobId}", lpmJob.Id);
                // The profile's user id is used, or 0 when there is no profile.
                var request = new AddJobInfoLpmByDesktopClientRequest(new DesktopClientJob(lpmJob, 0, _sessionManager?.UserProfile?.UserId ?? 0));
                await _printableJobsApi.AddJobInfoLpmByDesktopClient(request);
                _logger.LogInformation(LogEvents.JobsManager, "LPM job created on server | JobId={JobId}", lpmJob.Id);
                // Runs only after the server call returned without throwing.
                _ipcJobCaller.DeleteJob(lpmJob);
            }
            catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger.LogError(LogEvents.JobsManager, httpEx, "MRC lacks permission to report LPM to the server. Ensure the feature is enabled and permissions are correctly configured on the Server. Job discarded. | JobId={JobId} Error={Error}", lpmJob.Id, httpEx.Message);
                _notificationManager.SendNotification(string.Format(_localizer["JobLpm_JobDiscarded_ToastMessage"].Value, lpmJob.Name));
                _ipcJobCaller.DeleteJob(lpmJob);
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.JobsManager, ex, "Error while creating LPM job on server. Added back to the queue | JobId={JobId} | Error={Error}", lpmJob.Id, ex.Message);
                await _jobsNotOnServerYet.Writer.WriteAsync(lpmJob);
            }
        });
    }

    /// <summary>
    /// Event handler, so async void. The job is queued before the drain, so ReportToServer can see
    /// it.
    /// </summary>
    private async void OnJobReceived(JobReceivedEventData eventArgs)
    {
        _logger.LogEvent<AgentJobManager, JobReceivedEventData>(LogLevel.Trace);
        await _jobsNotOnServerYet.Writer.WriteAsync(eventArgs.Job);
        _logger.LogInformation(LogEvents.JobsManager, "Job received and added to the queue | JobId={JobId}, JobType={JobType}", eventArgs.Job.Id, eventArgs.Job.JobType);

        ReportToServer();
    }

    /// <summary>
    /// Dispatches jobs on the thread pool. When no user is signed in, a login request is published
    /// and the jobs stay queued. OnUserLoggedIn later drains them. Concurrent drains can run, but
    /// TryRead hands each queued item to exactly one of them.
    /// </summary>
    private void ReportToServer()
    {
        _logger.LogInformation(LogEvents.JobsManager, "Reporting jobs to the Roger server");

        Task.Run(async () =>
        {
            if (!_sessionManager.IsUserSigned())
            {
                _logger.LogInformation(LogEvents.JobsManager, "Can't process any job because user is not logged in. They'll be processed on login.");

                await _eventManager.PublishAsync(new UserLoginRequiredEventArgs()).ConfigureAwait(false);
                return;
            }

            // An empty queue ends the drain quietly, without logging at Information level.
            if (_jobsNotOnServerYet.Reader.Count == 0)
            {
                _logger.LogTrace(LogEvents.JobsManager, "No jobs found to send to the server.");
                return;
            }

            // Only the jobs queued now are taken, so a job put back meanwhile waits for the next
            // drain.
            for (var queued = _jobsNotOnServerYet.Reader.Count; queued > 0 && _jobsNotOnServerYet.Reader.TryRead(out var job); queued--)
            {
                _logger.LogInformation(LogEvents.JobsManager, "Processing job | JobId={JobId}, JobType={JobType}", job.Id, job.JobType);
                // The user name is set just before dispatch. It comes from the signed-in profile,
                // or the OS account name when no profile is set.
                job.UserName = _sessionManager?.UserProfile?.UserName ?? GetUserName();

                // Every job type other than CloudSpooling and LocalPrintingMonitoring is treated
                // as client spooling.
                switch (job.JobType)
                {
                    case JobType.CloudSpooling:
                        TryStoreJobOnCloudStorage(job);
                        break;
                    case JobType.LocalPrintingMonitoring:
                        TryCreateLpmJobsOnServer(job);
                        break;
                    default:
                        TryCreateClientSpoolingJobsOnServer(job);
                        break;
                }
            }
        });
    }

    /// <summary>
    /// Drains only when the server reports online and something is queued. The lock covers just the
    /// check and the start; the drain itself runs on the thread pool.
    /// </summary>
    public void OnServerStateChanged(object sender, ServerInfoChangedEventArgs eventArgs)
    {
        lock (_lock)
        {
            if (eventArgs.ServerInfo.Online && _jobsNotOnServerYet.Reader.Count > 0)
            {
                ReportToServer();
            }
        }
    }

    /// <summary>
    /// The OS account running this process. It is the key for the local job lookups through IPC.
    /// </summary>
    private string GetUserName()
    {
        return Environment.UserName;
    }

    /// <summary>
    /// Loads this account's local jobs and queues the ones not yet marked CreatedOnServer. It does
    /// not start a drain. A null list from IPC returns right after logging a count of 0.
    /// </summary>
    public async Task RefreshLocalJobsList()
    {
        var username = GetUserName();
        _logger.LogTrace(LogEvents.JobsManager, "Getting local jobs list | AccountName={AccountName}", username);
        var localJobs = _ipcJobCaller.GetJobs(username);
        _logger.LogInformation(LogEvents.JobsManager, "Found {jobsCount} jobs related to the current AccountName | AccountName={UserName}", localJobs?.Count ?? 0, username);
        if (localJobs == null) return;
        foreach (var job in localJobs)
        {
            if (!job.CreatedOnServer)
            {
                await _jobsNotOnServerYet.Writer.WriteAsync(job);
            }
        }

        _logger.LogTrace(LogEvents.JobsManager, "Local jobs list refreshed for account | AccountName={AccountName}", username);
    }

    /// <summary>
    /// Tells listeners the interactive step is done, then sends whatever queued up while the user
    /// was signed out.
    /// </summary>
    private void OnUserLoggedIn(object sender, UserLoggedInEventArgs e)
    {
        _logger.LogEvent<AgentJobManager, UserLoggedInEventArgs>(LogLevel.Trace);
        InteractiveActionFinished?.Invoke(this, new InteractiveActionFinishedEventArgs());
        ReportToServer();
    }

    /// <summary>
    /// Runs on the thread pool. _cloudLock keeps the settings refresh and the provider check
    /// together for one job at a time. The upload itself happens after the lock is released.
    /// </summary>
    private void TryStoreJobOnCloudStorage(Job job)
    {
        _logger.LogInformation(LogEvents.JobsManager, "Uploading jobs to the cloud storage");

        Task.Run(async () =>
        {
            lock (_cloudLock)
            {
                // Read fresh from the server for each job, so the blob choice and size limit match
                // the current tenant settings.
                var remoteBlobStorageTenantSettings = _ipcServerCaller.GetBlobStorageTenantSettings();
                UpdateLocalBlobStorageSettings(remoteBlobStorageTenantSettings);
                // Without blob spooling, a Microsoft sign-in is needed to reach the
                // user's own storage. Otherwise the job is not queued again.
                if (!_isBlobStorageCloudSpoolingEnabled && _sessionManager.GetAuthorizationProvider() != AuthorizationProviderType.Microsoft)
                {
                    _logger.LogInformation(LogEvents.JobsManager, "Can't process any job from this queue because user is not authenticathed with Microsoft account.");
                    _notificationManager.SendNotification(_localizer["JobCloud_UserIsNotAuthenticatedToCloud_ToastMessage"].Value);
                    if (!_sessionManager.IsUserSigned())
                    {
                        // Not awaited, because await is not allowed inside a lock block.
                        _eventManager.PublishAsync(new UserLoginRequiredEventArgs()).ConfigureAwait(false);
                    }
                    return;
                }
                _logger.LogInformation(LogEvents.JobsManager, "The jobs assigned with user | UserName={UserName}", job.UserName);
            }

            // The upload runs outside _cloudLock, so a slow token or server call does not hold up
            // other cloud jobs.
            await UploadJobToCloudStorage(job);
        });
    }

    /// <summary>
    /// An empty token puts the job back in the queue. Blob storage jobs are size-checked and then
    /// registered on the server. Drive jobs are published with the token.
    /// </summary>
    private async Task UploadJobToCloudStorage(Job job)
    {
        // The token is requested even for blob storage, so a missing token re-queues blob jobs
        // too.
        var accessToken = await _agentCloudStorageCredentialsManager.GetAccessToken(_sessionManager.GetAuthorizationProvider());
        if (string.IsNullOrEmpty(accessToken))
        {
            await HandleInvalidAccessToken(job);
            return;
        }

        JobLocation jobCloudDestination = GetJobCloudDestination();

        if (jobCloudDestination == JobLocation.BlobStorage)
        {
            if (IsJobSizeExceeded(job))
            {
                await HandleJobSizeExceeded(job, jobCloudDestination);
                return;
            }

            await HandleBlobStorageUpload(job, jobCloudDestination);
        }
        else
        {
            await PublishCloudEvent(job, accessToken, jobCloudDestination);
        }
    }

    /// <summary>
    /// Blob spooling takes priority. Without it, Microsoft goes to OneDrive and every other
    /// provider goes to Google.
    /// </summary>
    private JobLocation GetJobCloudDestination()
    {
        if (_isBlobStorageCloudSpoolingEnabled)
        {
            return JobLocation.BlobStorage;
        }

        if (_sessionManager.GetAuthorizationProvider() != AuthorizationProviderType.Microsoft)
        {
            return JobLocation.GoogleDrive;
        }

        return JobLocation.OneDrive;
    }

    /// <summary>
    /// Uses a strict comparison: a job exactly at the limit passes. With a limit of 10, 10 MB is
    /// accepted and anything above is refused.
    /// </summary>
    private bool IsJobSizeExceeded(Job job)
    {
        return FileSizeConverter.ToMbBytes(job.Size) > _blobStorageJobMaxSizeMb;
    }

    /// <summary>
    /// The user is told the limit, and the local blob job is deleted through a discard event.
    /// </summary>
    private async Task HandleJobSizeExceeded(Job job, JobLocation jobCloudDestination)
    {
        _logger.LogWarning(LogEvents.JobsManager, "The job exceeds  the allowed size limit| Name={Name}, Size(MB)={Size}, Limit(MB)={Limit}", job.Name, FileSizeConverter.ToMbBytes(job.Size), _blobStorageJobMaxSizeMb);
        _notificationManager.SendNotification(string.Format(_localizer["JobAzureCloud_JobDiscardedSizeLimit_ToastMessage"].Value, job.Name, _blobStorageJobMaxSizeMb));
        await _eventManager.PublishAsync(new DeleteAzureBlobDiscardedJobEventData
        {
            Job = job,
            JobLocation = jobCloudDestination,
            Message = "The job exceeds the allowed size limit"
        });
    }

    /// <summary>
    /// The server first creates blob info for the file name, then an event asks for the actual
    /// upload. A BlobStorage success later comes back through OnJobCloudStorageResponseReceived.
    /// </summary>
    private async Task HandleBlobStorageUpload(Job job, JobLocation jobCloudDestination)
    {
        try
        {
            // The blob name gets ".pdf" for PDF jobs and ".fennono" for all others.
            var fileName = job.IsPdf ? job.Name + ".pdf" : job.Name + ".fennono";
            var result = await _printableJobsApi.CreateDocumentBlobInfoAsync(fileName);
            await _eventManager.PublishAsync(new UploadJobToAzureBlobCloudEventData
            {
                CreateBlobInfo = result,
                Job = job,
                JobLocation = jobCloudDestination,
            }).ConfigureAwait(false);
        }
        catch (HttpRequestDetailedException hrdEx)
        {
            // The server's own message is passed on, so the user's toast can show it.
            await HandleBlobStorageException(job, jobCloudDestination, hrdEx.ServerMessage, hrdEx);
        }
        catch (Exception ex)
        {
            await HandleBlobStorageException(job, jobCloudDestination, ex.Message, ex);
        }
    }

    /// <summary>
    /// Logs the failure, notifies the user and publishes a discard event with the message.
    /// </summary>
    private async Task HandleBlobStorageException(Job job, JobLocation jobCloudDestination, string message, Exception ex)
    {
        _logger.LogError(LogEvents.JobsManager, ex, "The job can't be created on the server and it will be discarded | Error={Error}", message);

        // A server error gives a toast that shows the server message. Any other exception gives
        // the generic upload-error toast.
        var errorMessage = ex is HttpRequestDetailedException
            ? string.Format(_localizer["JobAzureCloud_JobDiscardedServerError_ToastMessage"].Value, job.Name, message)
            : string.Format(_localizer["JobCloud_UploadToUserStorageError_ToastMessage"].Value, job.Name);

        _notificationManager.SendNotification(errorMessage);
        await _eventManager.PublishAsync(new DeleteAzureBlobDiscardedJobEventData
        {
            Job = job,
            JobLocation = jobCloudDestination,
            Message = message
        });
    }

    /// <summary>
    /// Only drive destinations take this path, which is why the access token goes into the event.
    /// </summary>
    private async Task PublishCloudEvent(Job job, string accessToken, JobLocation jobCloudDestination)
    {

        await _eventManager.PublishAsync(new UploadJobToCloudEventData
        {
            AccesToken = accessToken,
            Job = job,
            JobLocation = jobCloudDestination
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The job is queued again without starting a drain, so it waits for the next trigger.
    /// </summary>
    private async Task HandleInvalidAccessToken(Job job)
    {
        _logger.LogInformation(LogEvents.JobsManager, "The cloud AccessToken is not valid and job was added back to the queue");
        await _jobsNotOnServerYet.Writer.WriteAsync(job);
    }

    /// <summary>
    /// While a retry is scheduled the job goes back to the queue, which the timer tick drains;
    /// _canTryCreateJobsOnServer becomes true again on the timer tick or after a successful send.
    /// </summary>
    private void TryCreateClientSpoolingJobsOnServer(Job job)
    {
        if (!_canTryCreateJobsOnServer)
        {
            // TryWrite on an unbounded channel succeeds as long as the writer is not completed.
            _jobsNotOnServerYet.Writer.TryWrite(job);
            return;
        }

        _logger.LogTrace(LogEvents.JobsManager, "Creating client spooled jobs on the Roger server");

        // The sign-in is checked again on the worker, since it can change after ReportToServer
        // checked it.
        Task.Run(async () =>
        {
            if (!_sessionManager.IsUserSigned())
            {
                _logger.LogInformation(LogEvents.JobsManager, "Can't process any job because user is not logged in. They'll be processed on login.");
                // The job is kept, so the drain that follows login sends it.
                await _jobsNotOnServerYet.Writer.WriteAsync(job);
                await _eventManager.PublishAsync(new UserLoginRequiredEventArgs()).ConfigureAwait(false);
                return;
            }


            _logger.LogInformation(LogEvents.JobsManager, "The jobs assigned with user | UserName={UserName}", job.UserName);

            // A false result, whether from a failure or a disconnected message bus, sends the job
            // to the fallback path. It is not queued again.
            if (await TrySendJobToServerAsync(job))
            {
                MarkJobsAsCreatedOnServer(job);
            }
            else
            {
                await HandleJobCreationFailureAsync(job);
            }
        });
    }

    /// <summary>
    /// Returns true only after the server call succeeds. With _isRabbitConnected false it returns
    /// false without calling the server or scheduling a retry. An exception closes the gate,
    /// publishes the current server info, starts the retry timer and returns false.
    /// </summary>
    private async Task<bool> TrySendJobToServerAsync(Job job)
    {
        _logger.LogTrace(LogEvents.JobsManager, "Going to send the client spooled job to the server | Job={Job}", job);

        try
        {
            if (_isRabbitConnected)
            {
                var request = new CreateByDesktopClientRequest(job, _jobExpirationInDays);

                await _printableJobsApi.CreateByDesktopClient(request);

                _logger.LogInformation("Jobs created on server. | JobIds={JobIds}", job.Id);

                // A successful call proves the server is reachable, so an online state is
                // published when health checks disagree.
                if (!_healthCheckService.IsServerStateOk())
                {
                    OnServerInfoChanged(_ipcServerCaller.GetServerInfo().GoOnline());
                }

                // Reopens the gate and resets the interval. A timer that is already running is not
                // stopped here.
                ResetRetryTimer();
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation(LogEvents.JobsManager, ex, "Creating jobs on server failed. Scheduling retry. | JobIds={JobIds}", job.Id);
            // Closing the gate makes later client-spooled jobs wait in the queue until the next
            // timer tick.
            _canTryCreateJobsOnServer = false;
            OnServerInfoChanged(_ipcServerCaller.GetServerInfo());
            _timerRetryCreateJobOnServer.Start();
        }

        return false;
    }

    /// <summary>
    /// The flag is saved through IPC, so RefreshLocalJobsList skips this job later.
    /// </summary>
    private void MarkJobsAsCreatedOnServer(Job job)
    {
        _logger.LogTrace(LogEvents.JobsManager, "Job created | Job={@Job}", job);

        job.CreatedOnServer = true;
        _ipcJobCaller.UpdateJobs([job]);
    }

    /// <summary>
    /// Always notifies the user first, then tries the fallback release. A failed release is only
    /// logged.
    /// </summary>
    private async Task HandleJobCreationFailureAsync(Job fbJob)
    {
        _logger.LogInformation(LogEvents.JobsManager, "The job wasn't created on the server and will be sent to the fallback printer | Job={@Job}", fbJob);
        _notificationManager.SendNotification(_localizer["Job_SendingToServerFail_ToastMessage"].Value);

        if (!await TryReleaseToFallbackPrinterAsync(fbJob))
        {
            _logger.LogInformation(LogEvents.JobsManager, "The job wasn't released and will be discarded  | Job={Job}", fbJob);
        }
    }

    /// <summary>
    /// Blocks the calling thread on fbAutoResetEvent until a FbJobReleasedResultEventData handler
    /// signals it. The result is false unless the user chose a printer (Ok) and the release reported
    /// success.
    /// </summary>
    private async Task<bool> TryReleaseToFallbackPrinterAsync(Job fbJob)
    {
        // The returned result code decides the path. Only Ok carries a printer to release to.
        var fbJobResult = _fallbackPrinterManager.GetFbReleasePrinter(fbJob);
        bool fbJobStatusReleased = false;


        if (fbJobResult.Result == FallbackWindowMessageResultCode.Ok)
        {
            var fbReleaseEvent = new FbJobReleaseEventData(fbJob, fbJobResult.FbPrinter, _sessionManager.UserProfile);

            // The result does not name its job, so one release at a time waits for it.
            await _fbReleaseLock.WaitAsync();
            try
            {
                // Clears any signal left over from an earlier release before waiting for a new
                // one.
                fbAutoResetEvent.Reset();

                // Subscribed before publishing, so a quick answer from the service is not missed,
                // and unsubscribed once it came.
                using var released = _eventManager.Subscribe<FbJobReleasedResultEventData>(e =>
                {
                    fbJobStatusReleased = e.IsReleased;
                    fbAutoResetEvent.Set();
                });

                await _eventManager.PublishAsync(fbReleaseEvent);

                // There is no timeout: this thread and _fbReleaseLock stay held until a result
                // event calls Set.
                fbAutoResetEvent.WaitOne();
            }
            finally
            {
                _fbReleaseLock.Release();
            }
        }
        else
        {
            // Any result other than Ok notifies the user, asks for the job to be deleted and
            // returns false.
            HandleFallbackPrinterFailure(fbJobResult, fbJob.Name);
            await _eventManager.PublishAsync(new FbJobDeleteEventData(fbJob));
        }

        return fbJobStatusReleased;
    }

    /// <summary>
    /// Any code other than Canceled or FeatureDisabled is reported as no printers being available.
    /// </summary>
    private void HandleFallbackPrinterFailure(FallbackNotificationResult result, string jobName)
    {
        if (result.Result == FallbackWindowMessageResultCode.Canceled)
        {
            _logger.LogInformation(LogEvents.JobsManager, "The user cancel the action to send the job to the fallback printer");
            _notificationManager.SendNotification(string.Format(_localizer["FbJob_CancelByUser_ToastMessage"].Value, jobName));
        }
        else if (result.Result == FallbackWindowMessageResultCode.FeatureDisabled)
        {
            _logger.LogInformation(LogEvents.JobsManager, "The fallback printer feature is disabled and the job will be discarded | JobName={JobName}", jobName);
            _notificationManager.SendNotification(string.Format(_localizer["FbJob_FeatureDisabled_ToastMessage"].Value, jobName));
        }
        else
        {
            _logger.LogInformation(LogEvents.JobsManager, "There are no printers available to select");
            _notificationManager.SendNotification(_localizer["FbJob_PrintersNotAvaiables_ToastMessage"].Value);
        }
    }

    /// <summary>
    /// Called after a successful send. The next failure again waits timerIntervalInSeconds[0],
    /// which is 10 seconds.
    /// </summary>
    private void ResetRetryTimer()
    {
        _canTryCreateJobsOnServer = true;
        _timerOffset = 0;
        _timerRetryCreateJobOnServer.Interval = timerIntervalInSeconds[_timerOffset] * 1000;
    }

    /// <summary>
    /// Fire-and-forget: the returned task is not awaited, so a failing publish does not reach the
    /// caller.
    /// </summary>
    private void OnServerInfoChanged(ServerInfoEventData serverInfo)
    {
        _eventManager.PublishAsync(new ServerInfoChangedEventArgs(serverInfo));
    }
}
