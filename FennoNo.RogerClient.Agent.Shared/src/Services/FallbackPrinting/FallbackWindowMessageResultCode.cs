/*
 * Outcomes of the fallback printing window: confirmed, canceled, no printers, or feature off.
 */
namespace FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;

public enum FallbackWindowMessageResultCode
{
    Ok,
    Canceled,
    NoPrintersAvailable,
    FeatureDisabled
}
