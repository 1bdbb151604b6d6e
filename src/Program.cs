using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace DorbeTix;

/// <summary>
/// One cycle per poll:
///   1. POST /api/v1/qbd/agent/poll with the connector credentials.
///   2. If a job is queued → run it against QuickBooks → POST the result to /result.
/// The server (not this agent) decides what to send; QuickBooks just sees its own
/// local app doing qbXML over COM. Everything is outbound from the Windows host.
///
/// Two run modes:
///   - Windows Service (default when installed / launched by SCM) — the
///     long-lived loop runs inside BridgeWorker reading the same config.
///   - Console mode (`--console` flag, or any non-Windows host) — identical
///     loop, ctrl+C exits. Useful for testing.
/// </summary>
internal static class Program
{
    private const string ServiceName = "DorbeTix";
    private const string ServiceDisplayName = "Alterio QuickBooks Bridge";
    private const string ServiceDescription =
        "Relays qbXML between QuickBooks Desktop and the Alterio cloud over HTTPS.";

    /// <summary>
    /// Exit codes: 0 after a normal host shutdown, 2 for a configuration that fails to load or
    /// validate, 3 when another instance already holds the per-user mutex; install and uninstall
    /// return sc.exe's own exit code.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Install/uninstall convenience switches (administrator, Windows only).
        if (HasFlag(args, "--install"))
        {
            // Install and uninstall return before the configuration is read, so they work even
            // when bridge-config.json is missing or invalid.
            return InstallService();
        }

        if (HasFlag(args, "--uninstall"))
        {
            return UninstallService();
        }

        var consoleMode = HasFlag(args, "--console");
        // An explicit --console wins over both --service and the service-controller check.
        var serviceMode =
            !consoleMode && (HasFlag(args, "--service") || WindowsServiceHelpers.IsWindowsService());

        // First non-flag arg is the optional config path.
        var configArgs = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();

        Config cfg;
        // Loading the config can rewrite the password field on disk, so this happens before the
        // single-instance lock is taken.
        try { cfg = Config.Load(configArgs); }
        catch (Exception ex)
        {
            BridgeCore.Log($"FATAL: bad configuration: {ex.Message}");
            BridgeCore.Log("Usage: DorbeTix.exe [--service|--console|--install|--uninstall] [path-to-bridge-config.json]");
            if (serviceMode)
            {
                TryWriteEventLog($"Alterio QuickBooks Bridge failed to start: {ex.Message}", System.Diagnostics.EventLogEntryType.Error);
            }

            // The host is never built on this path, so no worker runs and the mutex is never
            // created.
            return 2;
        }

        // One instance per connector/username (Global = all sessions so the service and
        // your user don't double-run). If taken, a service is already polling — exit.
        // The username is sanitized before embedding in the named-mutex key: it ends up
        // as "Global\DorbeTix_<user>", and a '\' or '/' in the raw string would
        // turn that into an invalid namespace name and the mutex would never be created.
        var mutexName = @"Global\DorbeTix_" + BridgeCore.SanitizeForMutex(cfg.Username);
        // The name depends only on the username, so two configs with the same username share one
        // lock even if their cloud URLs differ.
        using var singleInstance = new Mutex(initiallyOwned: false, mutexName, out _);
        bool haveLock;
        // A zero timeout makes this a non-blocking try-lock.
        try { haveLock = singleInstance.WaitOne(TimeSpan.Zero); }
        catch (AbandonedMutexException) { haveLock = true; }

        if (!haveLock)
        {
            BridgeCore.Log($"another {ServiceDisplayName} instance is already running for {cfg.Username}; exiting.");
            return 3;
        }

