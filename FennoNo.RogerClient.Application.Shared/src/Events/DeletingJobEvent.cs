/*
 * Announces that the job with the given identifier is being deleted.
 */
namespace FennoNo.RogerClient.Application.Shared.Events;

public class DeletingJobEvent
{
    public DeletingJobEvent(string jobId)
    {
        JobId = jobId;
    }

    public string JobId { get; }
}
