/*
 * Request naming a user id and the two-factor provider to use.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

public class RogerTwoFactorAuthInput
{
    public long UserId { get; set; }
    public string Provider { get; set; }
}