        try
        {
            // The full argument list is passed, so the host's own command-line configuration also
            // sees the flags and the config path.
            var builder = Host.CreateApplicationBuilder(args);
            if (serviceMode)
            {
                // Without this, the process launched by the service controller would not report
                // start and stop to it.
                builder.Services.AddWindowsService(options => { options.ServiceName = ServiceName; });
            }

            builder.Services.AddSingleton(cfg);
            builder.Services.AddHostedService<BridgeWorker>();

            var host = builder.Build();
            BridgeCore.Log(serviceMode
                ? $"{ServiceDisplayName} starting as a Windows Service ({ServiceName})."
                : $"{ServiceDisplayName} starting in console mode (Ctrl+C to stop).");

            // Returns once the worker calls StopApplication after a fatal error or the host
            // receives a stop signal.
            await host.RunAsync();
            BridgeCore.Log("Stopped.");
            return 0;
        }
        finally
        {
            // ReleaseMutex throws if this thread does not own the mutex, for example when the
            // async continuation resumes on a different thread; that throw is ignored.
            try { singleInstance.ReleaseMutex(); } catch { }
        }
    }

    // ── service install/uninstall ─────────────────────────────────────────

    private static int InstallService()
    {
        var exe = ExePath();
        // sc.exe create: `binPath= "\"C:\path\to\DorbeTix.exe\" --service"`, auto-start.
        var create = RunSc($"create {ServiceName} binPath= \"\\\"{exe}\\\" --service\" start= auto DisplayName= \"{ServiceDisplayName}\"");
        if (create != 0)
        {
            Console.Error.WriteLine($"Failed to create service '{ServiceName}' (sc.exe exit {create}). "
                + "Run this from an elevated (Administrator) command prompt.");
            return create;
        }

        // A failure to set the description is not checked; the service is already created at this
        // point.
        RunSc($"description {ServiceName} \"{ServiceDescription}\"");
        Console.WriteLine($"Service '{ServiceName}' installed (auto-start). Start it now with:  sc start {ServiceName}   (or via services.msc)");
        Console.WriteLine("Make sure bridge-config.json sits next to the exe before starting.");
        return 0;
    }

    private static int UninstallService()
    {
        // The stop result is ignored so uninstall also works when the service is already stopped.
        RunSc($"stop {ServiceName}"); // ignore "not running" errors.
        var delete = RunSc($"delete {ServiceName}");
        if (delete != 0)
        {
            Console.Error.WriteLine($"Failed to delete service '{ServiceName}' (sc.exe exit {delete}). "
                + "Run this from an elevated (Administrator) command prompt.");
            return delete;
        }

        Console.WriteLine($"Service '{ServiceName}' uninstalled.");
        return 0;
    }

    private static int RunSc(string arguments)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("could not start sc.exe");
        // Stdout is read in full before stderr, and both reads finish before WaitForExit.
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();

        if (!string.IsNullOrWhiteSpace(stdout))
        {
            Console.WriteLine(stdout.Trim());
        }

        if (!string.IsNullOrWhiteSpace(stderr))
        {
            Console.Error.WriteLine(stderr.Trim());
        }

        return p.ExitCode;
    }

    private static string ExePath()
    {
        // Prefer the actual process path (absolute); falls back to the main module's file name.
        var proc = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(proc))
        {
            return proc;
        }

        return System.Diagnostics.Process.GetCurrentProcess()
            .MainModule?.FileName ?? throw new InvalidOperationException("could not determine the executable path");
    }

    private static bool HasFlag(string[] args, string flag) =>
        args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Write a service-level diagnostic to the Windows Event Log. `Console.WriteLine`
    /// goes to the void under the service controller — this keeps early failures
    /// (e.g. a bad configuration) attributable in event viewer.
    /// </summary>
    private static void TryWriteEventLog(string message, System.Diagnostics.EventLogEntryType type)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            System.Diagnostics.EventLog.WriteEntry(".NET Runtime", $"[{ServiceDisplayName}] {message}", type);
        }
        catch
        {
            // Event log unavailable (e.g. console mode without elevation); non-fatal.
        }
    }
}

internal sealed class BridgeWorker : BackgroundService
{
    private readonly Config _cfg;
    private readonly IHostApplicationLifetime _lifetime;

    private const int MaxBackoffSeconds = 60;

