/*
 * Stored print job record returned after a document upload: ids, display name, sizes, URL, expiry,
 * location and origin codes, printed flag, path, print parameters, timestamps, MIME type and job
 * name.
 */
using System;
using System.Collections.Generic;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;

public class PrintableJobBlobStorage
{
    public int Id { get; set; }

    public string DisplayName { get; set; }

    public string JobId { get; set; }

    /// <summary>
    /// Size is an int here, so it tops out at int.MaxValue, while PrintableJob.Size is a long.
    /// </summary>
    public int Size { get; set; }

    public string SizeHumanized { get; set; }

    public string Url { get; set; }

    public DateTime ExpireIn { get; set; }

    public int Location { get; set; }

    public int Origin { get; set; }

    public bool IsPrinted { get; set; }

    public string Path { get; set; }

    public Dictionary<string, string> PrintParameters { get; set; }

    public DateTime CreationTime { get; set; }

    public DateTime LastModificationTime { get; set; }

    public string MimeType { get; set; }

    public string PjlJobName { get; set; }
}

public class SuccessDocumentBlobInfoResponse
{
    public PrintableJobBlobStorage PrintableJobBlobStorage { get; set; }
}
