namespace DorbeTix.Tests;

public class ServiceTests : IDisposable
{
    private readonly string _services = StandIns.NewTempDir();

    public void Dispose() => Directory.Delete(_services, recursive: true);

    [Fact]
    public void Install_then_uninstall_through_sc_and_each_fails_when_repeated()
    {
        // stubs/ first on PATH, so Process.Start("sc.exe") finds the stand-in.
        var env = new Dictionary<string, string>
        {
            ["PATH"] = StandIns.Metadata("StubsDir") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
            ["SC_STANDIN_DIR"] = _services,
        };
        var record = Path.Combine(_services, "DorbeTix");

        var install = StandIns.RunDorbeTix(env, "--install");
        Assert.Equal(0, install.Exit);
        // The binPath entry is expected to point at the apphost beside the tests, followed by
        // --service.
        Assert.Equal(
            [
                $"binPath=\"{Path.Combine(AppContext.BaseDirectory, "DorbeTix")}\" --service",
                "start=auto",
                "DisplayName=Alterio QuickBooks Bridge",
                "description=Relays qbXML between QuickBooks Desktop and the Alterio cloud over HTTPS.",
            ],
            File.ReadAllLines(record));

        var again = StandIns.RunDorbeTix(env, "--install");
        Assert.NotEqual(0, again.Exit);
        Assert.Contains("Failed to create service 'DorbeTix'", again.Stderr);

        var uninstall = StandIns.RunDorbeTix(env, "--uninstall");
        Assert.Equal(0, uninstall.Exit);
        Assert.Contains("Service 'DorbeTix' uninstalled.", uninstall.Stdout);
        // Uninstall has to remove the record, not just report success.
        Assert.False(File.Exists(record));

        var uninstallAgain = StandIns.RunDorbeTix(env, "--uninstall");
        Assert.NotEqual(0, uninstallAgain.Exit);
        Assert.Contains("Failed to delete service 'DorbeTix'", uninstallAgain.Stderr);
    }
}
