/*
 * Contract that picks a fallback release printer for a job and returns a notification result.
 */
namespace FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;

public interface IFallbackPrinterManager
{
    FallbackNotificationResult GetFbReleasePrinter(Application.Shared.Job job);
}
