/*
 * Supplies a native window handle, or null, as a nullable IntPtr.
 */
using System;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft
{
    public interface IWindowHandleProvider
    {
        IntPtr? GetWindowHandle();
    }
}
