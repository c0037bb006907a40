/*
 * Declares the Roger server calls a desktop client makes: authenticating, pairing, logging in and
 * fetching tokens, sending its info and service logs, reading its settings, and tracking log blob
 * uploads. Every call returns its result wrapped in RogerResponseBase.
 */
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

namespace FennoNo.RogerClient.Application.Server.Roger;

public interface IRogerClient
{
	/// <summary>
	/// Reference is nullable and optional here and on DesktopClient_Token, but must be given on
	/// Pair and Login.
	/// </summary>
	public Task<RogerResponseBase<RogerDesktopClientAuthenticationResponse>> DesktopClient_Authenticate(RogerDesktopClientAuthenticateInput input, Reference? reference = null);
	public Task<RogerResponseBase<RogerDesktopClientAuthenticationResponse>> DesktopClient_Pair(RogerDesktopClientPairInput input, Reference reference);
	public Task<RogerResponseBase<RogerDesktopClientAuthenticationResponse>> DesktopClient_Login(RogerDesktopClientLoginInput input, Reference reference);
	public Task<RogerResponseBase<RogerDesktopClientTokenResponse>> DesktopClient_Token(RogerDesktopClientTokenInput input, Reference? reference = null);
	/// <summary>
	/// The payload type is object, so callers can inspect only the response wrapper, not a typed
	/// result; the service log and blob cancel and success calls work the same way.
	/// </summary>
	public Task<RogerResponseBase<object>> DesktopClients_SetInfoByDesktopClient(RogerDesktopClientSetInfoInput input);
	public Task<RogerResponseBase<DesktopClientOptions>> DesktopClients_GetSettingsByDesktopClient(RogerDekstopClientGetSettingsInput input);
	public Task<RogerResponseBase<object>> DesktopClient_ServiceLogByDesktopClient(RogerDesktopClientServiceLog input);
	public Task<RogerResponseBase<CreateBlobInfoResponse>> BlobStorage_CreateLogBlobInfoByDesktopClient(CreateBlobInfoInput input);
	public Task<RogerResponseBase<object>> BlobStorage_CancelBlobUpLoadByDesktopClient(CancelLogBlobInfoInput input);
	public Task<RogerResponseBase<object>> BlobStorage_SuccessBlobUpLoadByDesktopClient(SuccessLogBlobInfoInput input);
}
