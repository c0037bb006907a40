/*
 * Tests rules of the shared client library apart from the agent: token checks, the server's
 * response envelope, region fetching, event transport, the IPC port file and encrypted storage.
 * Each test builds its objects by hand, using a fake HttpClientFactory that routes requests by
 * path, an OptionsManager that points storage at a temporary folder, and a small file provider.
 * xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
 * removes.
 */
using System.Net;
using System.Text;
using Easy.MessageHub;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.IpcApi;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using FennoNo.RogerClient.Agent.Shared.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Xunit;

namespace RogerClient.Tests.Shared;

/// <summary>
/// Rules of folder 002 that the jobs rest on.
/// </summary>
public class SharedRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("roger-shared").FullName;

    [Fact]
    public void Token_validity_follows_the_lifetime_and_the_tenant_claim()
    {
        Assert.True(new Token { AccessToken = Jwt.Valid(5) }.IsValid());
        // Expired tokens (valid from two hours ago until one hour ago) and tokens not yet valid
        // (starting one hour ahead) fail. So do text that is not a JWT and a token with no access
        // token at all.
        Assert.False(new Token { AccessToken = Jwt.Create(5, DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1)) }.IsValid());
        Assert.False(new Token { AccessToken = Jwt.Create(5, DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddHours(2)) }.IsValid());
        Assert.False(new Token { AccessToken = "not a token" }.IsValid());
        Assert.False(new Token().IsValid());

        Assert.Equal(5, new Token { AccessToken = Jwt.Valid(5) }.GetTenantId());
        // A token without the tenant claim gives no tenant id. IsRogerTokenValid also fails when
        // the claim names a different tenant from the one asked for, here 5 against 7.
        Assert.Null(new Token { AccessToken = Jwt.Valid(null) }.GetTenantId());
        Assert.True(Jwt.Valid(5).IsRogerTokenValid(tenantId: 5));
        Assert.False(Jwt.Valid(5).IsRogerTokenValid(tenantId: 7));
    }

    [Fact]
    public async Task Server_envelope_gives_the_result_the_server_error_or_the_status_error()
    {
        // The fake routes by path. The tenant check gets a success envelope, authentication gets a
        // 401 with an error envelope, and the code request gets a 401 with an empty body. Every
        // other path, the token refresh included, gets a 502 with an HTML page.
        var client = new NoAuthRogerClient(NullLogger<NoAuthRogerClient>.Instance, new FakeHttpClientFactory(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/services/app/Account/IsTenantAvailableByDesktopClient" => Reply(HttpStatusCode.OK, "{\"result\":{\"state\":1,\"tenantId\":5},\"success\":true}"),
            "/api/TokenAuth/Authenticate" => Reply(HttpStatusCode.Unauthorized, "{\"result\":null,\"success\":false,\"error\":{\"message\":\"Login failed!\",\"details\":\"Invalid user name or password\"}}"),
            "/api/TokenAuth/SendTwoFactorAuthCode" => Reply(HttpStatusCode.Unauthorized, ""),
            _ => Reply(HttpStatusCode.BadGateway, "<html>proxy error</html>")
        }));

        var available = await client.Account_IsTenantAvailable(new IsTenantAvailableInput { TenancyName = "acme" });
        Assert.True(available.Success);
        Assert.Equal(TenantAvailabilityState.Available, available.Result.State);
        Assert.Equal(5, available.Result.TenantId);

        // An error envelope still yields its message even though the status is 401.
        var refused = await client.TokenAuth_Authenticate(new(), 5);
        Assert.False(refused.Success);
        Assert.Equal("Login failed!", refused.Error.Message);

        // A reply with no envelope gives the error of its status.
        var unauthorized = await client.TokenAuth_SendTwoFactorAuthCode(new(), 5);
        Assert.False(unauthorized.Success);
        Assert.True(unauthorized.UnAuthorizedRequest);
        // A 502 with no envelope fails without being marked unauthorized, unlike the 401 just
        // above.
        var failed = await client.DesktopClient_RefreshToken(new());
        Assert.False(failed.Success);
        Assert.False(failed.UnAuthorizedRequest);
    }

    [Fact]
    public void Regions_are_fetched_again_after_a_passing_failure()
    {
        // Exactly two replies are queued: a 500, then a list holding one region. Dequeue would
        // throw on a third request, so the endpoint is found only after exactly one retry of the
        // failed fetch.
        var replies = new Queue<HttpResponseMessage>([Reply(HttpStatusCode.InternalServerError, ""),
            Reply(HttpStatusCode.OK, "[{\"id\":\"local\",\"endpoint\":\"http://127.0.0.1:1/\",\"amqp\":\"\"}]")]);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["General:RegionService"] = "http://roger.test/api/regions" }).Build();
        var regions = new RegionProvider(new HttpClient(new FakeHttpClientFactory.Handler(_ => replies.Dequeue())), NullLogger<RegionProvider>.Instance,
            configuration, null, Options(_dir));

        Assert.Equal("http://127.0.0.1:1/", regions.GetRegionItem("local").endpoint);
    }

    [Fact]
    public void Events_cross_the_link_as_type_and_payload_and_unknown_types_are_dropped()
    {
        var job = new Job { Id = "j1", Name = "report.pdf", JobType = JobType.CloudSpooling };
        // Serialize wraps the event in a Message whose Type is the event's full type name, checked
        // after reading the wire text back.
        var wire = EventsHelper.Serialize(new JobReceivedEventData(job));
        var message = JsonConvert.DeserializeObject<Message>(wire);
        Assert.Equal(typeof(JobReceivedEventData).FullName, message.Type);

        var hub = new MessageHub();
        var received = new List<JobReceivedEventData>();
        hub.Subscribe<JobReceivedEventData>(received.Add);
        EventsHelper.DeserializeAndPublish(wire, hub, NullLogger.Instance);
        // A message naming a type that does not exist must be dropped without throwing, so the
        // subscriber receives only the job event.
        EventsHelper.DeserializeAndPublish(JsonConvert.SerializeObject(new Message { Type = "No.Such.Event", Payload = "{}" }), hub, NullLogger.Instance);

        var only = Assert.Single(received);
        Assert.Equal("report.pdf", only.Job.Name);
        Assert.Equal(JobType.CloudSpooling, only.Job.JobType);
    }

    [Fact]
    public void Services_ini_holds_the_port_and_a_lasting_application_id()
    {
        var options = Options(_dir);
        // The folder is fresh, so no port has been written yet.
        Assert.Null(new IpcPortProvider(NullLogger<IpcPortProvider>.Instance, options, new AgentDistribution()).GetPort());
        var service = new IpcPortProvider(NullLogger<IpcPortProvider>.Instance, options, new AgentDistribution());
        // One provider writes the port. A separate provider over the same folder must read back
        // that port and the same non-empty application id, which also appears in services.ini.
        service.UpdatePort(41234);

        var agent = new IpcPortProvider(NullLogger<IpcPortProvider>.Instance, options, new AgentDistribution());
        Assert.Equal(41234, agent.GetPort());
        Assert.Equal(service.AppId, agent.AppId);
        Assert.NotEqual(Guid.Empty, agent.AppId);
        Assert.Contains($"app.id = {agent.AppId}", File.ReadAllText(Path.Combine(_dir, "services.ini")));
    }

    [Fact]
    public void Secure_storage_keeps_values_encrypted_across_instances_and_starts_empty_when_unreadable()
    {
        // Data-protection keys are kept under the test folder, so a later Storage instance can
        // decrypt what an earlier one wrote.
        var provider = new ServiceCollection().AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(_dir, "keys")))
            .Services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>();
        var file = new StorageFile(_dir);

        var storage = new Storage(NullLogger<Storage>.Instance, file, provider);
        storage.Initialize();
        storage.Save("UserProfile", "{\"UserName\":\"alice\"}");
        // The saved value must not appear as plain text in the storage file.
        Assert.DoesNotContain("alice", File.ReadAllText(file.FullFilePath));

        var reopened = new Storage(NullLogger<Storage>.Instance, file, provider);
        reopened.Initialize();
        Assert.True(reopened.TryGetValue("UserProfile", out var value));
        Assert.Equal("{\"UserName\":\"alice\"}", value);

        // Once the file is overwritten with unreadable content, a new instance starts empty
        // instead of failing.
        File.WriteAllText(file.FullFilePath, "garbage");
        var damaged = new Storage(NullLogger<Storage>.Instance, file, provider);
        damaged.Initialize();
        Assert.False(damaged.TryGetValue("UserProfile", out _));

        reopened.DeleteApplicationData();
        Assert.False(File.Exists(file.FullFilePath));
    }

    /// <summary>
    /// Builds the options without a service container, with DataApplicationFolder set to the given
    /// folder.
    /// </summary>
    private static OptionsManager<StorageOptions> Options(string dir) => new(new OptionsFactory<StorageOptions>(
        new[] { new ConfigureOptions<StorageOptions>(o => o.DataApplicationFolder = dir) }, Array.Empty<IPostConfigureOptions<StorageOptions>>()));

    /// <summary>
    /// Every reply is labelled as JSON, even the HTML one, so only the status and body differ
    /// between them.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string body) => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class StorageFile(string dir) : IStorageFileProvider
    {
        public string FilePath => dir;
        public string FileName => "storage.dat";
        public string FullFilePath => Path.Combine(dir, FileName);
    }

    private sealed class FakeHttpClientFactory(Func<HttpRequestMessage, HttpResponseMessage> reply) : IHttpClientFactory
    {
        /// <summary>
        /// Each client gets a base address, so the client's relative paths resolve to that host and
        /// the handler can route on AbsolutePath. The client name is ignored.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new Handler(reply)) { BaseAddress = new Uri("http://roger.test") };

        public sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
        {
            /// <summary>
            /// Answers at once with whatever the routing function returns.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(reply(request));
        }
    }

    /// <summary>
    /// Deletes the temporary folder and everything written in it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);
}
