using System.Runtime.CompilerServices;

namespace FennoNo.RogerClient.Application.Shared.Authorization.Extensions;

public static class AuthorizationProviderTypeExtensions
{
	/// <summary>
	/// Microsoft, Google, Facebook and Twitter count as external; an enum value with no arm here throws
	/// SwitchExpressionException rather than returning false.
	/// </summary>
	public static bool IsExternalAuthService(this AuthorizationProviderType providerType)
		=> providerType switch
		{
			AuthorizationProviderType.Unknown => false,
			AuthorizationProviderType.FennoNo => false,
			AuthorizationProviderType.Microsoft => true,
			AuthorizationProviderType.Google => true,
			AuthorizationProviderType.Qr => false,
			AuthorizationProviderType.Facebook => true,
			AuthorizationProviderType.Twitter => true,
			_ => throw new SwitchExpressionException(providerType)
		};
}
