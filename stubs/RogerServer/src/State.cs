// Stand-in for the Roger cloud server (not reachable here): the in-memory state behind one lock, bearer checks and device approvals.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RogerServer;

/// <summary>A bearer that passed <see cref="Store.Authorize"/>: its tenant (active) and user (when the token has one).</summary>
sealed record Caller(Identity Id, TenantData Tenant, UserData User);

/// <summary>One device-code request: a pairing (no token yet) or a user login of a paired desktop client.</summary>
sealed class DeviceRequest
{
    public string DeviceCode { get; init; }
    public string UserCode { get; init; }
    public string Kind { get; init; }
    public Guid ClientGuid { get; init; }
    public string Account { get; init; }
    /// <summary>Login: the tenant and desktop client of the token sent to R1; pairing: set when approved.</summary>
    public int? TenantId { get; set; }
    public int? DesktopClientId { get; set; }
    public DateTime ExpireAt { get; init; }
    public string Status { get; set; } = "pending";
    public int? ApprovedUserId { get; set; }
    public string ApprovedVia { get; set; }
    [JsonIgnore] public bool IsLogin => Kind == "login";
    [JsonIgnore] public bool Expired => DateTime.UtcNow > ExpireAt;
}

sealed class DesktopClientRecord
{
    public int Id { get; init; }
    public Guid Guid { get; init; }
    public int TenantId { get; init; }
    public string TenancyName { get; init; }
    public string Account { get; set; }
    public DateTime RegisteredAt { get; init; }
}

sealed class JobRecord
{
    public int Id { get; init; }
    public string JobId { get; set; }
    public string DisplayName { get; set; }
    /// <summary>The Roger user who owns the job (from the token).</summary>
    public string UserName { get; init; }
    public int UserId { get; init; }
    public string TenancyName { get; init; }
    public int TenantId { get; init; }
    public int DesktopClientId { get; init; }
    /// <summary>The operating-system user name the agent reported for the job.</summary>
    public string JobUserName { get; set; }
    public string HostName { get; set; }
    public string PrinterName { get; set; }
    public long Size { get; set; }
    public DateTime? FileCreatedAt { get; set; }
    public DateTime? FileModifiedAt { get; set; }
    public bool IsPdf { get; set; }
    public JsonElement? JobInfo { get; set; }
    public DateTime? ExpireOn { get; set; }
    /// <summary>"Server", a JobLocation name (e.g. "GoogleDrive") or "BlobStorage".</summary>
    public string Location { get; set; }
    public string JobIdOnCloud { get; set; }
    public string MimeType { get; set; }
    public long? BlobId { get; set; }
    public Dictionary<string, string> PrintParameters { get; set; }
    public string PjlJobName { get; set; }
    public DateTime CreationTime { get; init; } = DateTime.UtcNow;
    public DateTime LastModificationTime { get; set; } = DateTime.UtcNow;
}

sealed class LpmJobRecord
{
    public int Id { get; init; }
    public string JobId { get; init; }
    public string DisplayName { get; init; }
    public string JobUserName { get; init; }
    public int ReportedUserId { get; init; }
    public string PrinterName { get; init; }
    public DateTime? Released { get; init; }
    public JsonElement? JobInfo { get; init; }
    public string TenancyName { get; init; }
    public string UserName { get; init; }
    public int DesktopClientId { get; init; }
    public DateTime CreationTime { get; init; } = DateTime.UtcNow;
}

sealed class BlobRecord
{
    public long Id { get; init; }
    public string Name { get; init; }
    public string Container { get; init; } = "documents";
    public int TenantId { get; init; }
    public string TenancyName { get; init; }
    public string UserName { get; init; }
    public DateTime ExpireAt { get; init; }
    public bool Uploaded { get; set; }
    public long UploadedBytes { get; set; }
    public string ContentType { get; set; }
    public int? PrintableJobId { get; set; }
    [JsonIgnore] public byte[] Content { get; set; }
}

sealed class CloudTokenRecord
{
    public string TenancyName { get; init; }
    public int UserId { get; init; }
    public string UserName { get; init; }
    /// <summary>"Google" for tokens this server hands out, the JobLocation name (e.g. "OneDrive") for tokens the agent sets.</summary>
    public string Cloud { get; init; }
    /// <summary>"issued" (GetAccessTokenByDesktopClient) or "set" (SetTokenByDesktopClient).</summary>
    public string Source { get; init; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public DateTimeOffset? ExpireTime { get; set; }
    public long? ExpiresIn { get; init; }
    public long? ExtExpireIn { get; init; }
    public string TokenType { get; init; }
    public List<string> Scopes { get; init; }
    public string OpenIdToken { get; init; }
}

sealed class Store(ServerData data, TokenService tokens)
{
    const string UserCodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Every handler works on the state inside lock (Sync).</summary>
    public readonly object Sync = new();
    public ServerData Data { get; } = data;
    public TokenService Tokens { get; } = tokens;
    public List<DeviceRequest> DeviceRequests { get; } = new();
    public Dictionary<int, DesktopClientRecord> DesktopClients { get; } = new();
    public Dictionary<int, (string Code, DateTime ExpireAt)> TwoFactorCodes { get; } = new();
    public HashSet<string> UsedAuthorizationCodes { get; } = new();
    public List<JobRecord> Jobs { get; } = new();
    public List<LpmJobRecord> LpmJobs { get; } = new();
    public Dictionary<long, BlobRecord> Blobs { get; } = new();
    public List<CloudTokenRecord> CloudTokens { get; } = new();
    int _lastJobId, _lastLpmJobId;
    long _lastBlobId = 1000;

