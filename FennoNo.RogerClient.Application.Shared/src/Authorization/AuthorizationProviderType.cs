/*
 * Lists seven sign-in provider kinds; Unknown is zero, the default value.
 */
namespace FennoNo.RogerClient.Application.Shared.Authorization;

public enum AuthorizationProviderType
{
	Unknown = 0,
	Microsoft = 1,
	Google = 2,
	FennoNo = 3,
	Qr = 4,
	Facebook = 5,
	Twitter = 6
}