    public BridgeWorker(Config cfg, IHostApplicationLifetime lifetime)
    {
        _cfg = cfg;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            BridgeCore.Log($"cloud={_cfg.CloudBaseUrl} user={_cfg.Username} poll={_cfg.PollSeconds}s");
            BridgeCore.Log(string.IsNullOrWhiteSpace(_cfg.CompanyFile)
                ? "Company file mode: currently-open file (whichever company file QuickBooks has open)."
                : $"Company file mode: configured path is echoed to the cloud but not enforced by the agent ({_cfg.CompanyFile}).");

            // Discovery runs once at startup, so a QuickBooks upgrade is only picked up after a
            // restart. 16.0 is used when discovery fails.
            var qbxmlVersion = BridgeCore.DiscoverQbxmlVersion(_cfg) ?? "16.0";
            BridgeCore.Log($"QuickBooks max qbXML version = {qbxmlVersion}");

            var consecutiveFailures = 0;
            while (!stoppingToken.IsCancellationRequested)
            {
                bool cycleOk;
                try
                {
                    // A transient QuickBooks fault returns normally from DrainOnce, so it counts
                    // as a successful cycle and does not trigger backoff; failed HTTP calls and
                    // permanent COM faults do trigger it.
                    await BridgeCore.DrainOnce(_cfg, qbxmlVersion, stoppingToken);
                    cycleOk = true;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    BridgeCore.Log($"cycle error: {ex.Message}");
                    cycleOk = false;
                }

                // A single good cycle resets the counter, so the next wait goes straight back to
                // PollSeconds.
                consecutiveFailures = cycleOk ? 0 : consecutiveFailures + 1;
                var delaySeconds = _cfg.PollSeconds;
                if (consecutiveFailures > 0)
                {
                    // Exponential backoff capped at MaxBackoffSeconds; the exponent stops at 6, so
                    // the shift is never larger than 64. Example: with PollSeconds = 5, failures
                    // 1..4 give waits of 10, 20, 40 and then 60 seconds (80 is capped to 60).
                    delaySeconds = Math.Min(MaxBackoffSeconds, _cfg.PollSeconds * (1 << Math.Min(consecutiveFailures, 6)));
                    BridgeCore.Log($"backing off {delaySeconds}s after {consecutiveFailures} consecutive failure(s).");
                }

                try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), stoppingToken); }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown path (Host.RunAsync cancellation).
        }
        catch (Exception ex)
        {
            BridgeCore.Log($"FATAL worker error: {ex.Message}");
            // Any unexpected error outside the loop stops the whole host, not just this worker.
            _lifetime.StopApplication();
        }
    }
}

/// <summary>
/// Transport + qbXML execution, shared by the Windows Service mode and --console
/// mode — only the host that wraps it (service vs. console) differs.
/// </summary>
internal static class BridgeCore
{
    private const int LocalQBD = 1;
    private const int FileOpenDoNotCare = 2;