    public int NextJobId() => ++_lastJobId;
    public int NextLpmJobId() => ++_lastLpmJobId;
    public long NextBlobId() => ++_lastBlobId;

    public TenantData Tenant(int? id) => Data.Tenants.FirstOrDefault(t => t.Id == id);
    public TenantData Tenant(string tenancyName) => Data.Tenants.FirstOrDefault(t => Api.Same(t.TenancyName, tenancyName));

    /// <summary>
    /// Checks the bearer: missing, badly signed, expired or of a gone/inactive tenant or user gives 401; a valid
    /// token whose kind is not in <paramref name="kinds"/> (empty = any) gives 403.
    /// </summary>
    public Caller Authorize(HttpContext ctx, params string[] kinds)
    {
        var jwt = Api.Bearer(ctx) ?? throw new ApiError(401, "Current user did not login to the application!", "No bearer token was sent");
        var id = Tokens.Validate(jwt, refresh: false) ?? throw new ApiError(401, "Unauthorized request", "The bearer token is invalid or expired");
        var caller = Resolve(id, out var why) ?? throw new ApiError(401, "Unauthorized request", why);
        if (kinds.Length > 0 && !kinds.Contains(id.Kind))
        {
            throw new ApiError(403, "This call is not allowed with this token", $"It needs a {string.Join(" or ", kinds)} token, not a {id.Kind} token");
        }

        return caller;
    }

    /// <summary>Tenant and user of a validated token; re-registers its desktop client after a restart.</summary>
    public Caller Resolve(Identity id, out string why)
    {
        var tenant = Tenant(id.TenantId);
        var user = tenant?.User(id.UserId);
        why = tenant == null ? "Unknown tenant" : !tenant.IsActive ? "Tenant is not active" : id.UserId != null && user == null ? "Unknown user" : null;
        if (why != null)
        {
            return null;
        }

        if (id.DesktopClientId is int dcId && id.ClientGuid is Guid guid && !DesktopClients.ContainsKey(dcId))
        {
            RegisterClient(guid, tenant, null);
        }

        return new Caller(id, tenant, user);
    }

    public TokenPair Issue(Identity id) => Tokens.Issue(id, Data.AccessTokenLifetimeSeconds, Data.RefreshTokenLifetimeSeconds);

    /// <summary>One id per (client Guid, tenant), derived from both so that it is the same after a restart.</summary>
    public DesktopClientRecord RegisterClient(Guid guid, TenantData tenant, string account)
    {
        var id = (int)(BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes($"{guid:D}/{tenant.Id}"))) & 0x7FFFFFFF);
        if (!DesktopClients.TryGetValue(id, out var client))
        {
            client = new DesktopClientRecord { Id = id, Guid = guid, TenantId = tenant.Id, TenancyName = tenant.TenancyName, RegisteredAt = DateTime.UtcNow };
            DesktopClients[id] = client;
        }

        client.Account = account ?? client.Account;
        return client;
    }

    public DeviceRequest NewDeviceRequest(Guid guid, string account, Caller owner)
    {
        DeviceRequests.RemoveAll(r => r.ExpireAt < DateTime.UtcNow.AddMinutes(-10));
        string userCode;
        do
        {
            userCode = new string(Enumerable.Range(0, 8).Select(_ => UserCodeChars[RandomNumberGenerator.GetInt32(UserCodeChars.Length)]).ToArray());
        }
        while (DeviceRequests.Any(r => r.UserCode == userCode));

        var request = new DeviceRequest
        {
            DeviceCode = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            UserCode = userCode,
            Kind = owner == null ? "pairing" : "login",
            ClientGuid = owner?.Id.ClientGuid ?? guid,
            Account = account,
            TenantId = owner?.Tenant.Id,
            DesktopClientId = owner?.Id.DesktopClientId,
            ExpireAt = DateTime.UtcNow.AddSeconds(Data.DeviceCodeLifetimeSeconds),
        };
        DeviceRequests.Add(request);
        return request;
    }

    public DeviceRequest FindByUserCode(string userCode)
    {
        var code = (userCode ?? "").Replace("-", "").Trim();
        return DeviceRequests.FirstOrDefault(r => Api.Same(r.UserCode, code));
    }

    /// <summary>Approves a pending request as this user; returns why not, or null when approved.</summary>
    public string Approve(DeviceRequest request, TenantData tenant, UserData user, string via)
    {
        if (request == null || request.Expired)
        {
            return "Invalid user code";
        }

        if (request.Status != "pending")
        {
            return "This user code has already been used";
        }

        if (request.IsLogin && request.TenantId != tenant.Id)
        {
            return "This user code belongs to a desktop client of another tenant";
        }

        if (!request.IsLogin)
        {
            request.TenantId = tenant.Id;
            request.DesktopClientId = RegisterClient(request.ClientGuid, tenant, request.Account).Id;
        }

        request.Status = "approved";
        request.ApprovedUserId = user.Id;
        request.ApprovedVia = via;
        return null;
    }

    /// <summary>The whole state as JSON text, made inside the lock.</summary>
    public string Snapshot() => JsonSerializer.Serialize(new
    {
        tenants = Data.Tenants.Select(t => new { t.Id, t.TenancyName, t.Name, t.IsActive, t.AcceptJobs, t.LpmAllowed }),
        desktopClients = DesktopClients.Values,
        deviceRequests = DeviceRequests,
        twoFactorCodes = TwoFactorCodes.Select(c => new { userId = c.Key, code = c.Value.Code, expireAt = c.Value.ExpireAt }),
        jobs = Jobs,
        lpmJobs = LpmJobs,
        blobs = Blobs.Values,
        cloudTokens = CloudTokens,
    }, JsonSerializerOptions.Web);
}
