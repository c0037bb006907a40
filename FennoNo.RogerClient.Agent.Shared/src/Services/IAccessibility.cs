/*
 * Read-only flags telling whether external authentication and tenant unlinking are shown.
 */
namespace FennoNo.RogerClient.Agent.Shared.Services;

public interface IAccessibility
{
    bool IsExternalAuthenticationVisible { get; }
    bool IsTenantUnlinkVisible { get; }
}
