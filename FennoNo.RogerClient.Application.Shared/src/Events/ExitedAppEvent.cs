/*
 * Carries no data, so publishing the type alone is the signal.
 */
namespace FennoNo.RogerClient.Application.Shared.Events;

public class ExitedAppEvent
{
}
