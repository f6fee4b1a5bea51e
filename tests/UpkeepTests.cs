/*
 * Tests the host's upkeep: loading instances and datastores at start, what each Tick pushes to
 * clients, settings changes, the console buffer, start and stop calls by name or id, UDP metrics
 * packets and autostart at boot. Pushes subscribes to the host's message stream and collects each
 * pushed message name, and Instances reaches the local instance manager behind the web methods, so
 * tests can change instances directly and watch the effect.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using FileManagerPlugin;
using Host;
using InstanceManagerPlugin;
using ModuleShared;

namespace ADSModule.Tests;

/// <summary>Start, Tick, settings, console, scheduled tasks, metrics, boot and exits (JOBS.md 1-7).</summary>
public class UpkeepTests
{
    private static List<string> Pushes(ModuleHost host)
    {
        var pushed = new List<string>();
        // Messages pushed before this subscription are not captured, so tests subscribe just
        // before the action they check; handlers may run on other threads, so adds take a lock.
        host.Messages.Pushed += (_, p) => { lock (pushed) pushed.Add(p.Message); };
        return pushed;
    }

    private static LocalInstanceManager Instances(ModuleHost host) => ((WebMethods)host.Methods).localInstanceManager;

    [Fact]
    public async Task StartLoadsInstancesAndRegistersDefaultDatastore()
    {
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01" }));

        await TestHost.Until(() => host.Module.Instances.Any(i => i.InstanceName == "Alpha01"));
        var vds = TestHost.Field<IVirtualDirectoryService>(host.Module, "vds");
        // vds is a private field read by reflection; the default datastore is registered as a
        // virtual directory, and each instance gets one under its own name.
        Assert.Equal(Path.GetFullPath("instances"), vds.Directories["Datastore-DefaultDatastore"].FullName);
        Assert.True(vds.Directories.ContainsKey("Alpha01"));
        var app = (CompositeServerStatus)host.App;
        // Stopping and then starting the status object again checks that a second start still
        // reaches Ready.
        app.Stop();
        await app.Start();
        Assert.Equal(ApplicationState.Ready, app.State);
    }

    [Fact]
    public async Task TickPushesInstanceChangesAndRefreshesRepositoriesOncePerInterval()
    {
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01" }));
        await TestHost.Until(() => host.Module.Instances.Count == 1);
        var pushed = Pushes(host);

        // Renaming through the manager and then calling Tick by hand checks that Tick alone
        // detects the change and mirrors it into the module's list.
        Instances(host).Instances[0].FriendlyName = "Renamed";
        host.Module.Tick(host, EventArgs.Empty);
        Assert.Contains("instupdate", pushed);
        Assert.Equal("Renamed", host.Module.Instances[0].FriendlyName);

        // Adding an instance is expected to produce a refresh push.
        Instances(host).Instances.Add(new LocalAMPInstance { InstanceID = Guid.NewGuid(), InstanceName = "Beta01", Path = "instances/Beta01" });
        pushed.Clear();
        host.Module.Tick(host, EventArgs.Empty);
        Assert.Contains("refresh", pushed);

        // Once the first repository refresh task has ended, another Tick within the interval must
        // not start a second one; the 500 ms delay gives such a task time to appear.
        await TestHost.Until(() => host.Tasks.Tasks.Any(t => t.Name == "Updating remote sources" && t.EndTime.HasValue));
        host.Module.Tick(host, EventArgs.Empty);
        await Task.Delay(500);
        Assert.Single(host.Tasks.Tasks, t => t.Name == "Updating remote sources");
    }

    [Fact]
    public async Task SetConfigReachesLocalGroup()
    {
        using var host = await TestHost.StartAsync();
        var pushed = Pushes(host);

        // The setting key is the module, section and name joined by dots.
        Assert.True(host.SetConfig("ADSModule.Limits.CreateLocalInstances", "false").Status);

        Assert.False(((WebMethods)host.Methods).local.CanCreate);
        Assert.Contains("refreshGroup", pushed);
        // An unknown key is refused with a false status.
        Assert.False(host.SetConfig("ADSModule.Limits.NoSuchSetting", "1").Status);
    }

    [Fact]
    public async Task ConsoleKeepsNewestFortyEntries()
    {
        using var host = await TestHost.StartAsync();

        for (var i = 0; i < 45; i++)
            host.Log.Info($"console line {i}");

        var entries = host.GetConsoleEntries(null).ToList();
        Assert.Equal(40, entries.Count);
        Assert.Contains(entries, e => e.Contents == "console line 44");
        Assert.DoesNotContain(entries, e => e.Contents == "console line 4");
        var since = entries.Single(e => e.Contents == "console line 40").Timestamp;
        Assert.All(host.GetConsoleEntries(since), e => Assert.True(e.Timestamp > since));
    }

    [Fact]
    public async Task ScheduledTasksStartStopAndRestartInstancesByNameOrId()
    {
        var id = Guid.NewGuid();
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01", InstanceID = id }));
        var instance = Instances(host).Instances[0];

        // Lookup by name ignores case, so alpha01 matches Alpha01. StopInstance returns a bare
        // bool, and the other two return an ActionResult.
        Assert.True((await host.Call<ActionResult>("StartInstance", new { InstanceNameOrId = "alpha01" })).Status);
        Assert.True(instance.Running);
        Assert.True(await host.Call<bool>("StopInstance", new { InstanceNameOrId = id }));
        Assert.False(instance.Running);
        Assert.True((await host.Call<ActionResult>("RestartInstance", new { InstanceNameOrId = id })).Status);
        Assert.True(instance.Running);
        Assert.Equal("Instance not found", (await host.Call<ActionResult>("StartInstance", new { InstanceNameOrId = "Nobody" })).Reason);
        Assert.Equal("Instance not found", (await host.Call<ActionResult>("RestartInstance", new { InstanceNameOrId = "Nobody" })).Reason);
        Assert.False(await host.Call<bool>("StopInstance", new { InstanceNameOrId = "Nobody" }));
    }

    [Fact]
    public async Task MetricsPacketsUpdateTheirInstanceAndInvalidOnesAreDropped()
    {
        var id = Guid.NewGuid();
        var folder = Path.Combine(Path.GetTempPath(), "ads-tests", Guid.NewGuid().ToString("N"));
        int port;
        // A UDP socket bound to port 0 finds a free port and is then closed, so the host can bind
        // that port.
        using (var probe = new UdpClient(0))
            port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // The first host saves the metrics port into the folder's settings and is disposed; the
        // second host then starts on the same folder and reads the saved port.
        using (var first = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01", InstanceID = id }), folder: folder))
            Assert.True(first.SetConfig("ADSModule.Network.MetricsServerPort", port.ToString()).Status);
        using var host = await ModuleHost.StartAsync(folder, 8080);
        var pushed = Pushes(host);
        using var udp = new UdpClient();
        void Send(object packet) { var bytes = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(packet)); udp.Send(bytes, bytes.Length, "127.0.0.1", port); }
        object Packet(Guid instance, string state, int users) => new { InstanceID = instance, State = state, Metrics = new Dictionary<string, MetricInfo> { ["Active Users"] = new() { RawValue = users } } };

        // Packets are resent every 200 ms for up to 30 seconds, since UDP gives no delivery signal
        // and the listener may not be bound yet.
        await TestHost.Until(() =>
        {
            Send(Packet(id, "Ready", 3));
            Thread.Sleep(200);
            return pushed.Contains("metrics");
        }, 30);
        var instance = Instances(host).Instances[0];
        Assert.Equal(3, instance.Metrics["Active Users"].RawValue);
        Assert.Equal(ApplicationState.Ready, instance.AppState);

        pushed.Clear();
        // Neither of these packets is expected to change anything: no push follows and Active
        // Users stays 3.
        Send(Packet(Guid.Empty, "Ready", 5));
        Send(Packet(id, "Undiscovered", 6));
        await Task.Delay(500);
        Assert.Empty(pushed);
        Assert.Equal(3, instance.Metrics["Active Users"].RawValue);
    }

    [Fact]
    public async Task AutostartInstancesStartAfterBootAndRequestedStopsAreOnlyLogged()
    {
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(
            new { InstanceName = "Auto01", DaemonAutostart = true }, new { InstanceName = "Manual01" }));
        var instances = Instances(host).Instances;

        // Only Auto01 has DaemonAutostart, so only Auto01 starts after boot.
        await TestHost.Until(() => instances[0].Running);
        Assert.False(instances[1].Running);

        await instances[0].Stop();
        // A requested stop is logged with exit code 1 and StopRequested, and the short delay
        // checks that the instance is still not running afterwards.
        await TestHost.Until(() => ((CompositeServerStatus)host.App).GetEntriesSince().Any(e => e.Contents.Contains("Auto01 - exit code 1 (StopRequested)")));
        await Task.Delay(300);
        Assert.False(instances[0].Running);

        // With ADS.AutostartInstances false, the Boot instances task still runs and finishes, but
        // it leaves even an autostart instance stopped.
        using var off = await TestHost.StartAsync(new { ADS = new { AutostartInstances = false } }, TestHost.WithInstances(new { InstanceName = "Auto01", DaemonAutostart = true }));
        await off.Tasks.Tasks.Single(t => t.Name == "Boot instances").Finished;
        Assert.False(Instances(off).Instances[0].Running);
    }
}
