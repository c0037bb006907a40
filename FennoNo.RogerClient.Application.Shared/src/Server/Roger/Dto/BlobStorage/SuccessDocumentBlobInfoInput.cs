/*
 * PrintableJob describes a job's file: expiry, display name, size, file times, MIME type, a job
 * name and print parameters. SuccessDocumentBlobInfoInput pairs it with a blob id.
 */
using System;
using System.Collections.Generic;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;

public class PrintableJob
{
    public DateTime ExpireOn { get; set; }

    public string DisplayName { get; set; }

    public long Size { get; set; }

    public DateTime FileCreatedAt { get; set; }

    public DateTime FileModifiedAt { get; set; }

    public string MimeType { get; set; }

    /// <summary>
    /// Free-form string key and value pairs; no keys are required by this type.
    /// </summary>
    public Dictionary<string, string> PrintParameters { get; set; }

    public string PjlJobName { get; set; }
}

public class SuccessDocumentBlobInfoInput
{
    public long Id { get; set; }
    public PrintableJob PrintableJob { get; set; }
}
