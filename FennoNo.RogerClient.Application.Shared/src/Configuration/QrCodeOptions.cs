namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    /// <summary>
    /// QR sign-in is off unless configured, and the hide timeout defaults to 120 seconds.
    /// </summary>
    public class QrCodeOptions
    {
        public bool AllowQrAuthentication { get; set; }

        /// <summary>
        /// Timeout in seconds till windows will be hidden.
        /// </summary>
        public int HideWindowInSeconds { get; set; } = 120;
    }
}
