/*
 * Device authorization answer: device and user codes, three verification URIs, an absolute expiry
 * time and an integer interval.
 */
using System;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

public class RogerDesktopClientAuthenticationResponse
{
    public string DeviceCode { get; set; }

    public string UserCode { get; set; }

    public string VerificationUriComplete { get; set; }

    public string VerificationApiUri { get; set; }

    public string VerificationApiUriComplete { get; set; }

    public DateTime ExpireAt { get; set; }

    public int Interval { get; set; }
}
