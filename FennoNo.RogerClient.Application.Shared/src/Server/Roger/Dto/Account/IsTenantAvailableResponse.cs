/*
 * Tenant lookup answer: an availability state, a nullable tenant id, a server root address and a
 * list of providers, each with a name, client id and extra data.
 */
using System.Collections.Generic;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;

public class IsTenantAvailableResponse
{
    public TenantAvailabilityState State { get; set; }

    public int? TenantId { get; set; }

    public string ServerRootAddress { get; set; }

    public List<Provider> Providers { get; set; }
}

public class Provider
{
    public string Name { get; set; }
    public string ClientId { get; set; }
    public AdditionalData AdditionalData { get; set; }
}
