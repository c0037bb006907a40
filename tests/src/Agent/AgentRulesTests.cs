/*
 * Tests agent rules, each in an agent container built on one shared installation whose server
 * gives access tokens a three-second lifetime. Agent() records every container it makes, so
 * Dispose can release them all before the installation. Most tests first pair the agent: a
 * password sign-in yields a token, which is mapped, stored under the RogerUser reference and then
 * used to authenticate the desktop client. The tests then check that the session survives in a
 * second container, that user tokens are reused and refreshed, that upload failures become
 * notifications, how fallback printers are stored, and that only one process limiter gets the
 * mutex.
 */
using AutoMapper;
using FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Services.Authentication;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Agent.Shared.Startup;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.CloudStorage;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Events.StoreToCloudEvents;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using RogerClient.Tests.Harness;
using Xunit;

namespace RogerClient.Tests.Agent;

/// <summary>
/// Rules of folder 001 that the jobs rest on, in the agent's own container against the running
/// stand-ins.
/// </summary>
public class AgentRulesTests : IDisposable
{
    /// <summary>
    /// The three-second lifetime keeps the expiry wait in the token test short.
    /// </summary>
    private readonly Installation _installation = new(i => i.ServerData["accessTokenLifetimeSeconds"] = 3);
    private readonly List<AgentContainer> _agents = new();

    /// <summary>
    /// Containers made here are disposed with the test. The restarted container below is disposed
    /// by its own using block instead.
    /// </summary>
    private AgentContainer Agent()
    {
        var agent = new AgentContainer(_installation);
        _agents.Add(agent);
        return agent;
    }

    /// <summary>
    /// What a password sign-in leaves behind: the user's Roger token, then the desktop client's
    /// tenant and user tokens.
    /// </summary>
    private static async Task PairAsync(AgentContainer agent)
    {
        // The token is stored under RogerUser before the desktop client is authenticated from it.
        // The final assertion fails the test if that authentication returns false.
        var response = await agent.Resolve<INoAuthRogerClient>().TokenAuth_Authenticate(
            new RogerAuthenticateInput { UserNameOrEmailAddress = "alice", Password = "Secret123!" }, 5);
        var token = agent.Resolve<IMapper>().Map<Token>(response.Result);
        agent.Resolve<ITokenManager>().AddToken(token, Reference.RogerUser);
        Assert.True(await agent.Resolve<IDesktopClientAuthenticationProvider>().AuthenticateDesktopClientByRogerUserAsync(token, 5, null));
    }

    [Fact]
    public async Task Session_persists_the_login_and_the_logout_and_raises_their_events()
    {
        var agent = Agent();
        await PairAsync(agent);
        var session = agent.Resolve<IUserSessionManager>();
        UserLoggedInEventArgs loggedIn = null;
        UserLogoutedEventArgs loggedOut = null;
        // The handlers keep the last event arguments, so the assertions below read what the event
        // carried.
        session.UserLoggedIn += (_, e) => loggedIn = e;
        session.UserLogouted += (_, e) => loggedOut = e;

        // Only a paired agent can log in. Its login event carries the profile's user name.
        Assert.True(await session.LoginRequestAsync(AuthorizationProviderType.FennoNo, false, false, false, 5));
        Assert.Equal("alice", loggedIn.UserProfile.UserName);

        // The restarted agent ends before the first one goes on, so it saves nothing over it.
        using (var restartedAgent = new AgentContainer(_installation))
        {
            // The second container shares the installation's storage, so it reads the saved login
            // without signing in again. The profile's Name differs in case from its UserName.
            var restarted = restartedAgent.Resolve<IUserSessionManager>();
            Assert.True(restarted.IsUserSigned());
            Assert.Equal("Alice", restarted.UserProfile.Name);
            Assert.Equal(AuthorizationProviderType.FennoNo, restarted.GetAuthorizationProvider());
        }

        // Logout succeeds even when Unknown is passed as the provider. It also removes the stored
        // RogerUser token, so a later login with another provider fails.
        Assert.True(await session.LogoutAsync(AuthorizationProviderType.Unknown));
        Assert.Equal("alice", loggedOut.UserProfile.UserName);
        Assert.Null(agent.Resolve<ITokenManager>().GetToken(Reference.RogerUser));
        Assert.False(await session.LoginRequestAsync(AuthorizationProviderType.Facebook, false, false, false, 5));
        // A fresh container after logout finds no saved session. Logging out again then returns
        // false.
        var afterLogout = Agent().Resolve<IUserSessionManager>();
        Assert.False(afterLogout.IsUserSigned());
        Assert.Equal(AuthorizationProviderType.Unknown, afterLogout.GetAuthorizationProvider());
        Assert.False(await afterLogout.LogoutAsync(AuthorizationProviderType.Unknown));

        // A Microsoft session ends even when this agent never built its Microsoft client.
        afterLogout.SaveAuthorizationProvider(AuthorizationProviderType.Microsoft);
        Assert.True(await afterLogout.LogoutAsync(AuthorizationProviderType.Unknown));
    }

