using System.Threading;

namespace FennoNo.RogerClient.Agent.Shared.Startup;

/// <summary>
/// Keeps one agent per user: the first process takes the per-user mutex and holds it until it
/// exits.
/// </summary>
public class ProcessLimiter
{
    private readonly Mutex _mutex;

    public ProcessLimiter(Mutex mutex)
    {
        _mutex = mutex;
    }

    /// <summary>
    /// True when this process now owns the mutex, also when a previous owner died without
    /// releasing it.
    /// </summary>
    public bool VerifyProcessRunsOncePerUser()
    {
        try
        {
            return _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            return true;
        }
    }
}
