using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Google;

/// <summary>
/// Catches Google's redirect after the user signs in in the browser: listens on redirectUri,
/// opens the browser on the sign-in page and returns the authorization code from the redirect.
/// </summary>
public class LocalServer
{
    public string redirectUri;

    /// <summary>
    /// Returns null when the redirect carries no code (e.g. the user declined); the wait ends with
    /// an OperationCanceledException when the cancellation comes first.
    /// </summary>
    public async Task<string> CaptureAuthorizationCode(string authUri, CancellationToken cancellation)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        Process.Start(new ProcessStartInfo { FileName = authUri, UseShellExecute = true });

        var context = await listener.GetContextAsync().WaitAsync(cancellation).ConfigureAwait(false);
        var code = context.Request.QueryString["code"];

        var page = Encoding.UTF8.GetBytes(code == null
            ? "<html><body>Sign-in failed. You can close this window.</body></html>"
            : "<html><body>Signed in. You can close this window.</body></html>");
        context.Response.ContentType = "text/html";
        context.Response.ContentLength64 = page.Length;
        await context.Response.OutputStream.WriteAsync(page).ConfigureAwait(false);
        context.Response.Close();

        return code;
    }
}
