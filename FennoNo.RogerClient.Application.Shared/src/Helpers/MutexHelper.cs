/*
 * Creates a named mutex for each Windows user in the Global kernel namespace, so the name is
 * visible across sessions. The name joins the given app GUID with the current user name.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace FennoNo.RogerClient.Application.Shared.Helpers;

public static class MutexHelper
{
    public static Mutex CreateMutexUpToOS(string appGuid)
    {
        var currentUser = GetCurrentWindowsUserName();
        var globalKernelObjectName = StringUtils.Combine(@"Global\" + appGuid, currentUser, "_");

        // Not initially owned; the caller must acquire it with WaitOne.
        return new Mutex(false, globalKernelObjectName);
    }

    private static string GetCurrentWindowsUserName()
    {
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return WindowsIdentity.GetCurrent()?.Name?.Split("\\")?.Last();
            }

            // Any failure while reading the name leaves it null.
            return Environment.UserName;
        }
        catch (Exception)
        {
        }

        return null;
    }
}
