/*
 * Tests the controller side of remote targets. A class fixture starts a second host process with
 * one instance named Remote01, and all RemoteTests share it. Each test starts its own controller
 * host and attaches that target through WebMethods. It then drives polling by calling UpdateAll on
 * the controller's RemoteADSController. Assertions read back the remote's state, its mirrored
 * instances and tasks, the pushed messages, and the settings file written into the target's
 * folder. A second class injects raw websocket message text into RemoteTasksMonitor through
 * reflection and checks how tasks are mirrored and instance changes relayed.
 */
using System.Net;
using Host;
using InstanceManagerPlugin;
using Microsoft.AspNetCore.Http;
using ModuleShared;
using Newtonsoft.Json.Linq;

namespace ADSModule.Tests;

/// <summary>One target host process, with one instance, shared by the remote-target tests.</summary>
public sealed class TargetFixture : IDisposable
{
    /// <summary>
    /// GetAwaiter().GetResult() blocks fixture construction until StartAsync finishes, so every
    /// test starts with the target already set up; its single instance is named Remote01, and the
    /// tests look it up by that name.
    /// </summary>
    internal TargetProcess Target { get; } = TargetProcess.StartAsync(TestHost.WithInstances(new { InstanceName = "Remote01" })).GetAwaiter().GetResult();
    /// <summary>
    /// xUnit disposes a class fixture once, after the last test in RemoteTests, so the target
    /// process is shared by all of them.
    /// </summary>
    public void Dispose() => Target.Dispose();
}

/// <summary>Remote targets, with a second host program as the target (JOBS.md 34-43).</summary>
public class RemoteTests(TargetFixture fixture) : IClassFixture<TargetFixture>
{
    private readonly TargetProcess target = fixture.Target;

    /// <summary>
    /// Settings handed to TestHost.StartAsync; the pairing test shows that AttachADS is refused
    /// once the mode is switched to Standalone or NotSet, so Controller mode is what lets these
    /// hosts take targets.
    /// </summary>
    private static readonly object Controller = new { ADS = new { Mode = "Controller" } };

