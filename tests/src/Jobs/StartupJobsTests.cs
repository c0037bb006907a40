/*
 * Checks the agent's startup, its one-agent-per-user rule, its popover and its quit through the
 * shared Installation harness. Each test starts an agent, acts on it, and then reads its log, its
 * command replies or its process exit.
 */
using RogerClient.Tests.Harness;
using Xunit;

namespace RogerClient.Tests.Jobs;

/// <summary>
/// J1, J2, J3 and J20: the agent starts, runs once per user, shows its popover and quits.
/// </summary>
public class StartupJobsTests
{
    [Fact]
    public void J1_agent_starts_connects_to_the_service_and_logs_to_the_user_folder()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        installation.Service.WaitFor("request: server/getStatus");
        // WaitUntil polls the log file until the agent has recorded the server state, so the reads
        // below see a log that covers startup.
        Installation.WaitUntil(() => installation.AgentLog().Contains("tenant changed | State=\"NotConfigured\""), "the server state in the log");
        var log = installation.AgentLog();
        Assert.Contains("MDC Agent started.", log);
        Assert.Contains("IPC connected", log);

        // The agent reads the settings in its bundle, whatever its working folder, and
        // starts without the installation's plist too.
        installation.StopAgent();
        // Both the bundled appsettings.json and the installation plist are deleted before the
        // restart; the final StartAgent call is the check itself.
        File.Delete(Path.Combine(installation.Dir, "Contents", "Resources", "appsettings.json"));
        File.Delete(Installation.PlistPath);
        installation.StartAgent();
    }

    [Fact]
    public void J2_a_second_agent_of_the_same_user_exits()
    {
        using var installation = new Installation();
        installation.StartAgent();

        // StartAgentProcess starts a second agent for the same user. It must end by itself within
        // 30 seconds with exit code 0 while the first agent keeps running.
        using var second = installation.StartAgentProcess();
        Assert.True(second.WaitForExit(30000));
        Assert.Equal(0, second.ExitCode);
        Assert.False(installation.Agent.HasExited);
    }

    [Fact]
    public void J3_popover_shows_the_signed_out_and_the_signed_in_user()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        Assert.Matches("popover opened UserInfoViewController IsUserSigned=false", agent.Command("statusitem"));
        // The login click answers with the login window, which must offer credential sign-in.
        Assert.Matches(@"CanLoginViaCredentials=true", agent.Command("click UserInfoViewController LoginButtonClicked:"));

        installation.SignInWithCredentials();
        var popover = agent.Command("statusitem");
        Assert.Matches("popover opened UserInfoViewController IsUserSigned=true TenantName=\"Acme Corporation\" UserName=\"alice\" StatusInfo=\"The user is logged in.\"", popover);
    }

    [Fact]
    public void J20_quit_ends_the_agent()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        // The agent quits on this click, so the check is its exit with code 0 within 30 seconds.
        agent.Send("click UserInfoViewController QuitMenuItem_Clicked:");
        Assert.True(agent.WaitForExit(30000));
        Assert.Equal(0, agent.ExitCode);
    }
}
