using System;
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared
{
    /// <summary>
    /// Print job as tracked by the client and serialized with Newtonsoft.Json.
    /// </summary>
    [Serializable]
    public class Job
    {
        #region Properties

        /// <summary>
        /// The ID of the job given by the job manager.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        public string FilePath { get; set; }

        public string Sender { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Defaults to local creation time; the copy constructor overwrites it with the source
        /// value.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.Now;

        public string Queue { get; set; }

        /// <summary>
        /// Name of the client (PC) from which the Job was originally sent.
        /// </summary>
        public string HostName { get; set; }

        public long Size { get; set; }

        public bool CreatedOnServer { get; set; }

        public bool FinishedOnServer { get; set; }

        public JobState State { get; set; }

        /// <summary>
        /// Serialized under the key "job", not "JobInfo".
        /// </summary>
        [JsonProperty("job")]
        public JobInfo JobInfo { get; set; }

        public string PrinterName { get; set; }

        /// <summary>
        /// is Cloud Spooling Job <see cref="JobType"/>
        /// </summary>
        [JsonIgnore]
        [Obsolete("Use JobType instead.")]
        public bool IsCloudSpooling { get; set; }

        /// <summary>
        /// Type of printing. SEE <see cref="JobType"/> for more information.
        /// </summary>
        [JsonProperty("job_type")]
        public JobType JobType { get; set; }

        public bool IsPdf { get; set; }
        #endregion Properties
        public Job()
        { }

        /// <summary>
        /// Shallow copy: JobInfo is shared with the source job, so changing it affects both.
        /// </summary>
        public Job(Job job)
        {
            Id = job.Id;
            Name = job.Name;
            FilePath = job.FilePath;
            Sender = job.Sender;
            UserName = job.UserName;
            Created = job.Created;
            Queue = job.Queue;
            HostName = job.HostName;
            Size = job.Size;
            CreatedOnServer = job.CreatedOnServer;
            FinishedOnServer = job.FinishedOnServer;
            State = job.State;
            JobInfo = job.JobInfo;
            PrinterName = job.PrinterName;
            JobType = job.JobType;
            IsPdf = job.IsPdf;
        }
    }
}
