/*
 * Holds nullable access and refresh token lifetimes, both measured in seconds.
 */
namespace FennoNo.RogerClient.Application.Shared.Authorization.Configuration;

public class AuthorizationOptions
{
	public int? AccessTokenExpirationInSeconds { get; set; }
	public int? RefreshTokenExpirationInSeconds { get; set; }
}
