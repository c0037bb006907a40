/*
 * Fixed status texts for login and logout operations, one for each phase: in progress, succeeded,
 * finished failed, failed, and timed out.
 */
namespace FennoNo.RogerClient.Agent.Shared.Operations.Roger;

public static class OperationConstants
{
    #region Operations

    /// <summary>
    /// Being const, these strings are compiled into callers, so changing a text requires those
    /// callers to be rebuilt.
    /// </summary>
    public const string LoggingInStatusInfoDuringInProgress = "Logging user in...";
    public const string LoggingInStatusInfoAfterFinishedSuccessfully = "The user is logged in.";
    public const string LoggingInStatusInfoAfterFinishedFailed = "Login failed";
    public const string LoggingInStatusInfoWhenFailed = "User login failed";
    public const string LoggingInStatusInfoWhenTimeout = "The login operation timeouted.";

    public const string LoggingOutStatusInfoDuringInProgress = "Logging out user...";
    public const string LoggingOutStatusInfoAfterFinishedSuccessfully = "The user is logged out.";
    public const string LoggingOutStatusInfoAfterFinishedFailed = "Logout failed";
    public const string LoggingOutStatusInfoWhenFailed = "User logout failed";
    public const string LoggingOutStatusInfoWhenTimeout = "The logout operation timeouted.";

    #endregion
}
