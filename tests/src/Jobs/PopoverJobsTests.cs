/*
 * Drives the agent's popover through text commands sent to a fresh Installation in each test and
 * checks what each action produces in the agent's output. My jobs and Help must send the expected
 * URLs to the browser and About must show a panel with the version. Collect logs must write a zip
 * holding the agent log, the service log and the plist, and the open-log items must open those
 * files. A plist rewritten while the agent runs must take effect without a restart.
 */
using System.IO.Compression;
using RogerClient.Tests.Harness;
using Xunit;

namespace RogerClient.Tests.Jobs;

/// <summary>
/// J18, J19 and J21: the popover's buttons and menu items, and settings changed while running.
/// </summary>
public class PopoverJobsTests
{
    [Fact]
    public void J18_my_jobs_help_and_about_open_what_they_name()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();
        agent.Command("statusitem");

        // One mark is taken before all the clicks, so every later wait matches only lines written
        // after it.
        var mark = agent.Mark;
        agent.Command("click UserInfoViewController MyJobsButtonClicked:");
        agent.WaitFor($"browser: {installation.ServerUrl}/app/my-jobs\\?abp_tenancy_name=acme&userName=alice", mark);
        // The page line shows the browser loaded the page for the signed-in user's full name.
        agent.WaitFor("browser: page .*My jobs - Alice Smith", mark);

        agent.Command("click UserInfoViewController HelpMenuItem_Clicked:");
        // The pattern ends at l= and accepts any language value after it.
        agent.WaitFor(@"browser: http://redirect\.fennono\.cz/\?id=mrc\.mac\.help&version=1\.0&l=", mark);

        Assert.Contains("appkit: panel About ApplicationVersion=\"Version 1.0.0.0\"", agent.Command("click UserInfoViewController AboutMenuItem_Clicked:"));
    }

    [Fact]
    public void J19_logs_are_collected_into_a_zip_and_the_newest_logs_opened()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        agent.Command("statusitem");

        var mark = agent.Mark;
        agent.Command("click UserInfoViewController CollectLogsMenuItem_Clicked:");
        // The save panel's suggested file name must match the pattern; the panel command then
        // answers it with a path inside the installation folder.
        agent.WaitFor(@"appkit: panel NSSavePanel FennoNo Roger Client_.*\.zip", mark);
        var zip = Path.Combine(installation.Dir, "logs.zip");
        agent.Command($"panel {zip}");
        using (var archive = ZipFile.OpenRead(zip))
        {
            var entries = archive.Entries.Select(e => e.FullName).ToList();
            // Entries are compared with Path.Combine, so the separator matches the one used when
            // the zip is written.
            Assert.Contains(Path.Combine("Agent", "agent.log"), entries);
            Assert.Contains(Path.Combine("Service", "service.log"), entries);
            Assert.Contains("cz.fennono.mrc.plist", entries);
        }

        Assert.Contains($"appkit: open {Path.Combine(installation.AgentLogFolder, "agent.log")}", agent.Command("click UserInfoViewController OpenAgentLogMenuItem_Clicked:"));
        Assert.Contains($"appkit: open {Path.Combine(installation.DataDir, "Logs", "service.log")}", agent.Command("click UserInfoViewController OpenDaemonLogMenuItem_Clicked:"));

        // With the service log deleted, the same menu item must not report an error line.
        File.Delete(Path.Combine(installation.DataDir, "Logs", "service.log"));
        Assert.DoesNotContain("appkit: error", agent.Command("click UserInfoViewController OpenDaemonLogMenuItem_Clicked:"));
    }

    [Fact]
    public void J21_a_changed_plist_reaches_the_running_agent()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();

        // The changed RegionId is written first as half a plist, then in full, with 1.5 s for the
        // agent to see each write.
        installation.General["RegionId"] = "mars";
        // A save caught halfway is read once the rest is written.
        installation.WritePlist(halfway: true);
        Thread.Sleep(1500);
        installation.WritePlist();
        Thread.Sleep(1500);
        // A job is dropped after the full write; the test then expects the region error
        // notification and a sign-out event on the service.
        File.WriteAllBytes(Path.Combine(installation.JobsDir, "after-change.pdf"), new byte[100]);

        agent.WaitFor("window opened NotificationWindowController .*Model.Body=\"The server region was not found");
        installation.Service.WaitFor("event received: UserLoggedOutFromRogerEventData");
    }
}
