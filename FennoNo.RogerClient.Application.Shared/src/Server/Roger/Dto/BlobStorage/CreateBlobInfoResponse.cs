/*
 * Blob record with its id, name, container and expiry, and a response wrapping it with an item
 * string, a URI and its own expiry time.
 */
using System;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;

[Serializable]
public class Blob
{
    public long Id { get; set; }

    public string Name { get; set; }

    public string Container { get; set; }

    public DateTime ExpireAt { get; set; }
}

public class CreateBlobInfoResponse
{
    public Blob Blob { get; set; }

    public string Item { get; set; }

    public string Uri { get; set; }

    public DateTime ExpireAt { get; set; }
}
