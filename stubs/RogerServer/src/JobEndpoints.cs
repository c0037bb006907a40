// Stand-in for the Roger cloud server (not reachable here): printable jobs, document blobs, cloud tokens, the "My jobs" page and test control.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FennoNo.RogerClient.Application.Shared.RestApi.Cloud;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;

namespace RogerServer;

/// <summary>
/// Body of the PrintableJobs calls. 002's request classes are built from a Job and have only getters, so they
/// cannot be read back; this class takes the union of their JSON fields.
/// </summary>
sealed class JobInput
{
    public string JobId { get; set; }
    public string DisplayName { get; set; }
    public string UserName { get; set; }
    public int UserId { get; set; }
    public string HostName { get; set; }
    public string PrinterName { get; set; }
    public long Size { get; set; }
    public DateTime? FileCreatedAt { get; set; }
    public DateTime? Released { get; set; }
    public bool IsPdf { get; set; }
    public JsonElement? JobInfo { get; set; }
    public DateTime? ExpireOn { get; set; }
    public string JobIdOnCloud { get; set; }
    public string MimeType { get; set; }
    public JobLocation? Location { get; set; }
}

sealed class TenantFlags
{
    public bool? IsActive { get; set; }
    public bool? AcceptJobs { get; set; }
    public bool? LpmAllowed { get; set; }
}

static class JobEndpoints
{
    const string Jobs = "/api/services/app/PrintableJobs/", Blobs = "/api/services/app/BlobStorage/", Cloud = "/api/services/app/Cloud/";
    static readonly TimeSpan UploadLinkLifetime = TimeSpan.FromHours(1);

    public static void Map(WebApplication app, Store s)
    {
        app.MapPost(Jobs + "CreateByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<JobInput>(ctx);
            lock (s.Sync)
            {
                return Api.Ok(new { id = AddJob(s, PrintingUser(ctx, s), input, "Server").Id });
            }
        });

