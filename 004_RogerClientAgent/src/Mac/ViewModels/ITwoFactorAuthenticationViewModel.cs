using RogerClient.Agent.Services;

using AppKit;
using Foundation;
using System;
using System.Collections.Generic;

namespace RogerClient.Agent.Mac.ViewModels;

/// <summary>
/// Shows the second sign-in step and raises CodedExiredEvent when the code times out.
/// </summary>
public interface ITwoFactorAuthenticationViewModel
{
    event EventHandler<CodeExpiredEventArgs> CodedExiredEvent;

    /// <summary>
    /// The credentials model is passed in so this step can return to it; the timeout is in
    /// twoFactorAuthTimeOut units.
    /// </summary>
    void ShowWindow(NSObject parent, ICredentialsAuthenticationViewModel tenantAdminViewModel, long userId, IList<string> providers,
        int tenantId, int twoFactorAuthTimeOut);

    void CloseWindow();
}
