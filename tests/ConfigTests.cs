/*
 * Checks how DorbeTix treats its config file. A console start with a missing config exits with
 * code 2 and prints the usage line. A config that fails validation, or reaches the password step
 * off Windows, makes Config.Load throw and leaves the file exactly as written. Each test gets its
 * own temporary directory, which Dispose deletes, and WriteConfig puts the JSON there under a
 * fixed name. A last check covers the mutex-name sanitizer.
 */
namespace DorbeTix.Tests;

public class ConfigTests : IDisposable
{
    private readonly string _dir = StandIns.NewTempDir();

    private const string Valid =
        """{ "cloudBaseUrl": "https://cloud.test/", "username": "bob", "password": "plain", "pollSeconds": 5 }""";

    [Fact]
    public void Start_with_a_missing_config_exits_2_with_the_usage_line()
    {
        // A null environment adds no overrides, so the child runs with the test process's own
        // variables.
        var (exit, stdout, _) = StandIns.RunDorbeTix(null, "--console", "/nonexistent/bridge-config.json");

        Assert.Equal(2, exit);
        Assert.Contains("FATAL: bad configuration: config not found: /nonexistent/bridge-config.json", stdout);
        Assert.Contains("Usage: DorbeTix.exe [--service|--console|--install|--uninstall] [path-to-bridge-config.json]", stdout);
    }

    [Theory]
    [InlineData("""{ "cloudBaseUrl": "https://cloud.test", "username": " ", "password": "p" }""", "username and password are required")]
    [InlineData("""{ "cloudBaseUrl": "https://cloud.test", "username": "u", "password": "" }""", "username and password are required")]
    [InlineData("""{ "cloudBaseUrl": " / ", "username": "u", "password": "p" }""", "cloudBaseUrl is required")]
    [InlineData("""{ "cloudBaseUrl": "ftp://cloud.test", "username": "u", "password": "p" }""", "cloudBaseUrl must be an http(s) URL, got: ftp://cloud.test")]
    [InlineData("""{ "cloudBaseUrl": "https://cloud.test", "username": "u", "password": "p", "pollSeconds": 0 }""", "pollSeconds must be at least 1")]
    public void An_invalid_config_is_refused_and_never_rewritten(string json, string message)
    {
        var path = WriteConfig(json);

        // ThrowsAny leaves the exception type open, and the StartsWith check below lets the
        // message carry trailing detail.
        var ex = Assert.ThrowsAny<Exception>(() => Config.Load([path]));

        Assert.StartsWith(message, ex.Message);
        // Comparing against the exact input string catches any rewrite of the file, even a
        // harmless reformat.
        Assert.Equal(json, File.ReadAllText(path));
    }

    [Theory]
    [InlineData("plain")]
    [InlineData("enc:AAAA")]
    public void The_password_step_refuses_off_Windows_and_leaves_the_file_unchanged(string password)
    {
        // The quoted "plain" occurs only as the password value, so for "enc:AAAA" this yields
        // "password": "enc:AAAA".
        var json = Valid.Replace("\"plain\"", $"\"{password}\"");
        var path = WriteConfig(json);

        var ex = Assert.Throws<PlatformNotSupportedException>(() => Config.Load([path]));

        Assert.StartsWith("DPAPI password protection requires Windows", ex.Message);
        Assert.Equal(json, File.ReadAllText(path));
        // If no .tmp sibling is left behind, no half-written replacement of the config was
        // started.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void The_mutex_name_part_has_no_path_separators()
    {
        // Both separator kinds become underscores, and an empty input falls back to "default".
        Assert.Equal("ACME_bob_ops", BridgeCore.SanitizeForMutex(@"ACME\bob/ops"));
        Assert.Equal("default", BridgeCore.SanitizeForMutex(""));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string WriteConfig(string json)
    {
        var path = Path.Combine(_dir, "bridge-config.json");
        File.WriteAllText(path, json);
        return path;
    }
}