        app.MapPost(Jobs + "CreateInCloudByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<JobInput>(ctx);
            lock (s.Sync)
            {
                var job = AddJob(s, PrintingUser(ctx, s), input, input.Location?.ToString() ?? "Cloud");
                job.JobIdOnCloud = input.JobIdOnCloud;
                job.MimeType = input.MimeType;
                return Api.Ok(new { id = job.Id });
            }
        });

        app.MapPost(Jobs + "AddJobInfoLpmByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<JobInput>(ctx);
            lock (s.Sync)
            {
                var c = s.Authorize(ctx, Kinds.DcUser);
                if (!c.Tenant.LpmAllowed)
                {
                    throw new ApiError(403, "Local print monitoring is not allowed", $"Tenant {c.Tenant.TenancyName} does not collect LPM jobs");
                }

                s.LpmJobs.Add(new LpmJobRecord
                {
                    Id = s.NextLpmJobId(), JobId = input.JobId, DisplayName = input.DisplayName, JobUserName = input.UserName,
                    ReportedUserId = input.UserId, PrinterName = input.PrinterName, Released = input.Released, JobInfo = input.JobInfo,
                    TenancyName = c.Tenant.TenancyName, UserName = c.User.UserName, DesktopClientId = c.Id.DesktopClientId.Value,
                });
                return Api.Ok(null);
            }
        });

        app.MapPost(Jobs + "DeleteAllByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<DeleteAllByDesktopClientInput>(ctx);
            lock (s.Sync)
            {
                var c = s.Authorize(ctx, Kinds.DcTenant, Kinds.DcUser);
                var keep = new HashSet<string>(input.ExcludedJobIds ?? new());
                s.Jobs.RemoveAll(j => j.DesktopClientId == c.Id.DesktopClientId && !keep.Contains(j.JobId));
                return Api.Ok(null);
            }
        });

        app.MapPost(Blobs + "CreateDocumentByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<CreateBlobInfoInput>(ctx);
            lock (s.Sync)
            {
                var c = PrintingUser(ctx, s);
                if (string.IsNullOrWhiteSpace(input.Name))
                {
                    throw new ApiError(400, "Your request is not valid!", "Name is required");
                }

                var blob = new BlobRecord
                {
                    Id = s.NextBlobId(), Name = input.Name, TenantId = c.Tenant.Id, TenancyName = c.Tenant.TenancyName,
                    UserName = c.User.UserName, ExpireAt = DateTime.UtcNow.Add(UploadLinkLifetime),
                };
                s.Blobs[blob.Id] = blob;
                return Api.Ok(new CreateBlobInfoResponse
                {
                    Blob = new Blob { Id = blob.Id, Name = blob.Name, Container = blob.Container, ExpireAt = blob.ExpireAt },
                    Item = blob.Name,
                    Uri = $"{Api.BaseUrl(ctx)}/blob/{blob.Id}",
                    ExpireAt = blob.ExpireAt,
                });
            }
        });

        // The upload link (plays the storage account): raw bytes, no bearer, valid until the blob's expireAt.
        app.MapPut("/blob/{id:long}", async (HttpContext ctx, long id) =>
        {
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            lock (s.Sync)
            {
                var blob = s.Blobs.GetValueOrDefault(id) ?? throw new ApiError(404, "Blob not found", $"No blob {id}");
                if (DateTime.UtcNow > blob.ExpireAt || blob.PrintableJobId != null)
                {
                    throw new ApiError(403, "The upload link is no longer valid");
                }

                blob.Content = buffer.ToArray();
                blob.UploadedBytes = blob.Content.Length;
                blob.ContentType = ctx.Request.ContentType;
                blob.Uploaded = true;
                return Api.Ok(null, 201);
            }
        });

        app.MapGet("/blob/{id:long}", (long id) =>
        {
            lock (s.Sync)
            {
                var blob = s.Blobs.GetValueOrDefault(id);
                return blob is { Uploaded: true } ? Results.Bytes(blob.Content, blob.ContentType ?? "application/octet-stream", blob.Name)
                    : throw new ApiError(404, "Blob not found", $"No uploaded blob {id}");
            }
        });

        app.MapPost(Blobs + "SuccessDocumentUploadByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<SuccessDocumentBlobInfoInput>(ctx);
            lock (s.Sync)
            {
                var c = PrintingUser(ctx, s);
                var blob = s.Blobs.GetValueOrDefault(input.Id);
                var pj = input.PrintableJob;
                var why = blob == null || blob.TenantId != c.Tenant.Id ? $"Unknown blob {input.Id}"
                    : !blob.Uploaded ? "The document has not been uploaded yet"
                    : blob.PrintableJobId != null ? "This document is already registered"
                    : pj == null ? "PrintableJob is required"
                    : null;
                if (why != null)
                {
                    throw new ApiError(400, "The document upload cannot be completed", why);
                }

                var job = AddJob(s, c, new JobInput
                {
                    JobId = blob.Id.ToString(), DisplayName = pj.DisplayName ?? blob.Name, Size = pj.Size > 0 ? pj.Size : blob.UploadedBytes,
                    FileCreatedAt = pj.FileCreatedAt, ExpireOn = pj.ExpireOn, MimeType = pj.MimeType,
                }, nameof(JobLocation.BlobStorage));
                job.FileModifiedAt = pj.FileModifiedAt;
                job.MimeType = pj.MimeType;
                job.BlobId = blob.Id;
                job.PrintParameters = pj.PrintParameters;
                job.PjlJobName = pj.PjlJobName;
                blob.PrintableJobId = job.Id;
                var url = $"{Api.BaseUrl(ctx)}/blob/{blob.Id}";
                return Api.Ok(new SuccessDocumentBlobInfoResponse
                {
                    PrintableJobBlobStorage = new PrintableJobBlobStorage
                    {
                        Id = job.Id, DisplayName = job.DisplayName, JobId = job.JobId, Size = (int)Math.Min(job.Size, int.MaxValue),
                        SizeHumanized = Api.Humanize(job.Size), Url = url, ExpireIn = pj.ExpireOn, Location = (int)JobLocation.BlobStorage,
                        Origin = 0, IsPrinted = false, Path = $"{blob.Container}/{blob.Id}/{blob.Name}", PrintParameters = job.PrintParameters,
                        CreationTime = job.CreationTime, LastModificationTime = job.LastModificationTime, MimeType = job.MimeType, PjlJobName = job.PjlJobName,
                    },
                });
            }
        });

        // Google Drive tokens of a Google user: kept per user, renewed when less than a minute is left.
        app.MapPost(Cloud + "GetAccessTokenByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<GetAccessTokenInput>(ctx);
            lock (s.Sync)
            {
                var c = s.Authorize(ctx, Kinds.DcUser, Kinds.RogerUser);
                var why = !Api.Same(input.ProviderName, "Google") ? $"Unsupported provider '{input.ProviderName}'"
                    : !c.User.GoogleLogin ? "No Google account is linked to this user"
                    : !string.IsNullOrEmpty(input.ClientId) && input.ClientId != c.Tenant.ClientId("Google") ? "Unknown client id"
                    : null;
                if (why != null)
                {
                    throw new ApiError(400, "Cloud access token is not available", why);
                }

                var token = s.CloudTokens.FirstOrDefault(t => t.Source == "issued" && t.UserId == c.User.Id);
                if (token == null)
                {
                    token = new CloudTokenRecord { TenancyName = c.Tenant.TenancyName, UserId = c.User.Id, UserName = c.User.UserName, Cloud = "Google", Source = "issued", RefreshToken = "grt_" + RandomText() };
                    s.CloudTokens.Add(token);
                }

                if (token.ExpireTime == null || token.ExpireTime < DateTimeOffset.UtcNow.AddMinutes(1))
                {
                    token.AccessToken = "gat_" + RandomText();
                    token.ExpireTime = DateTimeOffset.UtcNow.AddHours(1);
                }

                return Api.Ok(new CloudTokenResult { AccessToken = token.AccessToken, RefreshToken = token.RefreshToken, ExpireTime = token.ExpireTime.Value });
            }
        });

        app.MapPost(Cloud + "SetTokenByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<SetTokenCloudInput>(ctx);
            lock (s.Sync)
            {
                var c = s.Authorize(ctx, Kinds.DcUser, Kinds.RogerUser);
                if (string.IsNullOrEmpty(input.AccessToken))
                {
                    throw new ApiError(400, "Your request is not valid!", "AccessToken is required");
                }

                var cloud = input.Cloud.ToString();
                s.CloudTokens.RemoveAll(t => t.Source == "set" && t.UserId == c.User.Id && t.Cloud == cloud);
                s.CloudTokens.Add(new CloudTokenRecord
                {
                    TenancyName = c.Tenant.TenancyName, UserId = c.User.Id, UserName = c.User.UserName, Cloud = cloud, Source = "set",
                    AccessToken = input.AccessToken, RefreshToken = input.RefreshToken, ExpiresIn = input.ExpiresIn, ExtExpireIn = input.ExtExpireIn,
                    TokenType = input.TokenType, Scopes = input.Scopes?.ToList(), OpenIdToken = input.OpenIdToken,
                });
                return Api.Ok(null);
            }
        });

        // "My jobs" in the agent's menu opens this in a browser.
        app.MapGet("/app/my-jobs", (HttpContext ctx) =>
        {
            string tenancyName = ctx.Request.Query["abp_tenancy_name"], userName = ctx.Request.Query["userName"];
            lock (s.Sync)
            {
                var tenant = s.Tenant(tenancyName);
                var user = tenant?.Users.FirstOrDefault(u => Api.Same(u.UserName, userName));
                if (user == null)
                {
                    return Page(404, "My jobs", $"<p>No user {WebUtility.HtmlEncode(userName)} in tenant {WebUtility.HtmlEncode(tenancyName)}.</p>");
                }

                var rows = new StringBuilder();
                foreach (var job in s.Jobs.Where(j => j.TenantId == tenant.Id && j.UserId == user.Id).OrderByDescending(j => j.Id))
                {
                    rows.Append($"<tr><td>{WebUtility.HtmlEncode(job.DisplayName)}</td><td>{Api.Humanize(job.Size)}</td>" +
                        $"<td>{WebUtility.HtmlEncode(job.Location)}</td><td>{job.CreationTime:yyyy-MM-dd HH:mm:ss} UTC</td></tr>");
                }

                var body = rows.Length == 0 ? "<p>No printable jobs.</p>"
                    : $"<table border=\"1\"><tr><th>Name</th><th>Size</th><th>Location</th><th>Created</th></tr>{rows}</table>";
                return Page(200, $"My jobs - {WebUtility.HtmlEncode(user.Name)} {WebUtility.HtmlEncode(user.Surname)} ({WebUtility.HtmlEncode(tenant.Name)})", body);
            }
        });

        app.MapGet("/control/state", () =>
        {
            lock (s.Sync)
            {
                return Results.Content(s.Snapshot(), "application/json; charset=utf-8");
            }
        });

        app.MapPost("/control/tenants/{tenancyName}", async (HttpContext ctx, string tenancyName) =>
        {
            var flags = await Api.Body<TenantFlags>(ctx);
            lock (s.Sync)
            {
                var t = s.Tenant(tenancyName) ?? throw new ApiError(404, "Tenant not found", $"No tenant '{tenancyName}'");
                t.IsActive = flags.IsActive ?? t.IsActive;
                t.AcceptJobs = flags.AcceptJobs ?? t.AcceptJobs;
                t.LpmAllowed = flags.LpmAllowed ?? t.LpmAllowed;
                return Results.Json(new { t.Id, t.TenancyName, t.IsActive, t.AcceptJobs, t.LpmAllowed });
            }
        });
    }

    /// <summary>A desktop-client user token of a tenant that takes print jobs.</summary>
    static Caller PrintingUser(HttpContext ctx, Store s)
    {
        var c = s.Authorize(ctx, Kinds.DcUser);
        return c.Tenant.AcceptJobs ? c : throw new ApiError(400, "Printing is not available", $"Tenant {c.Tenant.TenancyName} does not accept print jobs");
    }

    /// <summary>Stores a printable job; the same jobId from the same desktop client updates the stored one.</summary>
    static JobRecord AddJob(Store s, Caller c, JobInput input, string location)
    {
        if (string.IsNullOrWhiteSpace(input.JobId))
        {
            throw new ApiError(400, "Your request is not valid!", "JobId is required");
        }

        var job = s.Jobs.FirstOrDefault(j => j.DesktopClientId == c.Id.DesktopClientId && j.JobId == input.JobId);
        if (job == null)
        {
            job = new JobRecord
            {
                Id = s.NextJobId(), TenantId = c.Tenant.Id, TenancyName = c.Tenant.TenancyName, UserId = c.User.Id,
                UserName = c.User.UserName, DesktopClientId = c.Id.DesktopClientId.Value,
            };
            s.Jobs.Add(job);
        }

        job.JobId = input.JobId;
        job.DisplayName = input.DisplayName;
        job.JobUserName = input.UserName;
        job.HostName = input.HostName;
        job.PrinterName = input.PrinterName;
        job.Size = input.Size;
        job.FileCreatedAt = input.FileCreatedAt;
        job.IsPdf = input.IsPdf;
        job.JobInfo = input.JobInfo;
        job.ExpireOn = input.ExpireOn;
        job.Location = location;
        job.LastModificationTime = DateTime.UtcNow;
        return job;
    }

    static IResult Page(int status, string title, string body) => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>",
        "text/html; charset=utf-8", null, status);

    static string RandomText() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
