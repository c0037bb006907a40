/*
 * Values run zero to six implicitly, then BlobStorage jumps to eight, skipping seven.
 */
namespace FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;

public enum JobLocation
{
	Printer = 0,
	LocalNetworkSpooler,
	OneDrive,
	DropBox,
	GoogleDrive,
	Box,
	iCloud,
	BlobStorage = 8
}
