/*
 * Authentication start request: a client GUID, an account string and a short-token-expiration
 * flag.
 */
using System;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

public class RogerDesktopClientAuthenticateInput
{
    public Guid Guid { get; set; }

    public string Account { get; set; }

    public bool ShortTokenExpiration { get; set; }
}