    /// <summary>
    /// This one client is shared by every poll and result post for the life of the process; the 60
    /// s timeout covers each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>One poll → COM execute → result, draining the queue.</summary>
    public static async Task DrainOnce(Config cfg, string qbxmlVersion, CancellationToken ct)
    {
        // The session to QuickBooks is opened only after a job is received, so idle polls never
        // touch COM.
        var poll = await Poll(cfg, qbxmlVersion, ct);
        if (poll is null)
        {
            return; // nothing queued
        }

        object? rp = null;
        string? ticket = null;
        try
        {
            // Local QuickBooks, no file path: QBD executes against whichever company
            // file is currently open.
            try
            {
                rp = NewRequestProcessor();
                // The empty first argument is the app ID and the empty BeginSession path means no
                // specific company file, combined with the LocalQBD and FileOpenDoNotCare modes.
                Invoke(rp, "OpenConnection2", "", cfg.AppName, LocalQBD);
                ticket = (string)Invoke(rp, "BeginSession", "", FileOpenDoNotCare)!;
            }
            catch (Exception ex)
            {
                var hr = HResultHex(ex);
                if (IsTransientComFault(ex))
                {
                    // QuickBooks busy or not ready yet: not a job failure. Leave the
                    // job queued for the server's reaper and retry next poll — a
                    // one-off hiccup must not strand the job as Errored.
                    Log($"QuickBooks not ready ({hr} {ex.Message}); will retry next poll. The polled job stays queued for the reaper.");
                    return;
                }

                throw;
            }

            var current = poll;
            var ran = 0;
            // Each processed job's result is posted before the next poll, so all jobs in the batch
            // reuse one session.
            while (current is not null && !ct.IsCancellationRequested)
            {
                string responseXml;
                try
                {
                    responseXml = (string)Invoke(rp, "ProcessRequest", ticket!, current)!;
                }
                catch (Exception ex)
                {
                    var hr = HResultHex(ex);
                    if (IsTransientComFault(ex))
                    {
                        // Transient fault after a successful poll. Leave the rest of this
                        // batch unsent rather than posting fake failures; it stays queued
                        // for the server's reaper and gets retried later.
                        Log($"ProcessRequest transient fault ({hr} {ex.Message}); will retry next poll. Job stays queued for the reaper.");
                        break;
                    }

                    Log($"ProcessRequest failed (permanent) {hr}: {ex.Message}");
                    // An empty response_xml together with the hresult and message tells the server
                    // this job failed.
                    await PostResult(cfg, "", hresult: hr, message: ex.Message, ct: ct);
                    // The batch ends after a permanent failure; any remaining jobs are picked up
                    // on the next cycle.
                    break;
                }

                await PostResult(cfg, responseXml, null, null, ct);
                ran++;

                current = await Poll(cfg, qbxmlVersion, ct);
            }

            if (ran > 0)
            {
                Log($"ran {ran} job(s) this cycle");
            }
        }
        finally
        {
            // Teardown runs in reverse order, ending the session then closing the connection; each
            // call is guarded so a failing step does not skip the release.
            try { if (ticket is not null) { Invoke(rp!, "EndSession", ticket); } } catch { }
            try { if (rp is not null) { Invoke(rp, "CloseConnection"); } } catch { }
            if (rp is not null) { Marshal.ReleaseComObject(rp); }
        }
    }

    // ── transport ──────────────────────────────────────────────────────────

    private static async Task<string?> Poll(Config cfg, string qbxmlVersion, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new
        {
            username = cfg.Username,
            password = cfg.Password,
            supported_qbxml_version = qbxmlVersion,
            company_file = cfg.CompanyFile,
        });

        using var resp = await Http.PostAsync(
            cfg.CloudBaseUrl + "/api/v1/qbd/agent/poll",
            new StringContent(body, Encoding.UTF8, "application/json"),
            ct);

        var raw = await resp.Content.ReadAsStringAsync(ct);
        // A non-2xx body is an HTML/error page, not our JSON contract; surface
        // a diagnostic instead of an opaque parse error from the success path.
        if (!resp.IsSuccessStatusCode)
        {
            // Thrown as CloudUnavailableException so the worker counts it as a failed cycle and
            // backs off.
            throw new CloudUnavailableException($"poll HTTP {(int)resp.StatusCode}: {Snippet(raw)}");
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(raw);
        }
        catch (JsonException)
        {
            throw new CloudUnavailableException($"poll returned non-JSON (cloud mid-deploy?): {Snippet(raw)}");
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("request_xml", out var rxml)
                && rxml.ValueKind == JsonValueKind.String)
            {
                // Only a string request_xml counts as a job; a missing, null or non-string value,
                // or a non-object root, means the queue is empty.
                return rxml.GetString()!;
            }

