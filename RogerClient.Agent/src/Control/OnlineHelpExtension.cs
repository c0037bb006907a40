/*
 * Opens a help page by building a redirect URL from id, version and language and handing it to the
 * shell.
 */
using System.Diagnostics;

namespace RogerClient.Agent.Control
{
    public static class OnlineHelpExtension
    {
        public static void ShowOnlineHelp(string id, string lang, string version)
        {
            string url = $"http://redirect.fennono.cz/?id={id}&version={version}&l={lang}";
            // UseShellExecute lets the OS open the URL with its default handler instead of running
            // it as a program.
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = url
            });
        }
    }
}
