using System;

namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    /// <summary>
    /// Preconfigured tenant for an installation. Its values count only while Enabled is true.
    /// </summary>
    public class RogerInstallationOptions
    {
        /// <summary>
        /// The flag indicates that the installation options are enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// The tenantId
        /// </summary>
        public int? TenantId { get; set; }

        /// <summary>
        /// The tenancyName
        /// </summary>
        public string TenancyName { get; set; }

        /// <summary>
        /// The tenantName
        /// </summary>
        public string TenantName { get; set; }

        /// <summary>
        /// A missing TenantId, or one of zero or below, counts as not configured.
        /// </summary>
        public bool IsTenantIdConfigured()
        {
            if (Enabled && TenantId.HasValue)
                return TenantId.Value > 0;

            return false;
        }
        /// <summary>
        /// A null or empty TenancyName counts as not preconfigured.
        /// </summary>
        public bool IsTenancyNamePreconfigured()
        {
            return Enabled && !String.IsNullOrEmpty(TenancyName);
        }
    }

}
