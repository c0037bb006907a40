using System.Globalization;

namespace FennoNo.RogerClient.Application.Shared.Authorization.Microsoft
{
    /// <summary>
    /// Configuration for Microsoft authentication.
    /// </summary>
    public class MicrosoftAuthenticationOptions
    {
        /// <summary>
        /// Default type of tenant (i.e. 'Azure' tenant name)
        /// (organizations - allow any azure user tenant)
        /// </summary>
        private const string DefaultTenantType = "organizations";

        /// <summary>
        /// Endpoint for Single Sign-On
        /// </summary>
        private const string DefaultAuthority = "https://login.microsoftonline.com/organizations/oauth2/v2.0";

        /// <summary>
        /// Domain or Azure tenant ID.
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// isSSO always returns the organizations authority. Otherwise {0} in AADInstance is filled
        /// with TenantId, or with TenantType when TenantId is empty; TenantType "common" puts
        /// "common" there. An AADInstance without {0} comes back unchanged. An empty AADInstance,
        /// or no tenant info at all, falls back to DefaultAuthority.
        /// </summary>
        public string GetAuthority(bool isSSO = false)
        {
            if (isSSO)
                return DefaultAuthority;

            bool hasInstance = !string.IsNullOrEmpty(AADInstance);

            bool hasTenantInfo = !string.IsNullOrEmpty(TenantId) || !string.IsNullOrEmpty(TenantType);

            if (hasInstance && hasTenantInfo)
            {
                // Use TenantId if provided, otherwise fallback to TenantType
                var tenantIdentifier = string.IsNullOrEmpty(TenantId) ? TenantType : TenantId;
                return string.Format(CultureInfo.InvariantCulture, AADInstance, tenantIdentifier);
            }

            return DefaultAuthority;
        }

        /// <summary>
        /// Type of tenant selection (common | organizations | consumers)
        /// </summary>
        public string TenantType { get; set; } = DefaultTenantType;

        /// <summary>
        /// Base authentication endpoint url
        /// </summary>
        public string AADInstance { get; set; } = "https://login.microsoftonline.com/{0}/oauth2/v2.0";
    }
}
