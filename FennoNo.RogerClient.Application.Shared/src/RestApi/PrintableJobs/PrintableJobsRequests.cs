using System;
using System.Collections.Generic;

namespace FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;

/// <summary>
/// A job spooled on this computer, reported so the user can release it later. With an expiration
/// of 0 days the job never expires (ExpireOn is null).
/// </summary>
public class CreateByDesktopClientRequest
{
    public CreateByDesktopClientRequest(Job job, int expirationInDays)
    {
        JobId = job.Id;
        DisplayName = job.Name;
        UserName = job.UserName;
        HostName = job.HostName;
        PrinterName = job.PrinterName;
        Size = job.Size;
        FileCreatedAt = job.Created;
        IsPdf = job.IsPdf;
        JobInfo = job.JobInfo;
        ExpireOn = expirationInDays > 0 ? DateTime.Now.AddDays(expirationInDays) : null;
    }

    public string JobId { get; }
    public string DisplayName { get; }
    public string UserName { get; }
    public string HostName { get; }
    public string PrinterName { get; }
    public long Size { get; }
    public DateTime FileCreatedAt { get; }
    public bool IsPdf { get; }
    public JobInfo JobInfo { get; }
    public DateTime? ExpireOn { get; }
}

/// <summary>
/// A job already uploaded to the user's cloud storage under JobIdOnCloud.
/// </summary>
public class CreateInCloudByDesktopClientRequest : CreateByDesktopClientRequest
{
    public CreateInCloudByDesktopClientRequest(Job job, int expirationInDays, string jobIdOnCloud, string mimeType, JobLocation jobLocation)
        : base(job, expirationInDays)
    {
        JobIdOnCloud = jobIdOnCloud;
        MimeType = mimeType;
        Location = jobLocation;
    }

    public string JobIdOnCloud { get; }
    public string MimeType { get; }
    public JobLocation Location { get; }
}

/// <summary>
/// A job printed locally and seen by the print monitor, reported for accounting.
/// </summary>
public class AddJobInfoLpmByDesktopClientRequest
{
    public AddJobInfoLpmByDesktopClientRequest(DesktopClientJob job)
    {
        JobId = job.Id;
        DisplayName = job.Name;
        UserName = job.UserName;
        UserId = job.UserId;
        PrinterName = job.PrinterName;
        Released = job.Released;
        JobInfo = job.JobInfo;
    }

    public string JobId { get; }
    public string DisplayName { get; }
    public string UserName { get; }
    public int UserId { get; }
    public string PrinterName { get; }
    public DateTime Released { get; }
    public JobInfo JobInfo { get; }
}

/// <summary>
/// Jobs the server should keep; every other job of this desktop client is deleted there.
/// </summary>
public class DeleteAllByDesktopClientInput
{
    public List<string> ExcludedJobIds { get; set; }
}
