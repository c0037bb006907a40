/*
 * Declares showing a QR authentication window under a parent for a tenant identity with an
 * optional tenant id, and closing it.
 */
using AppKit;
using Foundation;

using FennoNo.RogerClient.Application.Shared.Models;

namespace RogerClient.Agent.Mac.ViewModels;

public interface IQrAuthenticationViewModel
{
    void ShowWindow(NSObject parent, TenantIdentity tenantIdentity, int? tenantId = default);

    void CloseWindow();
}
