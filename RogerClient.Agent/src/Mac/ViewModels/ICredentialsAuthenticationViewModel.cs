/*
 * Declares showing a credentials window under a parent with optional tenant details, and
 * submitting a verification code asynchronously.
 */
using AppKit;
using Foundation;
using System.Threading.Tasks;

namespace RogerClient.Agent.Mac.ViewModels;

public interface ICredentialsAuthenticationViewModel
{
    void ShowWindow(NSObject parent, int? tenantId, string tenancyName, bool allowChangeTenant);

    Task SetVerificationCodeAndAuthorizeAsync(string verificationCode, int tenantId);
}
