using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

namespace FennoNo.RogerClient.Application.Shared.Configuration;

/// <summary>
/// Provides settings for architecture of Roger
/// </summary>

public interface IDesktopClientSettings
{
	/// <summary>
	/// printerProfileId may be null; a hash is passed with every lookup.
	/// </summary>
	PrinterProfile GetPrinterProfile(int? printerProfileId, string hash);
	PrinterProfile GetCurrentPrinterProfile();
	BlobStorageTenantSettings GetAzureBlobStorageProfile();
	void SetBlobStorageSettings(BlobStorageTenantSettings blobStorageTenantSettings);
}
