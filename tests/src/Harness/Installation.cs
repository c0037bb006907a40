using System.Net.Http.Json;
using System.Security;
using System.Text.Json.Nodes;
using FennoNo.RogerClient.Application.Shared.Network;

namespace RogerClient.Tests.Harness;

/// <summary>
/// One installation of the product in a fresh folder: the plist, the cloud server stand-in, the
/// background service stand-in and the agent, all started as processes the way stubs/start does.
/// </summary>
public sealed class Installation : IDisposable
{
    public const string PlistPath = "/Library/Preferences/cz.fennono.mrc.plist";

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "roger-tests", Guid.NewGuid().ToString("N"));
    public int ServerPort { get; } = NetworkHelper.FindFreeLocalhostPort();
    public string ServerUrl => $"http://127.0.0.1:{ServerPort}";
    public StandInProcess Server { get; private set; }
    public StandInProcess Service { get; private set; }
    public StandInProcess Agent { get; private set; }
    public HttpClient Http { get; } = new();
    public Dictionary<string, string> General => Plist["General"];
    public Dictionary<string, Dictionary<string, string>> Plist { get; } = new() { ["General"] = new() };
    public JsonNode ServerData { get; }

    public string UserDataDir => Path.Combine(Dir, "home");
    public string AgentLogFolder => Path.Combine(UserDataDir, "FennoNo", "FennoNo Roger Client", "Logs");
    public string DataDir => Path.Combine(Dir, "Data");
    public string JobsDir => Path.Combine(DataDir, "Jobs");

    public Installation(Action<Installation> configure = null)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "Contents", "Resources"));
        File.Copy(Repo.Output("RogerClient.Agent", "Contents/Resources/appsettings.json"), Path.Combine(Dir, "Contents", "Resources", "appsettings.json"));
        Directory.CreateDirectory(Path.Combine(Dir, "server"));
        ServerData = JsonNode.Parse(File.ReadAllText(Repo.Output("stubs/RogerServer", "data.json")));

        General["RegionId"] = "local";
        General["RegionService"] = $"{ServerUrl}/api/regions";
        configure?.Invoke(this);
        WritePlist();
        File.WriteAllText(Path.Combine(Dir, "server", "data.json"), ServerData.ToJsonString());

        Server = StandInProcess.Start(Repo.Output("stubs/RogerServer", "RogerServer.dll"),
            $"--urls {ServerUrl} --data \"{Path.Combine(Dir, "server", "data.json")}\"", Dir);
        WaitUntil(() => Http.GetAsync($"{ServerUrl}/api/regions").Result.IsSuccessStatusCode, "server");

        StartService();
    }

    public void StartService()
    {
        if (File.Exists(Path.Combine(DataDir, "services.ini")))
            File.Delete(Path.Combine(DataDir, "services.ini"));
        Service = StandInProcess.Start(Repo.Output("stubs/RogerService", "RogerService.dll"), "", Dir);
        WaitUntil(() => File.Exists(Path.Combine(DataDir, "services.ini")), "service");
    }

    /// <summary>
    /// Starts the agent as a user would, from the installation's folder, and waits until it is
    /// connected to the service. The browser is the stand-in unless a folder with another
    /// xdg-open is given.
    /// </summary>
    public StandInProcess StartAgent(bool waitForConnection = true, string browser = null)
    {
        Agent = StartAgentProcess(browser);
        Agent.WaitFor("MDC Agent started");
        if (waitForConnection)
        {
            // The agent has taken the service's state and tried the stored sign-in.
            Agent.WaitFor("IPC connected");
            Agent.WaitFor(@"Tenant Authentication finished \| Reference=Tenant");
        }

        return Agent;
    }

    public StandInProcess StartAgentProcess(string browser = null)
    {
        return StandInProcess.Start(Repo.Output("RogerClient.Agent", "RogerClient.Agent.dll"), "", Dir, new Dictionary<string, string>
        {
            ["XDG_DATA_HOME"] = UserDataDir,
            ["PATH"] = (browser ?? Path.Combine(Repo.Root, "stubs", "browser")) + ":" + Environment.GetEnvironmentVariable("PATH")
        });
    }

    public void StopAgent()
    {
        Agent?.Dispose();
        Agent = null;
    }

    /// <summary>
    /// Writes the installation's plist from Plist (one dictionary per section); the agent reloads
    /// it when it changes. Halfway writes only its first half, as a save caught halfway.
    /// </summary>
    public void WritePlist(bool halfway = false)
    {
        static string Key(string key) => $"<key>{SecurityElement.Escape(key)}</key>";
        var sections = string.Concat(Plist.Select(section => Key(section.Key) + "<dict>" +
            string.Concat(section.Value.Select(e => $"{Key(e.Key)}<string>{SecurityElement.Escape(e.Value)}</string>")) + "</dict>"));
        Directory.CreateDirectory(Path.GetDirectoryName(PlistPath));
        var plist = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>{sections}</dict></plist>";
        File.WriteAllText(PlistPath, halfway ? plist[..(plist.Length / 2)] : plist);
    }

    public JsonNode ServerState() => JsonNode.Parse(Http.GetStringAsync($"{ServerUrl}/control/state").Result);

    public void SetTenant(string tenancyName, object flags)
    {
        Http.PostAsJsonAsync($"{ServerUrl}/control/tenants/{tenancyName}", flags).Result.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Signs in through the login window with tenant, user name and password.
    /// </summary>
    public void SignInWithCredentials(string tenancyName = "acme", string userName = "alice", string password = "Secret123!")
    {
        Agent.Command("click UserInfoViewController LoginButtonClicked:");
        Agent.OpenModal("click LoginWindow FennoNoLogin_Clicked:", "LoginCredentialsWindow");
        Agent.Command($"type LoginCredentialsWindow TenantTextField {tenancyName}");
        Agent.Command($"type LoginCredentialsWindow UsernameTextField {userName}");
        Agent.Command($"type LoginCredentialsWindow PasswordTextField {password}");
        var mark = Agent.Mark;
        Agent.Command("click LoginCredentialsWindow LoginButton_Cliecked:");
        Agent.WaitFor("window closed LoginCredentialsWindow", mark);
    }

    /// <summary>
    /// Asks the UI host for its windows until one line matches, e.g. after work done in the
    /// background.
    /// </summary>
    public string WaitForWindow(string pattern, int timeoutMs = 30000)
    {
        string match = null;
        WaitUntil(() => (match = Agent.Command("windows").Split('\n').FirstOrDefault(l => System.Text.RegularExpressions.Regex.IsMatch(l, pattern))) != null,
            $"a window matching '{pattern}'", timeoutMs);
        return match;
    }

    public string AgentLog()
    {
        var file = Path.Combine(AgentLogFolder, "agent.log");
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 30000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            try
            {
                if (condition())
                {
                    return;
                }
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
            }

            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Waiting for {what} timed out");
            }

            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        Agent?.Dispose();
        Service?.Dispose();
        Server?.Dispose();
        Http.Dispose();
        try
        {
            Directory.Delete(Dir, true);
        }
        catch (IOException)
        {
        }
    }
}
