/*
 * Creates a log blob record by name; the cancel and success calls take a long id, and success also
 * takes a size.
 */
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Logging;

public interface IBlobStorageManager
{
	Task<CreateBlobInfoResponse> CreateLogBlobInfoAsync(string name);

	Task CancelBlobUpLoad(long id);

	Task SuccessBlobUploaded(long id, long size);
}