    [Fact]
    public async Task User_authentication_reuses_a_valid_token_refreshes_an_expired_one_and_needs_a_tenant_token()
    {
        var agent = Agent();
        var authentication = agent.Resolve<IAuthenticationManager>();
        // Before pairing there is no tenant token, so linking the tenant fails.
        var (tenantLinked, _) = await authentication.TryAuthenticateTenant(null);
        Assert.False(tenantLinked);

        await PairAsync(agent);
        (tenantLinked, var identity) = await authentication.TryAuthenticateTenant(null);
        Assert.True(tenantLinked);
        Assert.Equal("acme", identity.TenantProfile.TenancyName);

        var tokens = agent.Resolve<ITokenManager>();
        var stored = tokens.GetToken(Reference.User);
        // The stored token is still valid, so Assert.Same expects the very same token object back
        // rather than a new one.
        var (success, profile) = await authentication.TryAuthenticateUserAsync(AuthorizationProviderType.FennoNo, null, false, tenantId: 5);
        Assert.True(success);
        Assert.Equal("alice", profile.UserName);
        Assert.Same(stored, tokens.GetToken(Reference.User));

        // Polls until the token's own validity check fails, roughly three seconds.
        Installation.WaitUntil(() => !stored.IsValid(), "the access token to expire");
        (success, _) = await authentication.TryAuthenticateUserAsync(AuthorizationProviderType.FennoNo, null, false, tenantId: 5);
        Assert.True(success);
        Assert.NotEqual(stored.AccessToken, tokens.GetToken(Reference.User).AccessToken);
        // The server's output log shows that the refresh endpoint was called, not a fresh sign-in.
        Assert.Contains("POST /api/DesktopClient/RefreshToken -> 200", _installation.Server.Output);

        // A valid token whose profile can't be read is a failed sign-in.
        _installation.SetTenant("acme", new { isActive = false });
        (success, profile) = await authentication.TryAuthenticateUserAsync(AuthorizationProviderType.FennoNo, null, false, tenantId: 5);
        Assert.False(success);
        Assert.Null(profile);
    }

    [Fact]
    public async Task Failed_cloud_uploads_are_reported_to_the_user()
    {
        var agent = Agent();
        // The job manager is created before any event is published. The test expects one
        // notification for each failure result.
        agent.Resolve<IAgentJobManager>();
        var events = agent.Resolve<IEventManager>();
        var job = new Job { Id = "c1", Name = "cloud.pdf" };

        await events.PublishAsync(new UploadToCloudEventResponseEventData(UploadToCloudResult.CloudError, job, null, "application/pdf", JobLocation.BlobStorage));
        await events.PublishAsync(new UploadToCloudEventResponseEventData(UploadToCloudResult.SourceFileNotFound, job, null, "application/pdf", JobLocation.BlobStorage));

        // The expected notifications follow the publishing order: the cloud error first, then the
        // missing file.
        Assert.Equal(
            ["The job 'cloud.pdf' could not be uploaded to the cloud storage and was discarded.", "The file of the job 'cloud.pdf' was not found and the job was discarded."],
            agent.Notifications);
    }

    [Fact]
    public void Fallback_printers_are_kept_per_printer_with_the_user_who_used_them()
    {
        var storage = Agent().Resolve<IStorage>();
        // A second manager over the same storage reloads what the first saved, which tests
        // persistence rather than memory.
        var printers = new FallbackPrintingProfileManager(Microsoft.Extensions.Logging.Abstractions.NullLogger<FallbackPrintingProfileManager>.Instance, storage);
        var alice = new UserProfile { UserName = "alice" };
        printers.SaveFbPrinterProfiles(new UserPrinterCache(alice, Printer(1, "Office")));
        printers.SaveFbPrinterProfiles(new UserPrinterCache(new UserProfile { UserName = "bob" }, Printer(2, "Lobby")));
        // Same user and printer id as the first save. The test expects this entry to replace the
        // first one and to come after the other user's entry when reloaded.
        printers.SaveFbPrinterProfiles(new UserPrinterCache(alice, Printer(1, "Office, moved")));

        var reloaded = new FallbackPrintingProfileManager(Microsoft.Extensions.Logging.Abstractions.NullLogger<FallbackPrintingProfileManager>.Instance, storage);
        reloaded.LoadFbPrinterProfiles();
        Assert.Collection(reloaded.GetFbPrintersProfiles(),
            p => Assert.Equal(("bob", "Lobby"), (p.Profile.UserName, p.PrinterData.DisplayName)),
            p => Assert.Equal(("alice", "Office, moved"), (p.Profile.UserName, p.PrinterData.DisplayName)));
    }

    /// <summary>
    /// The id also forms the serial number, so printer 1 gets "SN-1".
    /// </summary>
    private static FbPrinterData Printer(long id, string name) => new(id, name, "Konica", true, false, $"SN-{id}", ["127.0.0.1"], []);

    [Fact]
    public void Only_one_process_limiter_holds_the_user_mutex()
    {
        // A fresh name for each run keeps the mutex apart from any other process or test.
        var name = "roger-test-" + Guid.NewGuid();
        var holding = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        bool first = false;
        // The holder runs on its own thread and waits on release, so the mutex stays held while
        // the second limiter tries it. A mutex can be acquired again by the thread that owns it.
        var owner = new Thread(() =>
        {
            first = new ProcessLimiter(new Mutex(false, name)).VerifyProcessRunsOncePerUser();
            holding.Set();
            release.Wait();
        });
        owner.Start();
        holding.Wait();

        Assert.True(first);
        Assert.False(new ProcessLimiter(new Mutex(false, name)).VerifyProcessRunsOncePerUser());
        release.Set();
        owner.Join();
    }

    public void Dispose()
    {
        // Containers are disposed before the installation they were built on.
        _agents.ForEach(a => a.Dispose());
        _installation.Dispose();
    }
}
