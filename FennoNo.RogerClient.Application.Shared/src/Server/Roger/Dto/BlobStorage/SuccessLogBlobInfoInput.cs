/*
 * Blob id and size, plus a MIME type fixed at application/zip.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;

public class SuccessLogBlobInfoInput
{
    public long Id { get; set; }

    public long Size { get; set; }

    public readonly string MimeType = "application/zip";
}
