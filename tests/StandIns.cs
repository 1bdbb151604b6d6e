using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace DorbeTix.Tests;

/// <summary>Starts the built DorbeTix apphost and the cloud stand-in for the tests.</summary>
internal static class StandIns
{
    /// <summary>
    /// Single throws if the key is missing or appears more than once.
    /// </summary>
    public static string Metadata(string key) =>
        typeof(StandIns).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    /// <summary>
    /// Runs the apphost copied next to the tests, not `dotnet DorbeTix.dll`, so that
    /// Environment.ProcessPath (and with it the log file) is the program's own.
    /// </summary>
    public static (int Exit, string Stdout, string Stderr) RunDorbeTix(Dictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DorbeTix"), args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (key, value) in env ?? new())
        {
            psi.Environment[key] = value;
        }

        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read to the end, so neither pipe can
        // fill up and stall the child.
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout, stderr.Result);
    }

    public static string NewTempDir()
    {
        // The "N" format gives 32 hex digits without dashes, so each directory name is unique.
        var dir = Path.Combine(Path.GetTempPath(), "dorbetix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The stand-in cloud (stubs/Cloud) as a child process on a free loopback port.</summary>
internal sealed class CloudStandIn : IDisposable
{
    public const string Username = "tester";
    public const string Password = "connector-secret";

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Queue { get; } = StandIns.NewTempDir();
    public string BaseUrl { get; }

    public CloudStandIn()
    {
        // Port 0 lets the OS pick a free port. Stopping the probe releases it so the child can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();

        var psi = new ProcessStartInfo("dotnet", [StandIns.Metadata("CloudStandIn"), "--urls", BaseUrl,
            "--username", Username, "--password", Password, "--queue", Queue])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        _process = Process.Start(psi)!;
        // Output events arrive on other threads, so appends and reads share a lock on the builder.
        _process.OutputDataReceived += (_, e) => { lock (_output) { _output.AppendLine(e.Data); } };
        _process.ErrorDataReceived += (_, e) => { lock (_output) { _output.AppendLine(e.Data); } };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        SpinWait.SpinUntil(() => Output.Contains("Now listening on") || _process.HasExited, TimeSpan.FromSeconds(30));
        // SpinUntil returns false on timeout, so the startup condition is tested again here.
        if (_process.HasExited || !Output.Contains("Now listening on"))
        {
            throw new TimeoutException("the cloud stand-in did not start:\n" + Output);
        }
    }

    public string Output
    {
        get { lock (_output) { return _output.ToString(); } }
    }

    /// <summary>
    /// The company file and username match the poll line that RelayTests expects, and PollSeconds =
    /// 1 keeps polling quick.
    /// </summary>
    public Config Config() => new()
    {
        CloudBaseUrl = BaseUrl,
        Username = Username,
        Password = Password,
        CompanyFile = @"C:\QuickBooks\Test.qbw",
        PollSeconds = 1,
    };

    public void Dispose()
    {
        // The whole process tree is killed, and the process has exited before its queue directory
        // is deleted.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Queue, recursive: true);
    }
}
