/*
 * Moves hub events between processes as JSON text. Serialize wraps an object in a Message envelope
 * holding the type's full name and the object's own JSON. DeserializeAndPublish reverses this on
 * the receiving side: it resolves the name to a loaded type, deserializes the payload as that type
 * and publishes it on the local hub. A process-wide cache maps names to types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FennoNo.RogerClient.Application.Shared.Events.Extensions;
using FennoNo.RogerClient.Application.Shared.Logging;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using JsonSerializationException = Newtonsoft.Json.JsonSerializationException;

namespace FennoNo.RogerClient.Application.Shared.Events;

[Serializable]
public struct Message
{
    public string Type { get; set; }
    public string Payload { get; set; }
}

public static class EventsHelper
{
    /// <summary>
    /// Shared by all threads; guarded by the lock in GetTypeByName. Only found types are stored.
    /// </summary>
    private static readonly Dictionary<string, Type> _typeCache = new();

    public static string Serialize<T>(T obj)
    {
        // Uses the static type T, not the runtime type, so passing a derived object as its base
        // type makes the receiver publish it as the base type. The payload is JSON nested as a
        // string inside the envelope's JSON.
        var message = new Message { Type = typeof(T).FullName, Payload = JsonConvert.SerializeObject(obj) };
        return JsonConvert.SerializeObject(message);
    }

    public static void DeserializeAndPublish(string jsonMessage, IMessageHub messageHub, ILogger logger)
    {
        try
        {
            var message = JsonConvert.DeserializeObject<Message>(jsonMessage);
            // A null Type makes the dictionary lookup throw, which the catch below logs.
            var type = GetTypeByName(message.Type);
            if (type == null)
            {
                logger.LogError(LogEvents.Events, "IPC Received unknown message type | Type={Type}", message.Type);
                return;
            }
            var obj = JsonConvert.DeserializeObject(message.Payload, type);
            logger.LogTrace(
                LogEvents.Events,
                "IPC received event message | EventType={EventType},IsEmpty={IsEmpty},DeserializationSuccess={Success},",
                type.Name,
                string.IsNullOrEmpty(message.Payload),
                obj != null
            );
            // Publishes under the resolved runtime type through the reflection extension, so
            // subscribers to that exact type receive it.
            messageHub.Publish(type, obj);
        }
        catch (Exception ex)
        {
            // All failures, including a subscriber throwing during Publish, are logged and
            // swallowed, so the caller's receive loop keeps going.
            logger.LogError(LogEvents.Network, ex, "Error during receiving and deserialization message");
        }
    }
    private static Type GetTypeByName(string typeFullName)
    {
        lock (_typeCache)
        {
            if (_typeCache.TryGetValue(typeFullName, out var t)) return t;
            // The name carries no assembly, so the first match in this reversed assembly list wins
            // if several assemblies define it. Unknown names are never cached and trigger a full
            // scan each time.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Reverse())
            {
                t = assembly.GetType(typeFullName);
                if (t != null)
                {
                    _typeCache[typeFullName] = t;
                    return t;
                }
            }
        }

        return null;
    }
}
