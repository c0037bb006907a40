/*
 * Request body holding only the long id of a blob record.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;

public class CancelLogBlobInfoInput
{
    public long Id { get; set; }
}
