namespace FennoNo.RogerClient.Application.Shared.Authorization.Google
{
    /// <summary>
    /// Configuration for Google authentication
    /// </summary>
    public class GoogleAuthenticationOptions
    {
        /// <summary>
        /// Authorization timeout in seconds
        /// </summary>
        public int AuthorizationTimeoutInSeconds { get; set; }

        /// <summary>
        /// Local redirect port
        /// </summary>
        public int UriRedirectPort { get; set; }
    }
}
