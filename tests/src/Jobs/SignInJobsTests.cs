/*
 * Drives the agent through its sign-in and sign-out paths end to end. Each test builds a throwaway
 * Installation, starts the agent and steers its windows with text commands. It then checks three
 * sources together: the agent's replies and output, the service's event log and the server's
 * recorded state. Waits go through WaitFor and WaitForWindow, which match patterns instead of
 * sleeping for a fixed time. Tests that need a preset tenant, a shorter code lifetime or an idle
 * browser shape the installation through its constructor callback before the agent starts.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RogerClient.Tests.Harness;
using Xunit;

namespace RogerClient.Tests.Jobs;

/// <summary>
/// J4-J10, J16 and J17: signing in and out, and the agent following the server and the service.
/// </summary>
public class SignInJobsTests
{
    /// <summary>
    /// The tenant is preconfigured by the installation, so its sign-in providers are known before
    /// anyone signs in.
    /// </summary>
    private static void PreconfiguredTenant(Installation installation) =>
        installation.Plist["RogerInstallation"] = new() { ["Enabled"] = "true", ["TenancyName"] = "acme" };

    /// <summary>
    /// Walks the credentials path from the popover: it opens the login window, opens the
    /// credentials dialog, fills the tenant, user and password fields and submits. It waits for no
    /// result, so each caller chooses what comes next, such as an error message, a second-factor
    /// window or a closed dialog.
    /// </summary>
    private static void TypeCredentials(StandInProcess agent, string tenancyName, string userName, string password)
    {
        agent.Command("click UserInfoViewController LoginButtonClicked:");
        agent.OpenModal("click LoginWindow FennoNoLogin_Clicked:", "LoginCredentialsWindow");
        agent.Command($"type LoginCredentialsWindow TenantTextField {tenancyName}");
        agent.Command($"type LoginCredentialsWindow UsernameTextField {userName}");
        agent.Command($"type LoginCredentialsWindow PasswordTextField {password}");
        agent.Command("click LoginCredentialsWindow LoginButton_Cliecked:");
    }

    /// <summary>
    /// A credentials sign-in must show on three sides. The popover shows the signed-in user, and
    /// the service receives the login and link events and records tenant 5. The server holds one
    /// desktop client bound to tenant 5.
    /// </summary>
    [Fact]
    public void J4_credentials_sign_the_user_in_and_link_the_tenant()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        installation.SignInWithCredentials();

        Assert.Matches("IsUserSigned=true TenantName=\"Acme Corporation\" UserName=\"alice\"", agent.Command("statusitem"));
        installation.Service.WaitFor("event received: UserLoggedInRogerEventData");
        installation.Service.WaitFor("event received: LinkTenantEventData");
        installation.Service.WaitFor("tenant set to 5 'acme', State TenantConfigured");
        // Single both picks the client and asserts that there is exactly one, so a duplicate
        // registration fails here.
        var client = installation.ServerState()["desktopClients"]!.AsArray().Single();
        Assert.Equal(5, (int)client!["tenantId"]);
    }

    /// <summary>
    /// A refused password leaves the credentials window open with its message, so the second
    /// attempt only retypes the tenant field and submits again. After cancelling, nobody is signed
    /// in and the server has registered no desktop client.
    /// </summary>
    [Fact]
    public void J4_wrong_password_and_unknown_tenant_sign_nobody_in()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        TypeCredentials(agent, "acme", "alice", "wrong");
        installation.WaitForWindow("window LoginCredentialsWindow StatusMessage=\"The user name or password is incorrect.\"");

        agent.Command("type LoginCredentialsWindow TenantTextField nowhere");
        agent.Command("click LoginCredentialsWindow LoginButton_Cliecked:");
        installation.WaitForWindow("window LoginCredentialsWindow StatusMessage=\"Tenant is not available\"");

        agent.Command("click LoginCredentialsWindow CancelButton_Clicked:");
        Assert.Matches("IsUserSigned=false", agent.Command("statusitem"));
        Assert.Empty(installation.ServerState()["desktopClients"]!.AsArray());
    }

    [Fact]
    public void J5_two_factor_sign_in_sends_a_code_and_takes_it()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        TypeCredentials(agent, "acme", "bob", "Secret123!");
        // The window must open listing Email as the only way to receive the code. This first
        // Submit requests the code; the Submit further down sends it.
        agent.WaitFor("window opened TwoFactorAuthenticationWindow .*Items=\\[\"Email\"\\]");
        agent.Command("click TwoFactorAuthenticationWindow SubmitClick:");
        // The server logs each code it sends. The first pattern waits for the line naming tenant
        // acme and user bob, with a backslash between them, and the second pattern takes its six
        // digits; for example, a line ending in 482913 gives the code 482913.
        var code = Regex.Match(installation.Server.WaitFor(@"2FA code acme\\bob \d{6}"), @"\d{6}").Value;
        installation.WaitForWindow("window TwoFactorAuthenticationWindow .*IsWaitingForCode=true");

        agent.Command($"type TwoFactorAuthenticationWindow VerificationCodeTextBox {code}");
        // Taking the mark before the click ties the following wait to output produced by this
        // submit.
        var mark = agent.Mark;
        agent.Command("click TwoFactorAuthenticationWindow SubmitClick:");
        agent.WaitFor("window closed LoginCredentialsWindow", mark);
        Assert.Matches("IsUserSigned=true .*UserName=\"bob\"", agent.Command("statusitem"));
    }

    [Fact]
    public void J5_an_empty_code_signs_nobody_in()
    {
        // The code lifetime is cut to 5 seconds so that the sleep at the end of this test can
        // outlast it.
        using var installation = new Installation(i => i.ServerData["twoFactorCodeLifetimeSeconds"] = 5);
        var agent = installation.StartAgent();

        TypeCredentials(agent, "acme", "bob", "Secret123!");
        agent.WaitFor("window opened TwoFactorAuthenticationWindow");
        agent.Command("click TwoFactorAuthenticationWindow SubmitClick:");
        installation.WaitForWindow("window TwoFactorAuthenticationWindow .*IsWaitingForCode=true");
        var mark = agent.Mark;
        // Submitting with the code box left empty must close the second-factor window and send the
        // user back to the credentials window, with the message that the second factor is
        // required.
        agent.Command("click TwoFactorAuthenticationWindow SubmitClick:");
        agent.WaitFor("window closed TwoFactorAuthenticationWindow", mark);
        installation.WaitForWindow("window LoginCredentialsWindow StatusMessage=\"You must use 2 factor authentication\"");
        Assert.Empty(installation.ServerState()["desktopClients"]!.AsArray());

        // The countdown of the closed window has ended with it.
        Thread.Sleep(8000);
        // After eight seconds, more than the 5-second lifetime, the credentials window must still
        // show the same message.
        Assert.Contains("StatusMessage=\"You must use 2 factor authentication\"", agent.Command("windows"));
    }

    [Fact]
    public void J5_an_expired_code_closes_the_window()
    {
        // With a 3-second lifetime and no code typed, the window must report the expiry itself and
        // then close, and no desktop client is registered.
        using var installation = new Installation(i => i.ServerData["twoFactorCodeLifetimeSeconds"] = 3);
        var agent = installation.StartAgent();

        TypeCredentials(agent, "acme", "bob", "Secret123!");
        agent.WaitFor("window opened TwoFactorAuthenticationWindow");
        var mark = agent.Mark;
        agent.Command("click TwoFactorAuthenticationWindow SubmitClick:");
        installation.WaitForWindow("window TwoFactorAuthenticationWindow StatusMessage=\"Code is expired, try again to request it!\"");
        agent.WaitFor("window closed TwoFactorAuthenticationWindow", mark);
        Assert.Empty(installation.ServerState()["desktopClients"]!.AsArray());
    }

    [Fact]
    public void J6_QR_codes_link_the_tenant_then_sign_the_user_in()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        agent.Command("click UserInfoViewController LoginButtonClicked:");
        agent.OpenModal("click LoginWindow QRLogin_Clicked:", "LoginQrCodeWindow");
        // WaitForWindow returns the matched window text. Here that is the tenant step, whose
        // verification link carries a user_code parameter that the next line captures.
        var tenantLink = installation.WaitForWindow("VerificationUri=\"http[^\"]+\"");
        Assert.Contains("Model.Model.IsTenantAuthorizationStep=true", tenantLink);
        var tenantCode = Regex.Match(tenantLink, "user_code=(\\w+)").Groups[1].Value;
        var mark = agent.Mark;
        // Clicking the link opens the verification page in the test browser. The check reads the
        // browser line printed after the mark, which must report approval.
        agent.Command("click LoginQrCodeWindow LinkLabel");
        Assert.Contains("Approved", agent.WaitFor("browser: page", mark), StringComparison.OrdinalIgnoreCase);

        // The negative lookahead makes the pattern match only once the link carries a user_code
        // different from the tenant step's. For example, after tenant code ABC123, a link still
        // ending in user_code=ABC123 is not accepted yet.
        var userLink = installation.WaitForWindow($"Model.Model.IsUserAuthorizationStep=true .*VerificationUri=\"http[^\"]+user_code=(?!{tenantCode})");
        installation.Service.WaitFor("tenant set to 5 'acme'");
        agent.Command("click LoginQrCodeWindow LinkLabel");
        installation.WaitForWindow("Model.Model.WelcomeText=\"Welcome Alice Smith\"");
        // The window closes some time after the welcome text appears, so this wait allows 20
        // seconds.
        agent.WaitFor("window closed LoginQrCodeWindow", timeoutMs: 20000);
        Assert.Matches("IsUserSigned=true .*UserName=\"alice\"", agent.Command("statusitem"));

        // With the tenant linked, the window opens on the user step, with a fresh code.
        var userCode = Regex.Match(userLink, "user_code=(\\w+)").Groups[1].Value;
        // Signing out and in again checks two things: a linked tenant skips the tenant step, and
        // the user step does not reuse the code from the first round.
        agent.Command("click UserInfoViewController LogoutButton_Clicked:");
        installation.WaitForWindow("popover UserInfoViewController IsUserSigned=false");
        agent.Command("click UserInfoViewController LoginButtonClicked:");
        agent.OpenModal("click LoginWindow QRLogin_Clicked:", "LoginQrCodeWindow");
        installation.WaitForWindow($"Model.Model.IsUserAuthorizationStep=true .*VerificationUri=\"http[^\"]+user_code=(?!{userCode})");
        mark = agent.Mark;
        agent.Command("click LoginQrCodeWindow LinkLabel");
        // This time the browser page must report the signed-in user instead of an approval.
        Assert.Contains("signed in as alice", agent.WaitFor("browser: page", mark));
        agent.WaitFor("window closed LoginQrCodeWindow", mark, 20000);
        Assert.Matches("IsUserSigned=true .*UserName=\"alice\"", agent.Command("statusitem"));
    }

    [Fact]
    public void J6_closing_the_QR_window_stops_polling()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        agent.Command("click UserInfoViewController LoginButtonClicked:");
        agent.OpenModal("click LoginWindow QRLogin_Clicked:", "LoginQrCodeWindow");
        // A first token poll answered with 400 shows that polling has started before the window is
        // closed.
        installation.Server.WaitFor("POST /api/DesktopClient/Token -> 400");
        var mark = agent.Mark;
        agent.Command("close LoginQrCodeWindow");
        agent.WaitFor("window closed LoginQrCodeWindow", mark);
        // The 1.5-second pause lets a poll already under way reach the server log before the count
        // is taken; the count must then stay the same over the next 3 seconds.
        Thread.Sleep(1500);
        var polls = Regex.Matches(installation.Server.Output, "POST /api/DesktopClient/Token").Count;
        Thread.Sleep(3000);
        Assert.Equal(polls, Regex.Matches(installation.Server.Output, "POST /api/DesktopClient/Token").Count);
    }

    [Fact]
    public void J7_Google_sign_in_goes_through_the_browser_redirect()
    {
        using var installation = new Installation(PreconfiguredTenant);
        var agent = installation.StartAgent();

        agent.Command("click UserInfoViewController LoginButtonClicked:");
        installation.WaitForWindow("window LoginWindow .*CanLoginViaGoogle=true");
        agent.Command("click LoginWindow GoogleLogin_Clicked:");
        // The test browser signs in and redirects to a local address. The agent must then be
        // signed in, and the server must have answered the authorization-code exchange with 200.
        agent.WaitFor("browser: signed in, redirecting to http://localhost:");
        agent.WaitFor("window closed LoginWindow");
        Assert.Matches("IsUserSigned=true .*UserName=\"alice\"", agent.Command("statusitem"));
        installation.Server.WaitFor("POST /api/TokenAuth/ExternalAuthenticateByAuthorizationCode -> 200");
    }

    [Fact]
    public void J7_a_Google_sign_in_left_unfinished_ends_at_the_time_limit()
    {
        // The Google time limit is set to 2 seconds in the plist, so the unfinished sign-in ends
        // well within the 15-second wait below.
        using var installation = new Installation(i =>
        {
            PreconfiguredTenant(i);
            i.Plist["GoogleAuthentication"] = new() { ["AuthorizationTimeoutInSeconds"] = "2" };
        });
        // A browser where the user never signs in.
        var browser = Directory.CreateDirectory(Path.Combine(installation.Dir, "idle-browser")).FullName;
        // This xdg-open script only echoes the address it is given, prefixed with "browser:". The
        // agent's output therefore shows the launch, but no sign-in ever follows.
        File.WriteAllText(Path.Combine(browser, "xdg-open"), "#!/bin/sh\necho \"browser: $1\"\n");
        // Sets the owner read, write and execute bits so the script can be run.
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The folder holding the script is handed to the agent as its browser.
        var agent = installation.StartAgent(browser: browser);

        agent.Command("click UserInfoViewController LoginButtonClicked:");
        installation.WaitForWindow("window LoginWindow .*CanLoginViaGoogle=true");
        agent.Command("click LoginWindow GoogleLogin_Clicked:");
        agent.WaitFor("browser: http");
        agent.WaitFor("The user has not logged in within the time limit", timeoutMs: 15000);
        Assert.Matches("IsUserSigned=false", agent.Command("statusitem"));
    }

    [Fact]
    public void J8_Microsoft_sign_in_starts_MSAL_and_fails_without_the_service()
    {
        using var installation = new Installation(PreconfiguredTenant);
        var agent = installation.StartAgent();

        agent.Command("click UserInfoViewController LoginButtonClicked:");
        installation.WaitForWindow("window LoginWindow .*CanLoginViaMicrosoft=true");
        agent.Command("click LoginWindow MicrosoftLogin_Clicked:");
        // The log lines show the MSAL flow starting with a forced account prompt and a parent
        // window. Reaching the Microsoft sign-in endpoint and then the failure may each take up to
        // two minutes, hence the long limits.
        agent.WaitFor("Microsoft logging \\| ForcePromptAccount=True");
        agent.WaitFor("Parent window handle for MSAL");
        agent.WaitFor("login.microsoftonline.com", timeoutMs: 120000);
        agent.WaitFor("User 'Microsoft' authentication failed", timeoutMs: 120000);
        Assert.Matches("IsUserSigned=false", agent.Command("statusitem"));
    }

    [Fact]
    public void J9_logout_signs_the_user_out_everywhere()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();

        // statusitem opens the popover, as J3 shows by its reply "popover opened", so the popover
        // is on screen when its signed-out state is matched below.
        agent.Command("statusitem");
        agent.Command("click UserInfoViewController LogoutButton_Clicked:");
        // Logout is checked on both sides: the service receives the logout event, and the popover
        // shows the signed-out status.
        installation.Service.WaitFor("event received: UserLoggedOutFromRogerEventData");
        installation.WaitForWindow("popover UserInfoViewController IsUserSigned=false .*StatusInfo=\"The user is logged out.\"");
    }

    [Fact]
    public void J10_a_restarted_agent_signs_the_user_in_silently()
    {
        using var installation = new Installation();
        installation.StartAgent();
        installation.SignInWithCredentials();
        // The agent is stopped after a full sign-in, so the next start has to restore the session
        // without the user.
        installation.StopAgent();

        var agent = installation.StartAgent();
        agent.WaitFor("User authentication finished \\| Reference=User, State=Success");
        Assert.Matches("IsUserSigned=true TenantName=\"Acme Corporation\" UserName=\"alice\"", agent.Command("statusitem"));
        // No "window opened" anywhere in the output shows that the restart signed in without
        // showing any login window.
        Assert.DoesNotMatch("window opened", agent.Output);
    }

    [Fact]
    public void J16_an_unknown_region_is_reported_and_signs_the_user_out()
    {
        using var installation = new Installation();
        installation.StartAgent();
        installation.SignInWithCredentials();
        installation.StopAgent();
        // The region is changed while the agent is stopped and written to the plist, so the
        // restarted agent starts with a region id it cannot find.
        installation.General["RegionId"] = "mars";
        installation.WritePlist();

        var agent = installation.StartAgent();
        // The agent must both show the notification and sign the user out; the logout shows up as
        // the logout event at the service.
        agent.WaitFor("window opened NotificationWindowController .*Model.Body=\"The server region was not found");
        installation.Service.WaitFor("event received: UserLoggedOutFromRogerEventData");
        Assert.Matches("IsUserSigned=false", agent.Command("statusitem"));
    }

    [Fact]
    public void J17_the_agent_follows_the_service_state()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();

        // Service.Command sets the service state directly. NotConfigured must sign the user out
        // and clear the tenant name. TenantConfigured brings the tenant name back but leaves the
        // user signed out.
        installation.Service.Command("state NotConfigured");
        installation.Service.WaitFor("event received: UserLoggedOutFromRogerEventData");
        agent.Command("statusitem");
        installation.WaitForWindow("popover UserInfoViewController IsUserSigned=false TenantName=null");

        installation.Service.Command("state TenantConfigured");
        installation.WaitForWindow("popover UserInfoViewController IsUserSigned=false TenantName=\"Acme Corporation\"");
    }
}
