using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web;
using FennoNo.RogerClient.Application.Shared.Network;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft {
    /// <summary>
    /// Class to fire HTTP request to build the authorization URL at Microsoft
    ///  in order to get the Authorization code. This implementation is now only
    ///  used for Web Browser login type, supplying the correct parameters to build
    ///  the URL Query to enable the login screen in the browser.
    /// </summary>
    internal class MicrosoftAuthorizationCodeFlowBuilder {
        /// <summary>
        /// Opens the system browser on the Microsoft authorize endpoint and returns at once; it
        /// always returns null, so the authorization code has to be captured by whatever listens on
        /// the redirect URI.
        /// </summary>
        public static async Task<object?> Authenticate(
            string clientId,
            string authority,
            string[]? scopes = null,
            string prompt = "select_account",
            string responseType = "code",
            string responseMode = "query",
            string? correlationId = null,
            string? state = null,
            string? userName = null) {
            // A missing or empty state is replaced by a fresh GUID, so the request always carries
            // a state value.
            if (string.IsNullOrEmpty(state)) {
                state = Guid.NewGuid().ToString();
            }

            // The redirect URI is sent in the query and must match one registered for the client,
            // so changing the port here changes what the sign-in page accepts.
            const string redirectUri = "http://localhost:55555";
            var queryString = GetAsHttpQuery(
                clientId, scopes, prompt, responseType,
                responseMode, redirectUri, correlationId, state, userName
            );
            try {
                // concatenating the URL + verify if the authorize is there
                var url = authority;
                // Adds a trailing slash so "authorize/" is appended as a path segment rather than
                // glued to the last one.
                if (!url.EndsWith("/")) {
                    url = authority + "/";
                }

                // An authority already ending in "authorize" or "authorize/" is left as is.
                if (!url.EndsWith("authorize/", StringComparison.OrdinalIgnoreCase)) {
                    url += "authorize/";
                }

                // replacing the query string
                var uriBuilder = new UriBuilder(url) { Query = queryString };
                // The returned port is not used in building the URL.
                var ipPort = NetworkHelper.FindFreeLocalhostPort();
                // UseShellExecute hands the URL to the default browser; without it the URL would
                // be started as an executable.
                var startInfo = new ProcessStartInfo() { UseShellExecute = true, FileName = uriBuilder.ToString() };
                // calling the url to the browser
                Process.Start(startInfo);
            } catch (Exception) {
            }

            return null;
        }


        /// <summary>
        /// Builds the URL-encoded query; scopes are space-joined, e.g. ["openid","email"] becomes
        /// scope=openid+email.
        /// </summary>
        public static string GetAsHttpQuery(string clientId, string[]? scopes, string prompt, string responseType, string responseMode, string redirectUri, string? correlationId, string? state, string? userName) {
            var joinedScopes = string.Empty;
            if (scopes != null) {
                joinedScopes = string.Join(' ', scopes);
            }

            // Parsing an empty string yields a collection whose ToString() URL-encodes the values,
            // unlike a plain NameValueCollection.
            var queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString["client_id"] = clientId;
            queryString["response_type"] = responseType;
            queryString["response_mode"] = responseMode;
            queryString["prompt"] = prompt;
            // An empty or null scope list leaves the scope parameter out entirely.
            if (!string.IsNullOrEmpty(joinedScopes)) {
                queryString["scope"] = joinedScopes;
            }

            queryString["state"] = state;

            if (!string.IsNullOrEmpty(userName)) {
                queryString["login_hint"] = userName;
            }

            queryString["redirect_uri"] = redirectUri;
            return queryString.ToString();
        }
    }
}
