/*
 * Reports an upload outcome; Succeed is zero, so it is the default.
 */
namespace FennoNo.RogerClient.Application.Shared.CloudStorage;

public enum UploadToCloudResult
{
	Succeed,
	SourceFileNotFound,
	CloudError
}
