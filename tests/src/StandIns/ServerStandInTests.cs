using System.Net;
using AutoMapper;
using FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient;
using FennoNo.RogerClient.Application.Server.Roger;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Network.Extensions;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Authentication;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using RogerClient.Tests.Harness;
using Xunit;

namespace RogerClient.Tests.StandIns;

/// <summary>
/// The agent's own REST clients (folder 002), joined as the agent joins them, against the running
/// cloud server stand-in.
/// </summary>
public class ServerStandInTests : IDisposable
{
    private readonly Installation _installation = new();
    private readonly AgentContainer _agent;

    public ServerStandInTests()
    {
        _agent = new AgentContainer(_installation);
    }

    private async Task<Token> SignInAsync(string userName)
    {
        var response = await _agent.Resolve<INoAuthRogerClient>().TokenAuth_Authenticate(
            new RogerAuthenticateInput { UserNameOrEmailAddress = userName, Password = "Secret123!" }, 5);
        return _agent.Resolve<IMapper>().Map<Token>(response.Result);
    }

    [Fact]
    public async Task Tenant_lookup_and_password_sign_in()
    {
        var client = _agent.Resolve<INoAuthRogerClient>();
        var acme = await client.Account_IsTenantAvailable(new IsTenantAvailableInput { TenancyName = "acme" });
        Assert.Equal(TenantAvailabilityState.Available, acme.Result.State);
        Assert.Equal(5, acme.Result.TenantId);
        Assert.Contains(acme.Result.Providers, p => p.Name == "Google");
        Assert.Equal(TenantAvailabilityState.NotFound, (await client.Account_IsTenantAvailable(new IsTenantAvailableInput { TenancyName = "nowhere" })).Result.State);

        var alice = await SignInAsync("alice");
        Assert.True(alice.IsValid());
        Assert.Equal(5, alice.GetTenantId());

        var wrong = await client.TokenAuth_Authenticate(new RogerAuthenticateInput { UserNameOrEmailAddress = "alice", Password = "wrong" }, 5);
        Assert.False(wrong.Success);
        Assert.Equal("Login failed!", wrong.Error.Message);

        var bob = await client.TokenAuth_Authenticate(new RogerAuthenticateInput { UserNameOrEmailAddress = "bob", Password = "Secret123!" }, 5);
        Assert.True(bob.Result.RequiresTwoFactorVerification);
        Assert.Equal(["Email"], bob.Result.TwoFactorAuthProviders);
    }

    [Fact]
    public async Task Desktop_client_pairs_with_the_users_tenant()
    {
        _agent.Resolve<ITokenManager>().AddToken(await SignInAsync("alice"), Reference.RogerUser);
        var roger = _agent.Resolve<IRogerClient>();

        var authenticate = await roger.DesktopClient_Authenticate(new RogerDesktopClientAuthenticateInput { Guid = Guid.NewGuid(), Account = "test" });
        var pair = await roger.DesktopClient_Pair(new RogerDesktopClientPairInput { UserCode = authenticate.Result.UserCode }, Reference.RogerUser);
        Assert.True(pair.Success);
        var token = await roger.DesktopClient_Token(new RogerDesktopClientTokenInput { DeviceCode = authenticate.Result.DeviceCode });

        Assert.Equal(5, token.Result.TenantId);
        Assert.Null(token.Result.UserId);
        Assert.Equal(5, new Token { AccessToken = token.Result.AccessToken }.GetTenantId());
    }

    [Fact]
    public async Task Device_code_stays_pending_until_the_page_approves_it()
    {
        var api = _agent.Resolve<AuthenticationApi>();
        var code = await api.AuthenticateAsync(Reference.Tenant, Guid.NewGuid(), string.Empty, null, false, CancellationToken.None);

        using (var pending = await api.GetTokenAsync(new TokenRequest(code.DeviceCode, Reference.Tenant), CancellationToken.None))
        {
            Assert.Equal(HttpStatusCode.BadRequest, pending.StatusCode);
            Assert.Contains("authorization_pending", await pending.Content.ReadAsStringAsync());
        }

        Assert.True((await _installation.Http.GetAsync(code.VerificationUriComplete)).IsSuccessStatusCode);
        using var approved = await api.GetTokenAsync(new TokenRequest(code.DeviceCode, Reference.Tenant), CancellationToken.None);
        Assert.True(approved.IsSuccessStatusCode);
        var token = Newtonsoft.Json.Linq.JObject.Parse(await approved.Content.ReadAsStringAsync())["result"]!.ToObject<Token>();
        Assert.Equal(5, token.GetTenantId());
    }

    [Fact]
    public async Task Jobs_are_created_for_the_signed_in_user_unless_the_tenant_refuses()
    {
        var alice = await SignInAsync("alice");
        _agent.Resolve<ITokenManager>().AddToken(alice, Reference.RogerUser);
        Assert.True(await _agent.Resolve<IDesktopClientAuthenticationProvider>().AuthenticateDesktopClientByRogerUserAsync(alice, 5, null));
        var jobs = _agent.Resolve<PrintableJobsApi>();

        await jobs.CreateByDesktopClient(new CreateByDesktopClientRequest(new Job { Id = "j1", Name = "a.pdf", Size = 10 }, 7));
        var stored = Assert.Single(_installation.ServerState()["jobs"]!.AsArray());
        Assert.Equal("a.pdf", (string)stored!["displayName"]);
        Assert.Equal("alice", (string)stored["userName"]);

        _installation.SetTenant("acme", new { acceptJobs = false });
        var refused = await Assert.ThrowsAsync<HttpRequestDetailedException>(() => jobs.CreateByDesktopClient(new CreateByDesktopClientRequest(new Job { Id = "j2", Name = "b.pdf" }, 7)));
        Assert.Equal("Printing is not available", refused.ServerMessage);
    }

    public void Dispose()
    {
        _agent.Dispose();
        _installation.Dispose();
    }
}
