using System;
using System.Net;
using System.Net.Http;

namespace FennoNo.RogerClient.Application.Shared.Network.Extensions;

/// <summary>
/// A failed server call that carries the error message the server sent, for showing to the user.
/// </summary>
public class HttpRequestDetailedException : HttpRequestException
{
    public HttpRequestDetailedException(string message, string serverMessage, HttpStatusCode? statusCode)
        : base(message, null, statusCode)
    {
        ServerMessage = serverMessage;
    }

    public string ServerMessage { get; }
}
