/*
 * Decides whether the tenant-unlink command shows: the options must allow it and the current
 * tenant must be known.
 */
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Server.Roger;

namespace RogerClient.Agent.Mac.Helpers
{
    internal static class CommandsVisibilityHelper
    {
        public static bool IsTenantUnlinkVisible(ICurrentTenantProvider currentTenantProvider, GeneralOptions options)
        {
            bool canShowUnlinkTenant = false;

            bool isVisible = options.GetAllowShowTenantUnlink() || canShowUnlinkTenant;
            bool isTenantKnown = IsTenantKnown(currentTenantProvider);

            return isVisible && isTenantKnown;
        }

        public static bool IsTenantKnown(ICurrentTenantProvider currentTenantProvider)
        {
            // A tenant counts as known only when its id is present and positive; null, 0 or -1 all
            // give false.
            return currentTenantProvider.GetTenantId().HasValue && currentTenantProvider.GetTenantId().Value > 0;
        }
    }
}
