using RogerClient.Agent.Services;

using AppKit;
using Foundation;
using System;
using System.Collections.Generic;

namespace RogerClient.Agent.Mac.ViewModels;

/// <summary>
/// Shows the second sign-in step and raises CodeExpiredEvent when the code times out.
/// </summary>
public interface ITwoFactorAuthenticationViewModel
{
    event EventHandler<CodeExpiredEventArgs> CodeExpiredEvent;

    /// <summary>
    /// The credentials model is passed in so this step can return to it; the timeout is in
    /// seconds.
    /// </summary>
    void ShowWindow(NSObject parent, ICredentialsAuthenticationViewModel credentialsAuthenticationViewModel, long userId, IList<string> providers,
        int tenantId, int twoFactorAuthTimeOut);

    void CloseWindow();
}
