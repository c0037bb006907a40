using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RogerClient.Tests.Harness;

/// <summary>
/// Where the solution and its build outputs are.
/// </summary>
public static class Repo
{
    public static readonly string Root = FindRoot();

    private static readonly string Configuration =
        typeof(Repo).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Debug";

    public static string Output(string project, string file) => Path.Combine(Root, project, "bin", Configuration, "net10.0", file);

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "RogerClient.sln")))
        {
            dir = dir.Parent;
        }

        return dir?.FullName ?? throw new InvalidOperationException("RogerClient.sln not found");
    }
}

/// <summary>
/// A program of the solution run as its own process, with its standard input open and every
/// output line kept for the test to wait on.
/// </summary>
public sealed class StandInProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();

    private StandInProcess(Process process)
    {
        _process = process;
    }

    public static StandInProcess Start(string dll, string arguments, string workingDirectory, IDictionary<string, string> environment = null)
    {
        var startInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[key] = value;
        }

        var standIn = new StandInProcess(new Process { StartInfo = startInfo });
        standIn._process.OutputDataReceived += (_, e) => standIn.Add(e.Data);
        standIn._process.ErrorDataReceived += (_, e) => standIn.Add(e.Data);
        standIn._process.Start();
        standIn._process.BeginOutputReadLine();
        standIn._process.BeginErrorReadLine();
        return standIn;
    }

    public int Mark
    {
        get { lock (_lines) return _lines.Count; }
    }

    public string Output
    {
        get { lock (_lines) return string.Join(Environment.NewLine, _lines); }
    }

    public bool HasExited => _process.HasExited;

    public int ExitCode => _process.ExitCode;

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>
    /// The first line written after the mark that matches; fails with the output when none comes
    /// in time.
    /// </summary>
    public string WaitFor(string pattern, int since = 0, int timeoutMs = 30000)
    {
        var regex = new Regex(pattern);
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            lock (_lines)
            {
                var line = _lines.Skip(since).FirstOrDefault(l => regex.IsMatch(l));
                if (line != null)
                {
                    return line;
                }

                if (DateTime.UtcNow > deadline || _process.HasExited && !Monitor.Wait(_lines, 200))
                {
                    Assert.Fail($"No line matching '{pattern}' within {timeoutMs} ms. Output:{Environment.NewLine}{string.Join(Environment.NewLine, _lines.Skip(Math.Max(0, _lines.Count - 80)))}");
                }

                Monitor.Wait(_lines, 200);
            }
        }
    }

    /// <summary>
    /// Sends one stand-in UI command and waits until the host has carried it out.
    /// </summary>
    public string Command(string line, int timeoutMs = 30000)
    {
        var mark = Mark;
        Send(line);
        WaitFor($"^(appkit|service): done {Regex.Escape(line)}$", mark, timeoutMs);
        lock (_lines) return string.Join(Environment.NewLine, _lines.Skip(mark));
    }

    /// <summary>
    /// Sends a command that runs a window modally (its done line comes only when the window
    /// closes) and waits until the window is open.
    /// </summary>
    public string OpenModal(string line, string window)
    {
        var mark = Mark;
        Send(line);
        return WaitFor($"^appkit: window opened {window} ", mark);
    }

    public bool WaitForExit(int timeoutMs) => _process.WaitForExit(timeoutMs);

    private void Add(string line)
    {
        if (line == null)
        {
            return;
        }

        lock (_lines)
        {
            _lines.Add(line);
            Monitor.PulseAll(_lines);
        }
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(true);
                _process.WaitForExit(10000);
            }
        }
        catch (InvalidOperationException)
        {
        }

        _process.Dispose();
    }
}
