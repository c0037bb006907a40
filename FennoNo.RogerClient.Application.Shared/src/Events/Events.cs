/*
 * Declares the payload types published on the message hub, one class per kind of event, so
 * subscribers tell events apart by type. Some carry jobs, tokens, profiles or printer data; others
 * are empty and the type alone is the signal. Types deriving from EventData also get a Guid from
 * that base. When a payload makes a JSON round trip through EventsHelper, Newtonsoft rebuilds
 * get-only types through their constructor by matching parameter names to property names, so those
 * names must keep matching.
 */
using System;
using FennoNo.RogerClient.Application.Shared.Events.Extensions;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

namespace FennoNo.RogerClient.Application.Shared.Events;

/// <summary>
/// The "job" parameter matches the Job property, which is what lets JSON deserialization fill this
/// get-only property.
/// </summary>
[Serializable]
public class JobReceivedEventData
{
    public JobReceivedEventData(Job job)
    {
        Job = job;
    }

    public Job Job { get; }
}

[Serializable]
public class LpmJobReceivedEventData
{
    /// <summary>
    /// "lpmJob" matches LpmJob case-insensitively, which keeps the JSON constructor match working.
    /// </summary>
    public LpmJobReceivedEventData(Job lpmJob)
    {
        LpmJob = lpmJob;
    }

    public Job LpmJob { get; }
}

public class TokenRefreshedEventArgs
{
    public TokenRefreshedEventArgs(Reference reference, Token token)
    {
        Reference = reference;
        Token = token;
    }

    public Reference Reference { get; }
    public Token Token { get; }
}

/// <summary>
/// This Guid is its own property, not the EventData identity, because the class does not derive
/// from EventData.
/// </summary>
public class TokenInvalidatedEventData
{
    public TokenInvalidatedEventData(Reference reference, Guid guid)
    {
        Reference = reference;
        Guid = guid;
    }

    public Reference Reference { get; }
    public Guid Guid { get; }
}

/// <summary>
/// Empty marker type: subscribers react to receiving it, not to any content.
/// </summary>
[Serializable]
public class SettingsChanged
{
}

public class GetBackendTenantTokensRequestEventData
{
}

public class UnlinkTenantEventData
{
}

public class IpcConnectedEventData : EventArgs
{
    public IpcConnectedEventData(string ipPort)
    {
        IpPort = ipPort;
    }

    public string IpPort { get; }
}

public class IpcConnectionFailedEventData : EventArgs
{
}

public class IpcDisconnected : EventArgs
{
}

public class ServerInfoChangedEventArgs
{
    public ServerInfoChangedEventArgs(ServerInfoEventData serverInfo)
    {
        ServerInfo = serverInfo;
    }

    public ServerInfoEventData ServerInfo { get; }
}

public class UserLoggedInRogerEventData : EventData
{
    /// <summary>
    /// Leaves Tokens null; subscribers must expect a login event without tokens.
    /// </summary>
    public UserLoggedInRogerEventData()
    { }

    public UserLoggedInRogerEventData(RogerAuthenticationTokensResponse tokens)
    {
        Tokens = tokens;
    }

    public RogerAuthenticationTokensResponse Tokens { get; }
}

public class UserLogedInRogerTryTenantInstallEventData
{
    public UserLogedInRogerTryTenantInstallEventData(RogerAuthenticationTokensResponse tokens)
    {
        Tokens = tokens;
    }

    public RogerAuthenticationTokensResponse Tokens { get; }
}

public class UserLoggedOutFromRogerEventData : EventData
{
    /// <summary>
    /// Only gains the base Guid; carries nothing else.
    /// </summary>
    public UserLoggedOutFromRogerEventData() { }
}


public class MessageToUserEventData : EventData
{
    public MessageToUserEventData(string message)
    {
        Message = message;
    }

    public string Message { get; }
}

public class UserProfileUpdatedEventData
{
    public UserProfileUpdatedEventData(UserProfile userProfile)
    {
        UserProfile = userProfile;
    }

    public UserProfile UserProfile { get; }
}

/// <summary>
/// No constructor, so both values are set by object initializer and may be left null.
/// </summary>
public class RegionProviderNotFoundEventData
{
    public string RegionId { get; set; }

    public string ErrorMessage { get; set; }
}

public class ReleasingJobToPrinterEvent
{
    public ReleasingJobToPrinterEvent(string printerName, string jobId)
    {
        PrinterName = printerName;
        JobId = jobId;
    }

    public string PrinterName { get; }
    public string JobId { get; }
}

public class ShowFallbackPrintingEventData
{
    public ShowFallbackPrintingEventData(Job job, UserProfile profile)
    {
        Job = job;
        Profile = profile;
    }

    /// <summary>
    /// Unlike most payloads here, these are settable, so a subscriber can replace the job or
    /// profile on the shared instance.
    /// </summary>
    public Job Job { get; set; }

    public UserProfile Profile { get; set; }
}

public class FbJobReleaseEventData
{
    public FbJobReleaseEventData(Job job, FbPrinterData fbPrinter, UserProfile userProfile)
    {
        Job = job;
        FbPrinter = fbPrinter;
        UserProfile = userProfile;
    }

    public Job Job { get; private set; }
    public FbPrinterData FbPrinter { get; private set; }
    public UserProfile UserProfile { get; private set; }
}

public class FbJobDeleteEventData
{
    public FbJobDeleteEventData(Job job)
    {
        this.Job = job;
    }

    public Job Job { get; private set; }
}

public class FbJobReleasedResultEventData
{
    /// <summary>
    /// A public field that stays false unless set, so an unset result reads as not released.
    /// </summary>
    public bool IsReleased;
}

public class StoreFallbackPrinterProfileEventData
{
    public StoreFallbackPrinterProfileEventData(FbPrinterData fbPrinterData)
    {
        FbPrinterData = fbPrinterData;
    }

    public FbPrinterData FbPrinterData { get; private set; }
}

public class RequestAgentLogEventData
{

}

public class ResponseAgentLogEventData
{
    /// <summary>
    /// Starts as an empty string rather than null, so readers can use it without a null check.
    /// </summary>
    public string AgentLogFilePath { get; set; } = string.Empty;
}
