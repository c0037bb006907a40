/*
 * Request body holding only the name of the blob to create.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;

public class CreateBlobInfoInput
{
    public string Name { get; set; }
}
