/*
 * Tests the path of print jobs through the running installation. Jobs are dropped into the
 * service's jobs folder (root, Lpm or Cloud), and the tests poll the server's control state, the
 * service's jobs command and the agent's output. The server's tenant flags acceptJobs and
 * lpmAllowed are turned off to force the refused paths: a scheduled retry, the fallback printer
 * window, or a discard with a notification. Service commands add printers, release jobs and turn
 * on blob upload to set up each case. The last test checks that notifications are shown one after
 * another and close on their own.
 */
using System.Text.Json.Nodes;
using RogerClient.Tests.Harness;
using Xunit;

namespace RogerClient.Tests.Jobs;

/// <summary>
/// J11-J15: print jobs from the service's jobs folder to the server, to a fallback printer or to
/// blob storage, and the notifications on the way.
/// </summary>
public class PrintJobsTests
{
    private static void Drop(Installation installation, string folder, string name, int size = 2048)
    {
        // The file is written outside the jobs folder and then moved in, so it never appears in
        // the folder partly written.
        var target = Path.Combine(installation.JobsDir, folder, name);
        var temp = Path.Combine(installation.Dir, name + ".part");
        File.WriteAllBytes(temp, new byte[size]);
        File.Move(temp, target);
    }

    /// <summary>
    /// Jobs the server has recorded, read from its control state.
    /// </summary>
    private static JsonArray ServerJobs(Installation installation) => installation.ServerState()["jobs"]!.AsArray();

    /// <summary>
    /// The service's job list as text; a job that is gone from it has been removed by the service.
    /// </summary>
    private static string Jobs(Installation installation) => installation.Service.Command("jobs");

    [Fact]
    public void J11_a_job_goes_to_the_server_and_is_marked_there()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();