            return null;
        }
    }

    private static async Task PostResult(
        Config cfg, string responseXml, string? hresult, string? message, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new
        {
            username = cfg.Username,
            password = cfg.Password,
            response_xml = responseXml,
            hresult,
            message,
        });

        using var resp = await Http.PostAsync(
            cfg.CloudBaseUrl + "/api/v1/qbd/agent/result",
            new StringContent(body, Encoding.UTF8, "application/json"),
            ct);
        if (!resp.IsSuccessStatusCode)
        {
            var raw = await resp.Content.ReadAsStringAsync(ct);
            // A failed result post propagates out of DrainOnce and counts as a cycle failure; the
            // job result is not retried here.
            throw new Exception($"result HTTP {(int)resp.StatusCode}: {Snippet(raw)}");
        }
    }

    // ── QuickBooks COM (late-bound) ───────────────────────────────────────

    private static object NewRequestProcessor()
    {
        var t = Type.GetTypeFromProgID("QBXMLRP2.RequestProcessor")
                ?? throw new Exception("QuickBooks SDK (QBXMLRP2) is not installed on this machine.");
        return Activator.CreateInstance(t) ?? throw new Exception("Could not create QBXMLRP2.RequestProcessor.");
    }

    private static object? Invoke(object target, string method, params object[] args)
    {
        try
        {
            // Late binding via reflection avoids any compile-time reference to the QuickBooks SDK
            // interop assembly.
            return target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // This unwraps the reflection wrapper so callers see the COMException itself and can
            // check its HResult. The rethrow resets the inner exception's stack trace.
            throw tie.InnerException;
        }
    }

    /// <summary>Highest qbXML version QuickBooks advertises, or null if discovery fails.</summary>
    public static string? DiscoverQbxmlVersion(Config cfg)
    {
        object? rp = null;
        string? ticket = null;
        try
        {
            rp = NewRequestProcessor();
            Invoke(rp, "OpenConnection2", "", cfg.AppName, LocalQBD);
            ticket = (string)Invoke(rp, "BeginSession", "", FileOpenDoNotCare)!;

            // The probe is sent at version 13.0 and asks for host info, which includes the list of
            // supported versions.
            var probe = "<?xml version=\"1.0\"?><?qbxml version=\"13.0\"?>"
                        + "<QBXML><QBXMLMsgsRq onError=\"continueOnError\"><HostQueryRq/></QBXMLMsgsRq></QBXML>";
            var response = (string)Invoke(rp, "ProcessRequest", ticket, probe)!;

            var versions = Regex.Matches(response, "<SupportedQBXMLVersion>([0-9.]+)</SupportedQBXMLVersion>")
                .Select(m => m.Groups[1].Value)
                .ToList();

            // The advertised strings ("2.0","2.1",…,"16.0") are not a reliable ordering:
            // plain lexicographic max picks "9.0" over "16.0". Choose the numerically
            // highest instead, parsed with the invariant culture since the strings always use '.'.
            return versions
                .OrderByDescending(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            Log($"version discovery failed ({ex.Message}); defaulting.");
            return null;
        }
        finally
        {
            try { if (ticket is not null) Invoke(rp!, "EndSession", ticket); } catch { }
            try { if (rp is not null) Invoke(rp, "CloseConnection"); } catch { }
            if (rp is not null) Marshal.ReleaseComObject(rp);
        }
    }

    public static void Log(string msg)
    {
        // Local time with seconds precision.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}";
        Console.WriteLine(line);

        // Also append to a log file next to the exe so this is diagnosable when
        // it runs as a Windows Service (no console window exists then at all).
        try
        {
            // When there is no process path this resolves against the working directory, which for
            // a service may not be the exe folder.
            File.AppendAllText(LogPath(), line + Environment.NewLine);
        }
        catch
        {
            // Log-file failure must never take down the bridge loop.
        }
    }

    private static string LogPath()
    {
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            return string.IsNullOrEmpty(dir)
                ? "dorbetix.log"
                : Path.Combine(dir, "dorbetix.log");
        }
        catch
        {
            return "dorbetix.log";
        }
    }

    // An HTTP edge error comes back as an HTML page, not our JSON — surface a
    // snippet instead of emitting a bare parse error.
    private static string Snippet(string? body, int max = 200)
    {
        if (string.IsNullOrEmpty(body))
        {
            return "(empty)";
        }

        var flat = Regex.Replace(body, @"\s+", " ").Trim();
        // Example: a 500-character HTML page becomes its first 200 characters with all whitespace
        // collapsed, followed by "…".
        return flat.Length <= max ? flat : flat[..max] + "…";
    }

    /// <summary>
    /// True for the transient COM faults QuickBooks raises while it is loading,
    /// busy or the company file is in use — not real job failures. Everything else
    /// is treated as permanent and reported back as a job error.
    /// </summary>
    private static bool IsTransientComFault(Exception ex) =>
        ex is COMException && TransientHResults.Contains(ex.HResult);

    private static readonly HashSet<int> TransientHResults = new()
    {
        unchecked((int)0x8004051F),
        unchecked((int)0x80040416),
        unchecked((int)0x80040417),
        unchecked((int)0x8004040F),
        unchecked((int)0x80040410),
        unchecked((int)0x80040422),
        unchecked((int)0x80040308),
    };

    private static string HResultHex(Exception ex) =>
        ex is COMException ce ? "0x" + ce.HResult.ToString("X8") : "";

    /// <summary>
    /// Make an account identifier safe as part of a named mutex: '\' and '/' become
    /// underscores so they can never form an invalid namespace name.
    /// </summary>
    public static string SanitizeForMutex(string user)
    {
        // An empty username maps to "default". Load rejects blank usernames, so this only applies
        // to callers other than Load.
        return string.IsNullOrEmpty(user)
            ? "default"
            : Regex.Replace(user, @"[\\/]", "_");
    }
}

