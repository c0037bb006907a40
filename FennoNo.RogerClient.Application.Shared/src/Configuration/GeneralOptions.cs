namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    /// <summary>
    /// General options for RogerClient.
    /// </summary>
    public class GeneralOptions
    {
        /// <summary>
        /// Server endpoint.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Show Tenant Unlink button or menu
        /// </summary>
        public string ShowTenantUnlink { get; set; }

        /// <summary>
        /// The flag indicates that single sign on is enabled or not.
        /// </summary>
        public bool UserSingleSignOn { get; set; }

        /// <summary>
        /// The flag indicates that fail over enabled or not.
        /// </summary>
        public bool FailOverEnabled { get; set; }

        /// <summary>
        /// Lpr port which lpm listens.
        /// </summary>
        public int LprPort { get; set; }

        /// <summary>
        /// The flag indicates that the client is running for demo purposes.
        /// </summary>
        public bool RunForDemo { get; set; }

        /// <summary>
        /// Printer spooler configuration.
        /// </summary>
        public PrinterSpoolerOptions PrinterSpoolerConfiguration { get; set; }

        /// <summary>
        /// Number of days before a job is expired. 0 never expire
        /// </summary>
        public int JobExpirationInDays { get; set; }

        /// <summary>
        /// The regionId that the client is connected to.
        /// </summary>
        public string RegionId { get; set; }

        /// <summary>
        /// ShowTenantUnlink is stored as text. Only a value that bool.TryParse reads as true, such
        /// as "true" or "True", enables it; null, empty or unparsable text gives false.
        /// </summary>
        public bool GetAllowShowTenantUnlink()
        {
            return bool.TryParse(ShowTenantUnlink, out var showTenantUnlink) && showTenantUnlink;
        }
    }
}
