using System;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Authentication;

namespace FennoNo.RogerClient.Agent.Shared.Events;

/// <summary>
/// Services whose work can end with the user having to act (sign in, pick a printer).
/// </summary>
public interface IInteractiveActionRequired
{
    event EventHandler<InteractiveActionFinishedEventArgs> InteractiveActionFinished;
}

public class InteractiveActionFinishedEventArgs : EventArgs
{
}

public class PendingActionRequiredEventArgs : EventArgs
{
}

public class AuthenticationFailedEventArgs : EventArgs
{
    public AuthenticationFailedEventArgs(string message)
    {
        Message = message;
    }

    public string Message { get; }
}

public class AuthenticationStartedEventArgs : EventArgs
{
    public AuthenticationStartedEventArgs(Reference reference, AuthenticateResponse authenticationRequest)
    {
        Reference = reference;
        AuthenticationRequest = authenticationRequest;
    }

    public Reference Reference { get; }

    public AuthenticateResponse AuthenticationRequest { get; }
}

public class AuthenticationFinishedEventArgs : EventArgs
{
    public AuthenticationFinishedEventArgs(bool success, Reference reference, Token token)
    {
        Success = success;
        Reference = reference;
        Token = token;
    }

    public bool Success { get; }

    public Reference Reference { get; }

    public Token Token { get; }
}

public class TenantAuthenticationStartedEventArgs : EventArgs
{
}

public class TenantAuthenticationFinishedEventArgs : EventArgs
{
    public TenantAuthenticationFinishedEventArgs(TenantIdentity tenantIdentity)
    {
        TenantIdentity = tenantIdentity;
    }

    public TenantIdentity TenantIdentity { get; }
}

/// <summary>
/// A null identity means the client is no longer linked to a tenant.
/// </summary>
public class TenantIdentityChangedEventArgs : EventArgs
{
    public TenantIdentityChangedEventArgs(TenantIdentity tenantIdentity)
    {
        TenantIdentity = tenantIdentity;
    }

    public TenantIdentity TenantIdentity { get; }
}

public class TenantIndentifyTenancyNameFinishedEventArgs
{
}

public class TenantProvidersChangedEventArgs : EventArgs
{
}

public class UserLoggedInEventArgs : EventArgs
{
    public UserLoggedInEventArgs(UserProfile userProfile)
    {
        UserProfile = userProfile;
    }

    public UserProfile UserProfile { get; }
}

public class UserLogoutedEventArgs : EventArgs
{
    public UserLogoutedEventArgs(UserProfile userProfile)
    {
        UserProfile = userProfile;
    }

    public UserProfile UserProfile { get; }
}

/// <summary>
/// Raised with true when a login starts and with false when it ends, whatever its outcome.
/// </summary>
public class UserLoginRequestEventArgs : EventArgs
{
    public UserLoginRequestEventArgs(bool isStarting)
    {
        IsStarting = isStarting;
    }

    public bool IsStarting { get; }
}

/// <summary>
/// Raised with true when a logout starts and with false when it ends.
/// </summary>
public class UserLogoutRequestEventArgs : EventArgs
{
    public UserLogoutRequestEventArgs(bool isStarting)
    {
        IsStarting = isStarting;
    }

    public bool IsStarting { get; }
}

/// <summary>
/// Published when work waits for a signed-in user; the agent answers by showing the login window.
/// </summary>
public class UserLoginRequiredEventArgs
{
}
