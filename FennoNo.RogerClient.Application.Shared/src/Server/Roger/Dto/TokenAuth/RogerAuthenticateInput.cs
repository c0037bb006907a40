/*
 * Login credentials: user name or email, password and a two-factor verification code.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

public class RogerAuthenticateInput
{
    public string UserNameOrEmailAddress { get; set; }
    public string Password { get; set; }
    public string TwoFactorVerificationCode { get; set; }
}
