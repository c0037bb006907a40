/*
 * Carries the blob storage tenant settings in a public field; marked serializable.
 */
using System;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

namespace FennoNo.RogerClient.Application.Shared.Events;

[Serializable]
public class DesktopClientSettingsEventData
{
    public DesktopClientSettingsEventData(BlobStorageTenantSettings blobStorageTenantSettings)
    {
        BlobStorageTenantSettings = blobStorageTenantSettings;
    }

    public BlobStorageTenantSettings BlobStorageTenantSettings;
}
