/*
 * Generic response envelope holding a typed Result, a target URL, a success flag, an error and an
 * unauthorized flag. Factory methods build failed and empty outcomes, and three cached instances
 * cover the common empty cases.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;

public class RogerResponseBase<TResult>
{
    public TResult Result { get; set; }

    public string TargetUrl { get; set; }

    public bool Success { get; set; }

    /// <summary>
    /// Builds a failed envelope whose error holds only the message; Code stays 0, Result default
    /// and UnAuthorizedRequest false.
    /// </summary>
    public static RogerResponseBase<TResult> CreateWithError(string error)
    {
        return new RogerResponseBase<TResult>
        {
            Success = false,
            Error = new RogerErrorResponse
            {
                Message = error
            }
        };
    }

    private static RogerResponseBase<TResult> CreateEmptySuccess()
    {
        return new RogerResponseBase<TResult>
        {
            Success = true
        };
    }

    private static RogerResponseBase<TResult> CreateEmptyUnAuthorized()
    {
        return new RogerResponseBase<TResult>
        {
            Success = false,
            Error = new RogerErrorResponse
            {
                Message = "Unauthorized request"
            },
            UnAuthorizedRequest = true
        };
    }

    public RogerErrorResponse Error { get; set; }

    public bool UnAuthorizedRequest { get; set; }

    /// <summary>
    /// Each closed type, such as RogerResponseBase&lt;string&gt;, gets its own three instances
    /// shared by every caller; their properties stay settable, so a change made through one is seen
    /// by all. EmptyError carries an error whose Message is null.
    /// </summary>
    public static RogerResponseBase<TResult> EmptyError { get; } = CreateWithError(null);

    public static RogerResponseBase<TResult> EmptySuccess { get; } = CreateEmptySuccess();

    public static RogerResponseBase<TResult> EmptyUnAuthorized { get; } = CreateEmptyUnAuthorized();
}