// ── config ──────────────────────────────────────────────────────────────────

internal sealed class Config
{
    public string CloudBaseUrl { get; set; } = "https://dev.skytekdesk.example";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string AppName { get; set; } = "Alterio QuickBooks Bridge";
    public int PollSeconds { get; set; } = 5;
    /// <summary>
    /// Optional: the target company file path (e.g. "C:\QuickBooks\Company.qbw").
    /// Echoed on every poll so the server can audit/log which file the connector is
    /// operating on. NOT enforced by the agent — QBXMLRP2 executes against
    /// whichever company file QuickBooks currently has open.
    /// </summary>
    public string? CompanyFile { get; set; }

    public static Config Load(string[] args)
    {
        // Only the first non-flag argument is used as the path; any later ones are ignored.
        var path = args.Length > 0 ? args[0] : DefaultConfigPath();
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"config not found: {Path.GetFullPath(path)}");
        }

        var raw = File.ReadAllText(path);
        var cfg = JsonSerializer.Deserialize<Config>(
            raw,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new Exception("config parse returned null");

        if (string.IsNullOrWhiteSpace(cfg.Username) || string.IsNullOrWhiteSpace(cfg.Password))
        {
            throw new Exception("username and password are required in bridge-config.json");
        }

        // A trailing slash is trimmed because endpoint paths are appended with a leading '/'.
        cfg.CloudBaseUrl = (cfg.CloudBaseUrl ?? "").Trim().TrimEnd('/');
        if (cfg.CloudBaseUrl.Length == 0)
        {
            throw new Exception("cloudBaseUrl is required in bridge-config.json");
        }

        if (!Uri.TryCreate(cfg.CloudBaseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new Exception($"cloudBaseUrl must be an http(s) URL, got: {cfg.CloudBaseUrl}");
        }

        if (cfg.PollSeconds < 1)
        {
            throw new Exception("pollSeconds must be at least 1");
        }

        // This must come after validation so an invalid config never causes the file to be
        // rewritten.
        cfg.Password = PasswordProtector.EnsureProtected(cfg.Password, path, raw);

        return cfg;
    }

    private static string DefaultConfigPath()
    {
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            return string.IsNullOrEmpty(dir)
                ? "bridge-config.json"
                : Path.Combine(dir, "bridge-config.json");
        }
        catch
        {
            return "bridge-config.json";
        }
    }
}

internal sealed class CloudUnavailableException : Exception
{
    public CloudUnavailableException(string message) : base(message) { }
}