    /// <summary>
    /// Builds a bare request whose only set value is the caller's IP; the pairing test shows that a
    /// paired target's stored Host comes from this address, not from the host argument.
    /// </summary>
    private static HttpRequest From(string address)
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse(address);
        return context.Request;
    }

    /// <summary>
    /// Reaches the module's RemoteADSController by looking up a private field by name, so every
    /// test using this helper depends on that field name.
    /// </summary>
    private static RemoteADSController Remotes(ModuleHost host) => TestHost.Field<RemoteADSController>(host.Module, "rm");

    /// <summary>Attaches the target behind the licence check and polls it once, as Tick does.</summary>
    private async Task<RemoteADSInstance> Attach(ModuleHost host, int? port = null, Guid? id = null)
    {
        var targetId = id ?? target.Id;
        // The port defaults to the shared target's port and the id to its Id, so most tests attach
        // the fixture's process.
        Assert.True(((WebMethods)host.Methods).AttachADS("Target", false, "127.0.0.1", port ?? target.Port, targetId, From("127.0.0.1")).Status);
        // One poll of every attached remote, done here instead of waiting for the module's own
        // timer, so the remote's state is set when the caller asserts.
        await Remotes(host).UpdateAll();
        // Single throws if the attach added no remote with this id, or more than one.
        return Remotes(host).Remotes.Single(r => r.InstanceId == targetId);
    }

    [Fact]
    public async Task PairingAndAttachingAreLicencedAndFollowTheirRules()
    {
        using var host = await TestHost.StartAsync(Controller);
        var methods = (WebMethods)host.Methods;
        var pushed = new List<string>();
        host.Messages.Pushed += (_, p) => pushed.Add(p.Message);

        // Both calls go through host.Call and are refused with the licence reason, while the
        // direct WebMethods calls that follow succeed.
        Assert.StartsWith("This feature requires a licence", (await host.Call<ActionResult>("GetTargetPairingCode")).Reason);
        Assert.StartsWith("This feature requires a licence", (await host.Call<ActionResult>("AttachADS", new { Friendly = "x", Host = "127.0.0.1", Port = 1, InstanceID = Guid.NewGuid() })).Reason);

        // A code is six uppercase letters or digits, and asking again while its session is open is
        // refused.
        var code = methods.GetTargetPairingCode().Result;
        Assert.Matches("^[A-Z0-9]{6}$", code);
        Assert.StartsWith("Another pairing session is in progress.", methods.GetTargetPairingCode().Reason);
        // A wrong code is refused without ending the session, because the correct code still works
        // on the next call.
        Assert.StartsWith("The specified pairing code is invalid", methods.AttachADSWithPairingCode("WRONG1", "T", false, "localhost", 8081, Guid.NewGuid(), From("127.0.0.2")).Reason);
        var paired = Guid.NewGuid();
        Assert.True(methods.AttachADSWithPairingCode(code, "T", false, "localhost", 8081, paired, From("127.0.0.2")).Status);
        // A successful pairing pushes a remotePairStatus message to clients.
        Assert.Contains("remotePairStatus", pushed);
        Assert.Equal("127.0.0.2", Remotes(host).Remotes.Single(r => r.InstanceId == paired).Host);
        // Codes are single use: after one successful pairing the same code is rejected as invalid.
        Assert.StartsWith("The specified pairing code is invalid", methods.AttachADSWithPairingCode(code, "T", false, "localhost", 8081, Guid.NewGuid(), From("127.0.0.2")).Reason);
        // A duplicate InstanceID is refused even through plain AttachADS with a different host.
        Assert.Equal("A remote instance with the specified Instance ID already exists.", methods.AttachADS("T", false, "127.0.0.3", 8081, paired, From("127.0.0.2")).Reason);

        var expiring = methods.GetTargetPairingCode().Result;
        // Moves the private PairingCodeExpires field one second into the past, which expires the
        // open session without waiting.
        typeof(WebMethods).GetField("PairingCodeExpires", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(methods, DateTime.UtcNow.AddSeconds(-1));
        Assert.StartsWith("The current pairing code has expired.", methods.AttachADSWithPairingCode(expiring, "T", false, "localhost", 8081, Guid.NewGuid(), From("127.0.0.2")).Reason);
        // The expired session no longer blocks a new code from being issued.
        Assert.Matches("^[A-Z0-9]{6}$", methods.GetTargetPairingCode().Result);

        // The mode is changed at runtime through SetConfig; Standalone is refused with the full
        // message, and NotSet is checked by its opening words only.
        host.SetConfig("ADSModule.ADS.Mode", "Standalone");
        Assert.Equal("This ADS instance is configured in Standalone mode. Targets can only be added to Controllers or Hybrid ADS instances.", methods.AttachADS("T", false, "h", 1, Guid.NewGuid(), From("127.0.0.2")).Reason);
        host.SetConfig("ADSModule.ADS.Mode", "NotSet");
        Assert.StartsWith("This ADS instance has not yet been configured.", methods.AttachADS("T", false, "h", 1, Guid.NewGuid(), From("127.0.0.2")).Reason);
    }

    [Fact]
    public async Task PollingBringsTheTargetOnlineAndSetsItsSettings()
    {
        // These are the values the poll is expected to push into the target: the repository list
        // and the propagated auth server URL.
        using var host = await TestHost.StartAsync(new { ADS = new { Mode = "Controller", ConfigurationRepositories = new[] { "examples" } }, Defaults = new { PropagateAuthServer = true, DefaultAuthServerURL = "http://panel.example:8080/" } });
        // A second remote is attached on a port from TestHost.FreePort, so the poll in Attach
        // covers one more remote besides the shared target, and the assertions pick the target out
        // by its Id.
        Assert.True(((WebMethods)host.Methods).AttachADS("Amsterdam", false, "127.0.0.1", TestHost.FreePort(), Guid.NewGuid(), From("127.0.0.1")).Status);

        var remote = await Attach(host);

        Assert.Equal(RemoteInstanceState.Online, remote.State);
        // GetInstances returns one group per ADS instance; the target's group holds its single
        // instance, Remote01.
        var group = (await host.Call<IEnumerable<IADSInstance>>("GetInstances")).Single(g => g.InstanceId == target.Id);
        Assert.Equal("Remote01", Assert.Single(group.Instances).InstanceName);
        // The controller's settings land in the target's own ADSModule.json, so the file is read
        // to check what reached disk.
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(target.Folder, "ADSModule.json")));
        Assert.Equal("http://panel.example:8080/", (string)settings["Defaults"]!["DefaultAuthServerURL"]);
        Assert.Equal(["examples"], settings["ADS"]!["ConfigurationRepositories"]!.ToObject<string[]>());
        // After settings are pushed, the target is asked to refresh its config stores; this shows
        // in the target's console output.
        await TestHost.Until(() => target.Output.Contains("API call ADSModule/RefreshRemoteConfigStores"));

        // A later config change reaches the target again without another UpdateAll, so Until polls
        // the file until the new value appears.
        host.SetConfig("ADSModule.ADS.ConfigurationRepositories", "[\"examples2\"]");
        await TestHost.Until(() => File.ReadAllText(Path.Combine(target.Folder, "ADSModule.json")).Contains("examples2"));
    }

    [Fact]
    public async Task TargetTasksAndInstanceChangesReachTheController()
    {
        using var host = await TestHost.StartAsync(Controller);
        var pushed = new List<(string Message, string Permission)>();
        // The Pushed handler can run on other threads, so the list is locked both here and in the
        // Until predicate below.
        host.Messages.Pushed += (_, p) => { lock (pushed) pushed.Add((p.Message, p.Permission)); };
        var remote = await Attach(host);
        // Waits for the tasks websocket to connect before causing target events, so those events
        // are sent while the monitor is listening.
        await TestHost.Until(() => remote.TasksMonitor?.IsConnected == true);
        var instance = remote.Instances.Single();

        await target.Call("RequestDatastoreSizeCalculation", new { datastoreId = 1 });
        // The target's task appears on the controller with the prefix "(Remote on " plus the
        // friendly name given in Attach, then goes away once the task ends on the target.
        await TestHost.Until(() => host.Tasks.Tasks.Any(t => t.Name == "(Remote on Target) Calculating datastore size..."));
        await TestHost.Until(() => !host.Tasks.Tasks.Any(t => t.Name.StartsWith("(Remote on Target)")));

        await target.Call("StartInstance", new { InstanceNameOrId = "Remote01" });
        // A start on the target arrives as an instupdate push scoped to that instance's Manage
        // permission.
        await TestHost.Until(() => { lock (pushed) return pushed.Contains(("instupdate", $"Instances.{instance.InstanceID}.Manage")); });
        Assert.True(remote.Instances.Single().Running);
        // Stops Remote01 again so the shared instance is left stopped for the other tests in the
        // class.
        await target.Call("StopInstance", new { InstanceNameOrId = "Remote01" });
    }

    [Fact]
    public async Task RemoteInstancesAreReconfiguredAndManagedThroughTheTarget()
    {
        using var host = await TestHost.StartAsync(Controller);
        var remote = await Attach(host);
        await TestHost.Until(() => remote.TasksMonitor?.IsConnected == true);
        var id = remote.Instances.Single().InstanceID;

        // For a remote instance this call returns a RunningTask, and its Finished task is awaited
        // before the state is checked.
        var task = (RunningTask)await host.Call<ActionResult>("ApplyInstanceConfiguration", new { InstanceID = id, Args = new Dictionary<string, string> { ["GenericModule.App.Port"] = "7777" } });
        await task.Finished;

        Assert.Equal(TaskState.Completed, task.State);
        // The setting is written into the instance's kvp file in the target folder without its
        // module prefix: GenericModule.App.Port=7777 becomes App.Port=7777.
        Assert.Contains("App.Port=7777", File.ReadAllText(Path.Combine(target.Folder, "instances", "Remote01", "GenericModule.kvp")));
        Assert.False(string.IsNullOrEmpty((await host.Call<ActionResult<string>>("ManageInstance", new { InstanceId = id })).Result));
        // WaitForEnd on an id the monitor never saw returns null after the timeout.
        Assert.Null(await remote.TasksMonitor.WaitForEnd(Guid.NewGuid(), TimeSpan.FromMilliseconds(200)));
    }

    [Fact]
    public async Task LoginRefusalsAndFailedAnswersSetTheTargetsState()
    {
        // An HttpListener answers the controller's calls, so login results and error codes can be
        // chosen per request.
        using var fake = new HttpListener();
        var port = TestHost.FreePort();
        fake.Prefixes.Add($"http://127.0.0.1:{port}/");
        fake.Start();
        var accept = false;
        // Each request is answered in turn. Login returns a refusal or a success depending on
        // accept, which is read on every request. Any path ending in GetTargetInfo gets a 500.
        // Every other request gets 200 with a null body.
        _ = Task.Run(async () =>
        {
            while (fake.IsListening)
            {
                var context = await fake.GetContextAsync();
                var login = context.Request.Url!.AbsolutePath == "/API/Core/Login";
                context.Response.StatusCode = context.Request.Url.AbsolutePath.EndsWith("GetTargetInfo") ? 500 : 200;
                // A successful login reports a new random instanceId each time, not the id the
                // remote was attached with.
                var body = login ? (accept ? $"{{\"success\": true, \"sessionID\": \"s\", \"instanceId\": \"{Guid.NewGuid()}\"}}" : "{\"success\": false, \"resultReason\": \"Token refused\"}") : "null";
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        using var host = await TestHost.StartAsync(Controller);
        var id = Guid.NewGuid();

        var remote = await Attach(host, port, id);
        // A refused login sets AuthFailure and keeps the server's reason text.
        Assert.Equal((RemoteInstanceState.AuthFailure, "Token refused"), (remote.State, remote.StateReason));
        // Login now succeeds but GetTargetInfo answers 500, so the next poll marks the remote
        // Offline with the status code in its reason.
        accept = true;
        await Remotes(host).UpdateAll();
        Assert.Equal(RemoteInstanceState.Offline, remote.State);
        Assert.Contains("500", remote.StateReason);
        // The Disabled flag wins over polling: the next UpdateAll sets the Disabled state.
        remote.Disabled = true;
        await Remotes(host).UpdateAll();
        Assert.Equal(RemoteInstanceState.Disabled, remote.State);

        remote.Disabled = false;
        // UpdateTargetInfo points the remote at the real target's URL; no UpdateAll is called
        // after it, so Until waits for the remote to come online.
        Assert.True((await host.Call<ActionResult>("UpdateTargetInfo", new { Id = id, FriendlyName = "Moved", Url = $"http://127.0.0.1:{target.Port}", Description = "", Tags = new[] { "eu" } })).Status);
        await TestHost.Until(() => remote.State == RemoteInstanceState.Online);
        Assert.Equal("Remote01", remote.Instances.Single().InstanceName);
        // NeedsLogin is false only for true with Online; false with Online, or true with Offline,
        // both need a login.
        Assert.Equal((false, true, true), (RemoteADSController.NeedsLogin(true, RemoteInstanceState.Online), RemoteADSController.NeedsLogin(false, RemoteInstanceState.Online), RemoteADSController.NeedsLogin(true, RemoteInstanceState.Offline)));
        fake.Stop();
    }

    [Fact]
    public async Task DetachAndRefreshGroup()
    {
        using var host = await TestHost.StartAsync(Controller);
        var remote = await Attach(host);

        // RefreshGroup succeeds for an attached target. DetachTarget then removes it from
        // GetInstances even with ForceIncludeSelf, and clears RemoteIM on the old remote object.
        Assert.True((await host.Call<ActionResult>("RefreshGroup", new { GroupId = target.Id })).Status);
        Assert.True((await host.Call<ActionResult>("DetachTarget", new { Id = target.Id })).Status);
        Assert.DoesNotContain(await host.Call<IEnumerable<IADSInstance>>("GetInstances", new { ForceIncludeSelf = true }), g => g.InstanceId == target.Id);
        Assert.Null(remote.RemoteIM);
        // A second detach of the same id is refused because no target remains under it.
        Assert.Equal("No target has been registered with the given InstanceID", (await host.Call<ActionResult>("DetachTarget", new { Id = target.Id })).Reason);
    }

    [Fact]
    public async Task TargetInfoAndFitnessDescribeThisHost()
    {
        // The empty address entry is dropped, so GetTargetInfo reports only the one real address.
        using var host = await TestHost.StartAsync(new { Network = new { IPAddressList = new[] { "127.0.0.5", "" } } });

        var info = await host.Call<RemoteTargetInfo>("GetTargetInfo");
        Assert.Equal(["127.0.0.5"], info.IPAddressList);
        // The expected values describe the test machine: TotalCores equals the processor count,
        // the OS is Linux, and nothing deploys in containers.
        Assert.Equal((Environment.ProcessorCount, SupportedOS.Linux, false), (info.PlatformInfo.CPUInfo.TotalCores, info.PlatformInfo.OS, info.DeploysInContainers));
        Assert.Equal("Default Datastore", Assert.Single(info.Datastores).FriendlyName);
        // Through the API this host, started without ADS mode settings, gives a null fitness.
        Assert.Null(await host.Call<WebMethods.ProvisionFitness>("GetProvisionFitness"));

        // The defaults give a baseline fitness, so each assertion below changes one input and
        // compares the score with it.
        WebMethods.ProvisionFitness Fitness(int slots = 5, double cores = 2, long ram = 4096, double load = 0.5, bool available = true)
            => new() { Available = available, RemainingInstanceSlots = slots, CPUServiceRatio = cores, FreeRAMMB = ram, FreeDiskMB = 10240, LoadAvg = load };
        // An unavailable host, or one with zero free slots, scores 0; more slots, cores or RAM
        // raise the score, and a higher load average lowers it.
        Assert.Equal(0, Fitness(available: false).Score);
        Assert.Equal(0, Fitness(slots: 0).Score);
        Assert.True(Fitness(slots: 6).Score > Fitness().Score);
        Assert.True(Fitness(cores: 4).Score > Fitness().Score);
        Assert.True(Fitness(ram: 8192).Score > Fitness().Score);
        Assert.True(Fitness(load: 3).Score < Fitness().Score);
        // Score is the same after a round trip through JObject.
        Assert.Equal(Fitness().Score, JObject.FromObject(Fitness()).ToObject<WebMethods.ProvisionFitness>()!.Score);
    }
}

/// <summary>The websocket messages a remote target sends, as RemoteTasksMonitor handles them.</summary>
public class RemoteTasksMonitorTests
{
    [Fact]
    public async Task MessagesMirrorTasksAndRelayInstanceChanges()
    {
        // The same id serves as the monitor's group and as the remote's InstanceId.
        var group = Guid.NewGuid();
        var messages = new MessagePusher("ADSModule");
        var pushed = new List<(string Message, string Permission)>();
        messages.Pushed += (_, p) => pushed.Add((p.Message, p.Permission));
        var tasks = new RunningTasksManager(messages);
        var remote = new RemoteADSInstance { InstanceId = group, FriendlyName = "Target" };
        // updates counts calls of the update callback passed below; metrics keeps the last metrics
        // packet handed to the metrics callback.
        var (updates, metrics) = (0, (MetricsInfoPacket)null);
        using var monitor = new RemoteTasksMonitor(new AMPAPI.RemoteInstance(new Uri("http://127.0.0.1:9")), tasks, new Logger("test"), "Target", group, messages,
            _ => { updates++; return Task.CompletedTask; }, (_, e) => metrics = e.Data, remote);
        // Serializes a Source/Message/Parameters envelope with HostJson.Settings and invokes the
        // private ProcessMessage by reflection, so message handling runs without a socket. Source
        // defaults to ADSModule.
        void Send(string message, object parameters, string source = "ADSModule") =>
            typeof(RemoteTasksMonitor).GetMethod("ProcessMessage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(monitor, [Newtonsoft.Json.JsonConvert.SerializeObject(new { Source = source, Message = message, Parameters = parameters }, HostJson.Settings)]);
        var (taskId, instanceId) = (Guid.NewGuid(), Guid.NewGuid());

        // refreshTask and refreshtask both update one mirrored task, which keeps the remote Id,
        // gets the "(Remote on Target) " prefix and takes the later progress of 50. The
        // DontPropagate task is not mirrored.
        Send("refreshTask", new RunningTask { Id = taskId, Name = "Backup" });
        Send("refreshtask", new RunningTask { Id = taskId, Name = "Backup", ProgressPercent = 50 });
        Send("refreshtask", new RunningTask { Id = Guid.NewGuid(), Name = "Echo", DontPropagate = true });
        var mirrored = Assert.Single(tasks.Tasks);
        Assert.Equal(("(Remote on Target) Backup", 50, taskId), (mirrored.Name, mirrored.ProgressPercent, mirrored.Id));
        // removetask takes the id as a string; after it the mirrored task is gone and updates is
        // 1.
        Send("removetask", taskId.ToString());
        Assert.Empty(tasks.Tasks);
        Assert.Equal(1, updates);

        // Metrics from a source other than ADSModule are ignored; the same packet is then accepted
        // from ADSModule.
        Send("metrics", new MetricsInfoPacket { InstanceID = instanceId }, "Other");
        Assert.Null(metrics);
        Send("metrics", new MetricsInfoPacket { InstanceID = instanceId });
        Assert.Equal(instanceId, metrics.InstanceID);

        // instupdate adds or updates the instance in remote.Instances and pushes instupdate scoped
        // to that instance's Manage permission.
        Send("instupdate", new InstanceUpdateMessage(instanceId, new InstanceSummary { InstanceID = instanceId, Running = true }, group));
        Assert.True(Assert.Single(remote.Instances).Running);
        Assert.Contains(("instupdate", $"Instances.{instanceId}.Manage"), pushed);
        Send("instdelete", instanceId);
        // refreshGroup is pushed in lower case, scoped to the group's Manage permission; across
        // the three instance messages updates grows from 1 to 3.
        Send("refreshGroup", group);
        Assert.Contains(("instdelete", $"Instances.{instanceId}.Manage"), pushed);
        Assert.Contains(("refreshgroup", $"Instances.{group}.Manage"), pushed);
        Assert.Equal(3, updates);
        // For a task that is already removed, WaitForEnd gives null within the timeout.
        Assert.Null(await monitor.WaitForEnd(taskId, TimeSpan.FromSeconds(1)));

        var failedId = Guid.NewGuid();
        // A failed remote task is mirrored with its state and reason; the local copy keeps Failed,
        // a false Status and the reason after the remote removes it.
        Send("refreshtask", new RunningTask { Id = failedId, Name = "Updating remote sources", State = TaskState.Failed, Reason = "Failed to update owner/a:main." });
        var failed = tasks.Tasks.Single(t => t.Id == failedId);
        Send("removetask", failedId.ToString());
        Assert.Equal((TaskState.Failed, false, "Failed to update owner/a:main."), (failed.State, failed.Status, failed.Reason));
    }
}