        Drop(installation, "", "report.pdf");
        // In C#, "\\\\n" becomes the regex \\n, which matches a literal backslash followed by n in
        // the logged body.
        agent.WaitFor("window opened NotificationWindowController .*Model.Body=\"Job received\\\\nJob Name: report.pdf\"");
        Installation.WaitUntil(() => ServerJobs(installation).Any(j => (string)j!["displayName"] == "report.pdf"), "the job on the server");
        // onServer=True shows the agent told the service the job was created on the server.
        Installation.WaitUntil(() => Jobs(installation).Contains("onServer=True"), "the job marked as created on the server");
    }

    [Fact]
    public void J11_a_job_of_a_signed_out_user_waits_for_the_sign_in()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();

        Drop(installation, "", "later.pdf");
        agent.WaitFor("window opened LoginWindow");
        Assert.Empty(ServerJobs(installation));

        installation.SignInWithCredentials();
        Installation.WaitUntil(() => ServerJobs(installation).Any(j => (string)j!["displayName"] == "later.pdf"), "the job on the server after sign-in");
    }

    [Fact]
    public void J11_a_job_read_while_a_refused_send_waits_for_its_retry_is_sent_with_the_retry()
    {
        // With failover off, a refused send is not handed to a fallback printer; the agent
        // schedules a retry instead.
        using var installation = new Installation(i => i.General["FailOverEnabled"] = "false");
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();
        installation.SetTenant("acme", new { acceptJobs = false });

        Drop(installation, "", "refused.pdf");
        agent.WaitFor("Creating jobs on server failed. Scheduling retry");
        // The second job is read while the first waits for its retry; once the tenant accepts jobs
        // again, the retry must carry waiting.pdf as well.
        var mark = agent.Mark;
        Drop(installation, "", "waiting.pdf");
        agent.WaitFor("Processing job", mark);
        installation.SetTenant("acme", new { acceptJobs = true });
        Installation.WaitUntil(() => ServerJobs(installation).Any(j => (string)j!["displayName"] == "waiting.pdf"), "the waiting job on the server");
    }

    private static Installation FallbackInstallation(bool failOver = true)
    {
        // failOver.ToString() writes "True" or "False" into the plist.
        var installation = new Installation(i => i.General["FailOverEnabled"] = failOver.ToString());
        installation.StartAgent();
        installation.SignInWithCredentials();
        // Releasing a job on both printers lets the agent store them for failover; the alternation
        // waits for either the profile saved for SN-2 or a notification naming Basement. Jobs are
        // then refused, so every later drop takes the fallback path.
        installation.Service.Command("printer 1 Office 127.0.0.1 Konica");
        installation.Service.Command("printer 2 Basement printer.invalid Canon");
        installation.Service.Command("release 1");
        installation.Service.Command("release 2");
        installation.Agent.WaitFor("Saving printer profile for failover printing\\| UserName=alice \\| PrinterSn=SN-2|window opened NotificationWindowController .*printer Basement");
        installation.SetTenant("acme", new { acceptJobs = false });
        return installation;
    }

    [Fact]
    public void J12_a_refused_job_is_printed_on_a_chosen_fallback_printer()
    {
        using var installation = FallbackInstallation();
        var agent = installation.Agent;

        Drop(installation, "", "refused.pdf");
        var window = agent.WaitFor("window opened FallbackPrinterLastUsedWindow ");
        Assert.Contains("Model.JobToDisplay=\"refused.pdf\"", window);
        // "\\\\t" becomes the regex \\t, which matches the escaped tab between name and address in
        // each row; the rows must come in release order.
        Assert.Matches("PrintersTableView.Rows=\\[\"Office \\| Konica\\\\t127.0.0.1\",\"Basement \\| Canon\\\\tprinter.invalid\"\\]", window);
        // Row 1, whose address is printer.invalid, must be refused by the table delegate; row 0 is
        // then chosen, and Print is clicked only once the window reports a selection.
        Assert.Contains("the table delegate refused row 1", agent.Command("select FallbackPrinterLastUsedWindow PrintersTableView 1"));
        agent.Command("select FallbackPrinterLastUsedWindow PrintersTableView 0");
        installation.WaitForWindow("window FallbackPrinterLastUsedWindow PrinterIsSelected=true");
        agent.Command("click FallbackPrinterLastUsedWindow OnPrintButtonClicked:");

        installation.Service.WaitFor("printing job .* 'refused.pdf' .* on fallback printer 'Office'");
        agent.WaitFor("window opened NotificationWindowController .*Model.Body=\"Releasing the job .* to the printer Office.\"");
        Installation.WaitUntil(() => !Jobs(installation).Contains("refused.pdf"), "the printed job removed by the service");
    }

    [Fact]
    public void J12_cancelling_the_fallback_discards_the_job_with_a_notification()
    {
        using var installation = FallbackInstallation();
        var agent = installation.Agent;

        Drop(installation, "", "cancelled.pdf");
        agent.WaitFor("window opened FallbackPrinterLastUsedWindow ");
        agent.Command("click FallbackPrinterLastUsedWindow OnCancelButtonClicked:");
        agent.WaitFor("Model.Body=\"The job 'cancelled.pdf' was not printed");
        Installation.WaitUntil(() => !Jobs(installation).Contains("cancelled.pdf"), "the job deleted by the service");
    }

    [Fact]
    public void J12_without_failover_or_printers_the_job_is_discarded_with_a_notification()
    {
        // Two installations, one after the other: failover turned off, then failover on but with
        // no printers released, where no fallback window may open.
        using (var installation = FallbackInstallation(failOver: false))
        {
            Drop(installation, "", "nofailover.pdf");
            installation.Agent.WaitFor("Model.Body=\"The job 'nofailover.pdf' could not be sent to the server and fallback printing is turned off");
        }

        using (var installation = new Installation())
        {
            installation.StartAgent();
            installation.SignInWithCredentials();
            installation.SetTenant("acme", new { acceptJobs = false });
            Drop(installation, "", "noprinters.pdf");
            installation.Agent.WaitFor("Model.Body=\"The job 'noprinters.pdf' was not printed");
            Assert.DoesNotContain("window opened FallbackPrinterLastUsedWindow", installation.Agent.Output);
        }
    }

    [Fact]
    public void J13_a_locally_printed_job_is_reported_and_removed()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();

        // A file in the Lpm folder counts as a locally printed job: it is reported to the server's
        // lpmJobs, not to jobs, and then deleted.
        Drop(installation, "Lpm", "local.prn");
        agent.WaitFor("Model.Body=\"LPM Job received \\(Alice Smith\\)\"");
        Installation.WaitUntil(() => installation.ServerState()["lpmJobs"]!.AsArray().Any(j => (string)j!["displayName"] == "local.prn"), "the LPM job on the server");
        Installation.WaitUntil(() => !Jobs(installation).Contains("local.prn"), "the LPM job deleted by the service");
    }

    [Fact]
    public void J13_a_refused_locally_printed_job_is_discarded_with_a_notification()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();
        installation.SetTenant("acme", new { lpmAllowed = false });

        Drop(installation, "Lpm", "forbidden.prn");
        // This wait has 40 s instead of the default 30 s, as the discard notification comes only
        // after reporting has failed.
        agent.WaitFor("Model.Body=\"The printed job 'forbidden.prn' could not be reported to the server and was discarded.\"", timeoutMs: 40000);
        Installation.WaitUntil(() => !Jobs(installation).Contains("forbidden.prn"), "the LPM job deleted by the service");
        Assert.Empty(installation.ServerState()["lpmJobs"]!.AsArray());
    }

    [Fact]
    public void J14_a_cloud_job_is_uploaded_to_blob_storage_and_reported()
    {
        using var installation = new Installation();
        installation.StartAgent();
        installation.SignInWithCredentials();
        // Blob upload is turned on with the same command as in the size-limit test, with 5 where
        // that test uses 1; the upload must record exactly 4096 bytes.
        installation.Service.Command("blob on 5");

        Drop(installation, "Cloud", "cloud.pdf", 4096);
        installation.Service.WaitFor("upload of job .*: Succeed");
        Installation.WaitUntil(() => ServerJobs(installation).Any(j => (string)j!["displayName"] == "cloud.pdf"), "the uploaded job on the server");
        Assert.Contains(installation.ServerState()["blobs"]!.AsArray(), b => (int)b!["uploadedBytes"] == 4096);
    }

    [Fact]
    public void J14_a_cloud_job_over_the_size_limit_is_discarded()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        installation.SignInWithCredentials();
        installation.Service.Command("blob on 1");

        // 2 * 1024 * 1024 bytes is 2 MB, over the 1 MB limit named in the expected message, so
        // nothing reaches blob storage.
        Drop(installation, "Cloud", "huge.pdf", 2 * 1024 * 1024);
        agent.WaitFor("Model.Body=\"The job 'huge.pdf' was discarded because it is larger than the limit of 1 MB.\"");
        Installation.WaitUntil(() => !Jobs(installation).Contains("huge.pdf"), "the job deleted by the service");
        Assert.Empty(installation.ServerState()["blobs"]!.AsArray());
    }

    [Fact]
    public void J15_notifications_show_one_at_a_time_and_close_by_themselves()
    {
        using var installation = new Installation();
        var agent = installation.StartAgent();
        // No sign-in is needed here; two releases queue two notifications, and one mark covers all
        // the waits that follow.
        installation.Service.Command("printer 3 Lobby 127.0.0.1");

        var mark = agent.Mark;
        installation.Service.Command("release 3 job-1");
        installation.Service.Command("release 3 job-2");
        var first = agent.WaitFor("window opened NotificationWindowController", mark);
        Assert.Contains("Model.Body=\"Releasing the job job-1 to the printer Lobby.\"", first);
        // Timing starts when the open line is seen, so the first notification must close by itself
        // between 5 and 12 s later, and the second may show only after that.
        var started = DateTime.UtcNow;
        agent.WaitFor("window closed NotificationWindowController", mark, 15000);
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 5, 12);
        var second = agent.WaitFor("window opened NotificationWindowController .*job-2", mark);
        Assert.DoesNotContain("job-1", second);
    }
}
