using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// BridgeCore.Log writes to the process-wide console, which the relay test captures.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeTix.Tests;

public class RelayTests
{
    [Fact]
    public async Task The_worker_polls_takes_the_queued_job_and_backs_off_without_QuickBooks()
    {
        using var cloud = new CloudStandIn();
        File.WriteAllText(Path.Combine(cloud.Queue, "001.xml"), "<?xml version=\"1.0\"?><QBXML/>");
        var console = new StringWriter();
        // The synchronized writer locks on itself, so reading under the same lock never races a write.
        var writer = TextWriter.Synchronized(console);
        string Log()
        {
            lock (writer)
            {
                return console.ToString();
            }
        }

        var original = Console.Out;
        Console.SetOut(writer);
        try
        {
            // As Program.Main joins it, with a Config made here: Config.Load stops at DPAPI off Windows.
            var builder = Host.CreateApplicationBuilder([]);
            builder.Services.AddSingleton(cloud.Config());
            builder.Services.AddHostedService<BridgeWorker>();
            using var host = builder.Build();
            await host.StartAsync();
            Assert.True(
                SpinWait.SpinUntil(() => Log().Contains("backing off"), TimeSpan.FromSeconds(30)),
                Log());
            await host.StopAsync();
        }
        finally
        {
            Console.SetOut(original);
        }

        var log = Log();
        Assert.Contains("QuickBooks max qbXML version = 16.0", log);
        Assert.Contains("cycle error: QuickBooks SDK (QBXMLRP2) is not installed on this machine.", log);
        Assert.Contains("backing off 2s after 1 consecutive failure(s).", log);
        Assert.DoesNotContain("FATAL", log);
        Assert.Contains(@"poll user=tester supported_qbxml_version=16.0 company_file=C:\QuickBooks\Test.qbw -> 001.xml", cloud.Output);
        Assert.Empty(Directory.GetFiles(cloud.Queue, "*.xml"));
        Assert.True(File.Exists(Path.Combine(cloud.Queue, "sent", "001.xml")));
    }

    [Fact]
    public async Task A_cycle_ends_quietly_on_an_empty_queue_and_fails_on_refused_credentials()
    {
        using var cloud = new CloudStandIn();

        // Nothing queued: DrainOnce returns before any QuickBooks call, which would throw here.
        await BridgeCore.DrainOnce(cloud.Config(), "16.0", CancellationToken.None);

        var wrong = cloud.Config();
        wrong.Password = "wrong";
        var ex = await Assert.ThrowsAsync<CloudUnavailableException>(
            () => BridgeCore.DrainOnce(wrong, "16.0", CancellationToken.None));
        Assert.StartsWith("poll HTTP 401: ", ex.Message);
    }
}
