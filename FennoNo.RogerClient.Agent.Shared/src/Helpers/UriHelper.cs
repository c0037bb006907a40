using System;
using System.Web;

namespace FennoNo.RogerClient.Agent.Shared.Helpers;

public static class UriHelper
{
    /// <summary>
    /// The user code of a verification link ("...?user_code=ABCD1234"), or an empty string.
    /// </summary>
    public static string GetCodeValueFromUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        return HttpUtility.ParseQueryString(uri.Query)["user_code"] ?? string.Empty;
    }
}
