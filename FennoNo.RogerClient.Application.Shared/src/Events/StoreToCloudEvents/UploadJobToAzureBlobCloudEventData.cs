/*
 * Defines settable payloads for cloud job storage: one to delete a discarded blob job with a
 * message, one to upload to blob storage with blob info, and one to upload with an access token.
 * Each pairs the job with its location.
 */
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;

namespace FennoNo.RogerClient.Application.Shared.Events.StoreToCloudEvents
{
    public class DeleteAzureBlobDiscardedJobEventData
    {
        public Job Job { get; set; }

        public JobLocation JobLocation { get; set; }

        public string Message { get; set; }
    }

    public class UploadJobToAzureBlobCloudEventData
    {
        public CreateBlobInfoResponse CreateBlobInfo { get; set; }

        public Job Job { get; set; }

        public JobLocation JobLocation { get; set; }
    }

    public class UploadJobToCloudEventData
    {
        public string AccesToken { get; set; }

        public Job Job { get; set; }

        public JobLocation JobLocation { get; set; }
    }
}
