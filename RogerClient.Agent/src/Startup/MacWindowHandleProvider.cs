/*
 * macOS window handle provider that always returns a zero handle rather than null.
 */
using System;

using FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;

namespace RogerClient.Agent.Startup
{
    public class MacWindowHandleProvider : IWindowHandleProvider
    {
        public IntPtr? GetWindowHandle()
        {
            return IntPtr.Zero;
        }
    }
}
