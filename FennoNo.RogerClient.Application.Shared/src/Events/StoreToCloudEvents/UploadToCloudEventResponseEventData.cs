/*
 * Reports an upload's outcome: the result, the job, its id on the cloud, the MIME type and the job
 * location. The constructor sets all of them, but each stays settable afterwards.
 */
using FennoNo.RogerClient.Application.Shared.CloudStorage;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;

namespace FennoNo.RogerClient.Application.Shared.Events.StoreToCloudEvents
{
    public class UploadToCloudEventResponseEventData
    {
        public UploadToCloudEventResponseEventData(UploadToCloudResult result, Job job, string jobIdOnCloud, string mimeType, JobLocation jobLocation)
        {
            Result = result;
            Job = job;
            JobIdOnCloud = jobIdOnCloud;
            MimeType = mimeType;
            JobLocation = jobLocation;
        }

        public UploadToCloudResult Result { get; set; }
        public Job Job { get; set; }
        public string JobIdOnCloud { get; set; }
        public string MimeType { get; set; }

        public JobLocation JobLocation { get; set; }
    }
}
