using System.Collections.Generic;
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared.Models;

/// <summary>
/// A printer the user printed on before, kept for fallback printing when the server cannot take
/// a job.
/// </summary>
public class FbPrinterData
{
    public long Id { get; set; }

    public string DisplayName { get; set; }

    public string Brand { get; set; }

    public bool IsActive { get; set; }

    public bool HasTerminal { get; set; }

    public string SerialNumber { get; set; }

    public List<string> IpAddresses { get; set; } = new();

    public List<string> Hosts { get; set; } = new();

    [JsonConstructor]
    public FbPrinterData(long id, string displayName, string brand, bool isActive, bool hasTerminal, string serialNumber, List<string> ipAddresses, List<string> hosts)
    {
        Id = id;
        DisplayName = displayName;
        Brand = brand;
        IsActive = isActive;
        HasTerminal = hasTerminal;
        SerialNumber = serialNumber;
        IpAddresses = ipAddresses ?? new();
        Hosts = hosts ?? new();
    }
}
