/*
 * Base for event payloads that need a per-instance Guid identity.
 */
using System;

namespace FennoNo.RogerClient.Application.Shared.Events;

public abstract class EventData
{
    protected EventData()
    {
        // A fresh Guid for each instance unless the other constructor supplies one.
        Guid = Guid.NewGuid();
    }

    protected EventData(Guid guid)
    {
        Guid = guid;
    }

    public Guid Guid { get; }
}
