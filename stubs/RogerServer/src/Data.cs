// Stand-in for the Roger cloud server (not reachable here): the data file (regions, lifetimes, tenants, users) and its loading.
using System.Text.Json;
using FennoNo.RogerClient.Application.Shared.Configuration;

namespace RogerServer;

sealed class ServerData
{
    /// <summary>Region list of GET /api/regions; endpoint and web are filled in per request.</summary>
    public List<RegionItem> Regions { get; set; } = new();
    public int AccessTokenLifetimeSeconds { get; set; } = 3600;
    public int RefreshTokenLifetimeSeconds { get; set; } = 604800;
    public int TwoFactorCodeLifetimeSeconds { get; set; } = 120;
    public int DeviceCodeIntervalSeconds { get; set; } = 1;
    public int DeviceCodeLifetimeSeconds { get; set; } = 300;
    /// <summary>The user who "scans" QR codes: GET /device approves device requests as this user.</summary>
    public ApproverData DeviceApprover { get; set; }
    public List<TenantData> Tenants { get; set; } = new();

    public static ServerData Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Data file not found: " + path, path);
        }

        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var data = JsonSerializer.Deserialize<ServerData>(File.ReadAllText(path), options) ?? new ServerData();
        data.Regions ??= new();
        data.Tenants ??= new();
        foreach (var tenant in data.Tenants)
        {
            tenant.Providers ??= new();
            tenant.Users ??= new();
            foreach (var user in tenant.Users)
            {
                user.TwoFactorProviders ??= new();
                user.ExternalLogins = new(user.ExternalLogins ?? new(), StringComparer.OrdinalIgnoreCase);
            }
        }

        var duplicateTenant = data.Tenants.GroupBy(t => t.Id).FirstOrDefault(g => g.Count() > 1);
        var duplicateUser = data.Tenants.SelectMany(t => t.Users).GroupBy(u => u.Id).FirstOrDefault(g => g.Count() > 1);
        if (duplicateTenant != null || duplicateUser != null)
        {
            throw new InvalidDataException($"{path}: tenant ids and user ids must be unique (tenant {duplicateTenant?.Key}, user {duplicateUser?.Key})");
        }

        return data;
    }
}

sealed class ApproverData
{
    public string TenancyName { get; set; }
    public string UserName { get; set; }
}

sealed class TenantData
{
    public int Id { get; set; }
    public string TenancyName { get; set; }
    public string Name { get; set; }
    public string Edition { get; set; }
    public bool IsActive { get; set; }
    /// <summary>False: PrintableJobs create calls are refused with "Printing is not available".</summary>
    public bool AcceptJobs { get; set; } = true;
    /// <summary>False: AddJobInfoLpmByDesktopClient is refused with 403.</summary>
    public bool LpmAllowed { get; set; } = true;
    public List<ProviderData> Providers { get; set; } = new();
    public List<UserData> Users { get; set; } = new();

    public UserData User(int? id) => Users.FirstOrDefault(u => u.Id == id);

    public string ClientId(string provider) => Providers.FirstOrDefault(p => Api.Same(p.Name, provider))?.ClientId;
}

sealed class ProviderData
{
    public string Name { get; set; }
    public string ClientId { get; set; }
}

sealed class UserData
{
    public int Id { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string EmailAddress { get; set; }
    /// <summary>Non-empty: sign-in needs a code sent by SendTwoFactorAuthCode.</summary>
    public List<string> TwoFactorProviders { get; set; } = new();
    /// <summary>This user signs in with the tenant's Google client and gets Google Drive tokens.</summary>
    public bool GoogleLogin { get; set; }
    /// <summary>Provider name to provider key, e.g. "Microsoft" to the MSAL account id.</summary>
    public Dictionary<string, string> ExternalLogins { get; set; } = new();
}
