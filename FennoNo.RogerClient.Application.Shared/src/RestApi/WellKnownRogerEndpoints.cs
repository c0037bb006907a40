/*
 * Collects relative Roger server paths as string constants, each starting with a slash so it can
 * be appended to a base address. Paths for desktop client and token authentication sit directly
 * under /api, while application service paths sit under /api/services/app.
 */
namespace FennoNo.RogerClient.Application.Shared.RestApi;

public static class WellKnownRogerEndpoints
{
	/// <summary>
	/// Pair, Authenticate, Token, Login and RefreshToken share the /api/DesktopClient prefix, so
	/// these five differ only in their last segment.
	/// </summary>
	public const string DesktopClientPair = "/api/DesktopClient/Pair";
	public const string DesktopClientAuthenticate = "/api/DesktopClient/Authenticate";
	public const string DesktopClientToken = "/api/DesktopClient/Token";
	public const string DesktopClientLogin = "/api/DesktopClient/Login";
	public const string DesktopClientRefreshToken = "/api/DesktopClient/RefreshToken";

	public const string DesktopClientsSetInfo = "/api/services/app/DesktopClients/SetInfoByDesktopClient";
	public const string DesktopClientsGetSettings = "/api/services/app/DesktopClients/GetSettingsByDesktopClient";

	/// <summary>
	/// The Profile and Account lookups end in ByDesktopClient, as do the log, job and blob storage
	/// service paths below.
	/// </summary>
	public const string GetCurrentTenantInfo = "/api/services/app/Profile/GetCurrentTenantInfoByDesktopClient";
	public const string AccountIsTenantAvailable = "/api/services/app/Account/IsTenantAvailableByDesktopClient";

	public const string AppServiceLog = "/api/services/app/Log/LogByDesktopClient";
	/// <summary>
	/// The TokenAuth paths cover password sign-in, sending a two-factor code, external token,
	/// authorization code and OpenId sign-in, plus token refresh.
	/// </summary>
	public const string TokenAuthAuthenticate = "/api/TokenAuth/Authenticate";
	public const string TokenAuthSendTwoFactorAuthCode = "/api/TokenAuth/SendTwoFactorAuthCode";
	public const string TokenAuthExternalAuthenticate = "/api/TokenAuth/ExternalAuthenticate";
	public const string TokenAuthExternalAuthenticateByAuthorizationCode = "/api/TokenAuth/ExternalAuthenticateByAuthorizationCode";
	public const string TokenAuthExternalAuthenticateOpenId = "/api/TokenAuth/ExternalOpenIdAuthenticate";
	public const string TokenAuthRefreshToken = "/api/TokenAuth/RefreshToken";
	public const string PrintableJobDeleteByDesktopClient = "/api/services/app/PrintableJobs/DeleteByDesktopClient";
	
	/// <summary>
	/// Log blob paths come in create, cancel and success forms, matching the three calls of
	/// IBlobStorageManager.
	/// </summary>
	public const string CreateLogBlobInfoByDesktopClient = "/api/services/app/BlobStorage/CreateLogBlobInfoByDesktopClient";
	public const string CancelBlobUploadByDesktopClient = "/api/services/app/BlobStorage/CancelBlobUploadByDesktopClient";
	public const string SuccessBlobUploadByDesktopClient = "/api/services/app/BlobStorage/SuccessBlobUploadByDesktopClient";

	/// <summary>
	/// Document paths sit under the same BlobStorage service, with create and success steps.
	/// </summary>
	public const string CreateDocumentByDesktopClient = "/api/services/app/BlobStorage/CreateDocumentByDesktopClient";
	public const string SuccessDocumentUploadByDesktopClient = "/api/services/app/BlobStorage/SuccessDocumentUploadByDesktopClient";
}
