/*
 * Has no members, so any JSON object maps onto an empty instance.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

public class RogerTwoFactorAuthResponse
{
}
