using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Models;
using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.RestApi;
/// <summary>
/// Every operation is keyed by Reference, so each Reference member names one token slot. Load can
/// restore only tokens that were added with saveToSettings set to true. The guid on
/// InvalidateTokenAsync is optional and defaults to null.
/// </summary>
public interface ITokenManager
{
	/// <summary>
	/// Event handler to inform when token is invalidated
	/// </summary>
	public event EventHandler<TokenInvalidatedEventData> TokenInvalidated;

	/// <summary>
	/// Add permanently or temporary token for specific client. 
	/// </summary>
	/// <param name="token">Add token for current client</param>
	/// <param name="reference">Specify client</param>
	/// <param name="saveToSettings">Data are store if flag is set to true</param>
	void AddToken(Token token, Reference reference, bool saveToSettings = true);

	/// <summary>
	/// Remove token using reference as key from dictionary and remove dependent file if needed
	/// </summary>
	/// <param name="reference">Determines token</param>
	void RemoveToken(Reference reference);

	/// <summary>
	/// Read saved accesses from secure storage 
	/// </summary>
	void Load();

	/// <summary>
	/// Refresh token using refresh token from Roger server if necessary
	/// </summary>
	/// <param name="reference">Determine client</param>
	Task<Token> RefreshTokenAsync(Reference reference);

	/// <summary>
	/// Invalidate token
	/// </summary>
	/// <param name="reference">Determine client</param>
	/// <returns>True if method was successfull</returns>
	Task<bool> InvalidateTokenAsync(Reference reference, Guid? guid = null);

	/// <summary>
	/// Get acces token by reference
	/// </summary>
	Token GetToken(Reference reference);

	/// <summary>
	/// Drop manager to its start position when app starts (no auth token)
	/// </summary>
	void Reset();
}
