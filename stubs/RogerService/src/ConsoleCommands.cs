// Stand-in for the local background service of the product (not part of this code): standard-input
// commands that do what the real spooler, printers and Roger connection would do.
using System.Text.RegularExpressions;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Models;

namespace RogerService;

/// <summary>
/// One command per line; words are separated by spaces, "double quotes" keep spaces in one word.
/// Prints "service: done &lt;line&gt;" or "service: error &lt;message&gt;".
/// </summary>
internal sealed partial class ConsoleCommands(ServiceState state, IpcServer server)
{
    private const string Usage = "commands: state <AuthenticationState> | rabbit <true|false> | blob <on|off> [maxMb] | " +
                                 "printer <id> <displayName> <ip-or-host> [brand] | release <printerId> [jobId] | gettokens | jobs";

    [GeneratedRegex("\"([^\"]*)\"|(\\S+)")]
    private static partial Regex Word();

    public void Execute(string line)
    {
        var words = Word().Matches(line).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        if (words.Length == 0) return;
        try
        {
            Run(words[0].ToLowerInvariant(), words[1..]);
            Log.Print($"service: done {line.Trim()}");
        }
        catch (ArgumentException ex)
        {
            Log.Print($"service: error {ex.Message}");
        }
        catch (Exception ex)
        {
            Log.Print($"service: error {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void Run(string command, string[] args)
    {
        switch (command)
        {
            case "state":
                Need(args, 1, 1, "state <AuthenticationState>");
                if (!Enum.TryParse<AuthenticationState>(args[0], true, out var authState) || !Enum.IsDefined(authState))
                    throw new ArgumentException($"unknown state '{args[0]}' (known: {string.Join(", ", Enum.GetNames<AuthenticationState>())})");
                state.State = authState;
                server.Broadcast(new ServerInfoChangedEventArgs(state.ServerInfo));
                break;
            case "rabbit":
                Need(args, 1, 1, "rabbit <true|false>");
                if (!bool.TryParse(args[0], out var connected)) throw new ArgumentException($"'{args[0]}' is not true or false");
                server.Broadcast(new RabbitStateEventData(connected, connected ? "Connected" : "Disconnected"));
                break;
            case "blob":
                Need(args, 1, 2, "blob <on|off> [maxMb]");
                var enabled = args[0].ToLowerInvariant() switch
                {
                    "on" => true,
                    "off" => false,
                    _ => throw new ArgumentException($"'{args[0]}' is not on or off"),
                };
                int? maxMb = args.Length > 1 ? ParseNumber(args[1], "maxMb") : null;
                server.Broadcast(new DesktopClientSettingsEventData(state.SetBlobSettings(enabled, maxMb)));
                break;
            case "printer":
                Need(args, 3, 4, "printer <id> <displayName> <ip-or-host> [brand]");
                var id = ParseNumber(args[0], "printer id");
                state.AddPrinter(new FbPrinterData(id, args[1], args.Length > 3 ? args[3] : "Generic", true, false, $"SN-{id}", [args[2]], [args[2]]));
                Log.Info($"printer {id} '{args[1]}' at {args[2]} stored");
                break;
            case "release":
                Need(args, 1, 2, "release <printerId> [jobId]");
                var printer = state.FindPrinter(ParseNumber(args[0], "printer id"))
                              ?? throw new ArgumentException($"unknown printer {args[0]} (add it with: printer <id> <displayName> <ip-or-host>)");
                server.Broadcast(new ReleasingJobToPrinterEvent(printer.DisplayName, args.Length > 1 ? args[1] : "-"));
                server.Broadcast(new StoreFallbackPrinterProfileEventData(new FbPrinterData(printer.Id, printer.DisplayName, printer.Brand,
                    true, false, $"SN-{printer.Id}", [.. printer.IpAddresses], [.. printer.Hosts])));
                break;
            case "gettokens":
                Need(args, 0, 0, "gettokens");
                server.Broadcast(new GetBackendTenantTokensRequestEventData());
                break;
            case "jobs":
                Need(args, 0, 0, "jobs");
                foreach (var j in state.Jobs())
                    Log.Print($"service: job {j.Id} {j.JobType} {j.State} onServer={j.CreatedOnServer} size={j.Size} user={j.UserName} file={j.FilePath}");
                break;
            default:
                throw new ArgumentException($"unknown command '{command}'; {Usage}");
        }
    }

    private static void Need(string[] args, int min, int max, string usage)
    {
        if (args.Length < min || args.Length > max) throw new ArgumentException($"usage: {usage}");
    }

    private static int ParseNumber(string text, string what) =>
        int.TryParse(text, out var n) && n >= 0 ? n : throw new ArgumentException($"{what} '{text}' is not a non-negative number");
}
