/*
 * Desktop client options: a list of printer profiles plus tenant blob storage settings, which hold
 * an enabled flag and an upload job size limit.
 */
using System;
using System.Collections.Generic;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

[Serializable]
public class BlobStorageTenantSettings
{
    public bool Enabled { get; set; }

    public int UploadJobMaxSizeMb { get; set; }

    /// <summary>
    /// Starts disabled with a zero limit, the same values C# gives by default, set out explicitly.
    /// </summary>
    public BlobStorageTenantSettings()
    {
        Enabled = false;
        UploadJobMaxSizeMb = 0;
    }

    /// <summary>
    /// Copies both values from another instance; passing null throws NullReferenceException.
    /// </summary>
    public BlobStorageTenantSettings(BlobStorageTenantSettings blobStorageTenantSettings)
    {
        Enabled = blobStorageTenantSettings.Enabled;
        UploadJobMaxSizeMb = blobStorageTenantSettings.UploadJobMaxSizeMb;
    }
}

public class DesktopClientOptions
{
    public List<PrinterProfile> PrinterProfiles { get; set; }

    public BlobStorageTenantSettings BlobStorageTenantSettings { get; set; }
}
