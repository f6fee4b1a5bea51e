/*
 * Tests drive the instance web methods of a started host and check both the results and the
 * instance records those calls change. StartWithAlpha seeds an instance with a fixed Guid and an
 * application endpoint, and can add more instance definitions after it. Instance fetches a record
 * by name so a test can change it directly between calls. Tests that depend on permissions set
 * AmpSession.Current to a LimitedSession and reset it to null at the end. Community pages are
 * rendered into an in-memory response so the status code and the HTML can both be checked.
 */
using Host;
using InstanceManagerPlugin;
using Microsoft.AspNetCore.Http;
using ModuleShared;
using ModuleShared.Authentication;
using Newtonsoft.Json.Linq;

namespace ADSModule.Tests;

/// <summary>The instance jobs (JOBS.md 16-27) and the rules they rest on.</summary>
public class InstanceTests
{
    /// <summary>
    /// The Guid is made once and shared by every test, so each test can look up its seeded Alpha01
    /// by this Id.
    /// </summary>
    private static readonly Guid Alpha = Guid.NewGuid();

    /// <summary>
    /// Alpha01 always comes first and the extra definitions follow it through the spread, so a test
    /// can add instances without losing Alpha01. The settings go to the host unchanged.
    /// </summary>
    private static Task<ModuleHost> StartWithAlpha(object settings = null, params object[] more)
        => TestHost.StartAsync(settings, TestHost.WithInstances([new { InstanceName = "Alpha01", InstanceID = Alpha, ApplicationEndpoints = new[] { new { Endpoint = "0.0.0.0:25565", Uri = "http://0.0.0.0:8081" } } }, .. more]));

    /// <summary>
    /// Single throws when no instance or more than one has the name. The cast throws if the record
    /// is not a LocalAMPInstance.
    /// </summary>
    private static LocalAMPInstance Instance(ModuleHost host, string name)
        => (LocalAMPInstance)((WebMethods)host.Methods).localInstanceManager.Instances.Single(i => i.InstanceName == name);

    /// <summary>A session that holds every permission but the ones named.</summary>
    private sealed class LimitedSession(params Enum[] denied) : IWebSession
    {
        public string Username => "user";
        public string SessionID => "limited";
        public Guid UserId => Guid.Empty;
        public string Source => "127.0.0.1";
        public bool HasPermission(Enum permission) => !denied.Contains(permission);
    }

    [Fact]
    public async Task InstanceListingsReportTheLocalGroupAndItsInstances()
    {
        using var host = await StartWithAlpha();
        // The test waits until the module holds exactly one instance before it queries the
        // listings.
        await TestHost.Until(() => host.Module.Instances.Count == 1);

        var group = Assert.Single(await host.Call<IEnumerable<IADSInstance>>("GetInstances"));
        Assert.Equal(Alpha, Assert.Single(group.Instances).InstanceID);
        // GetGroup returns the same object as the listing, not an equal copy.
        Assert.Same(group, await host.Call<IADSInstance>("GetGroup", new { GroupId = host.Info.InstanceId }));
        Assert.Equal("Alpha01", (await host.Call<InstanceSummary>("GetInstance", new { InstanceId = Alpha })).InstanceName);
        // An unknown Id gives null, not an error result.
        Assert.Null(await host.Call<InstanceSummary>("GetInstance", new { InstanceId = Guid.NewGuid() }));
        Assert.Equal(Alpha, Assert.Single(await host.Call<IEnumerable<InstanceSummary>>("GetLocalInstances")).InstanceID);
        await Instance(host, "Alpha01").Start();
        Assert.True(Assert.Single(await host.Call<IEnumerable<InstanceStatus>>("GetInstanceStatuses")).Running);
    }

    [Fact]
    public async Task ControllerListsItsLocalGroupOnlyWhenItHostsMoreThanItself()
    {
        // The host's own ADS instance is seeded. Its Id is set to the host's Id, and Reload lets
        // the module see that record as itself.
        using var host = await TestHost.StartAsync(new { ADS = new { Mode = "Controller" } }, folder => TestHost.WithInstances(new { InstanceName = "ADS01", Module = "ADS" })(folder));
        var self = Instance(host, "ADS01");
        self.InstanceID = host.Info.InstanceId;
        host.Module.Reload();

        // A controller that holds only itself lists no group unless ForceIncludeSelf is passed.
        Assert.Empty(await host.Call<IEnumerable<IADSInstance>>("GetInstances"));
        Assert.Single(await host.Call<IEnumerable<IADSInstance>>("GetInstances", new { ForceIncludeSelf = true }));
        ((WebMethods)host.Methods).localInstanceManager.Instances.Add(new LocalAMPInstance { InstanceID = Guid.NewGuid(), InstanceName = "Game01", Path = "instances/Game01" });
        host.Module.Reload();
        Assert.Single(await host.Call<IEnumerable<IADSInstance>>("GetInstances"));
    }

    [Fact]
    public async Task CreateLocalInstanceIsRefusedWithoutLicenceKeyAndCreatedInstancesAreTakenUp()
    {
        using var host = await TestHost.StartAsync();
        var pushes = new List<string>();
        // A lock guards the list, since the handler and the later Contains check both touch it.
        host.Messages.Pushed += (_, p) => { lock (pushes) pushes.Add(p.Message); };

        var refused = await host.Call<ActionResult>("CreateLocalInstance", new { Instance = new { Module = "Minecraft" } });
        // A licence failure leaves no instance behind in the instance manager.
        Assert.StartsWith("An AMP licence key must be specified in settings to create new instances.", refused.Reason);
        Assert.Empty(((WebMethods)host.Methods).localInstanceManager.Instances);

        // Behind the licence check: the clone modes' startup modes, and what the instance manager creates is taken up by the module.
        string StartupMode(PostCreateAppActions postCreate) => (string)typeof(WebMethods).GetMethod("GetStartupMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [postCreate]);
        Assert.Equal(("ExportAppAndCloneToNewInstance", "ExportAppAndCloneDoNotStart"), (StartupMode(PostCreateAppActions.ExportAndCloneStart), StartupMode(PostCreateAppActions.ExportAndCloneStopped)));
        // This call goes to the instance manager directly, past the licence check. The instance
        // has no name set, and it comes back named after its module with 01 appended.
        await ((WebMethods)host.Methods).localInstanceManager.CreateInstance(new LocalAMPInstance { InstanceID = Guid.NewGuid(), Module = "Minecraft" }, PostCreateAppActions.None);
        Assert.Equal("Minecraft01", Assert.Single(await host.Call<IEnumerable<InstanceSummary>>("GetLocalInstances")).InstanceName);
        Assert.Contains("refresh", pushes);
        // When the module takes up the new instance, it also adds a virtual directory under the
        // instance's name.
        Assert.True(TestHost.Field<FileManagerPlugin.IVirtualDirectoryService>(host.Module, "vds").Directories.ContainsKey("Minecraft01"));

        // With creation disabled, the config message comes back instead of the licence message, so
        // this setting is checked first.
        host.SetConfig("ADSModule.Limits.CreateLocalInstances", "false");
        Assert.Equal("This ADS instance is configured to not create instances.", (await host.Call<ActionResult>("CreateLocalInstance", new { Instance = new { Module = "Minecraft" } })).Reason);
    }

    [Fact]
    public async Task CreateInstanceFromSpecFindsTheApplicationThenCreatesLocally()
    {
        using var host = await TestHost.StartAsync();

        Assert.Equal("No application exists with this ID.", (await host.Call<ActionResult>("CreateInstanceFromSpec", new { SpecId = Guid.NewGuid(), TargetADSInstance = host.Info.InstanceId, FriendlyName = "x" })).Reason);
        var minecraft = (await host.Call<IEnumerable<ApplicationSpec>>("GetSupportedApplications")).Single(a => a.ModuleName == "Minecraft");
        // A known spec with the host's own Id as target reaches local creation and stops at the
        // licence check. The next line uses an unknown target instead, and that gives No such
        // target.
        var reached = await host.Call<ActionResult>("CreateInstanceFromSpec", new { SpecId = minecraft.Id, TargetADSInstance = host.Info.InstanceId, FriendlyName = "My Server" });
        Assert.StartsWith("An AMP licence key must be specified", reached.Reason);
        Assert.StartsWith("No such target", (await host.Call<ActionResult>("CreateInstanceFromSpec", new { SpecId = minecraft.Id, TargetADSInstance = Guid.NewGuid(), FriendlyName = "x" })).Reason);
    }

    [Fact]
    public async Task ReconfigureInstanceStoresGivenValuesAndLeavesNullOnes()
    {
        using var host = await StartWithAlpha();
        var alpha = Instance(host, "Alpha01");
        alpha.WelcomeMessage = "Hello";

        // Only the values passed are written. StartOnBoot sets DaemonAutostart, and WelcomeMessage
        // is not passed, so it keeps Hello. The change is saved to Instances.json.
        var task = await host.Call<RunningTask>("ReconfigureInstance", new { InstanceId = Alpha.ToString(), FriendlyName = "Renamed", StartOnBoot = true, Suspended = true });

        Assert.Equal(TaskState.Completed, task.State);
        Assert.Equal(("Renamed", true, true, "Hello"), (alpha.FriendlyName, alpha.DaemonAutostart, alpha.Suspended, alpha.WelcomeMessage));
        Assert.Contains("Renamed", File.ReadAllText(Path.GetFullPath("instances/Instances.json")));
        // InstanceId is a string that may hold an Id or a name; the mount-bind call below passes
        // the name Alpha01.
        Assert.Equal("No such instance with this name", (await host.Call<ActionResult>("ReconfigureInstance", new { InstanceId = "Nobody" })).Reason);
        // Binds are compared after {{InstanceName}} is expanded. The first key becomes
        // /srv/Alpha01, the same as the second key, so the call is refused.
        var binds = new Dictionary<string, string> { ["/srv/{{InstanceName}}"] = "/a", ["/srv/Alpha01"] = "/b" };
        Assert.StartsWith("More than one mount bind resolves to the host path /srv/Alpha01.", (await host.Call<ActionResult>("ReconfigureInstance", new { InstanceId = "Alpha01", CustomMountBindings = binds })).Reason);
    }

    [Fact]
    public async Task AppliedConfigurationIsReadBackAsLiveSettings()
    {
        using var host = await StartWithAlpha();
        // The applied args hold only Port, so the live settings show the new port 25565 while Name
        // is still read from the deployment args.
        Instance(host, "Alpha01").DeploymentArgs = new() { ["GenericModule.App.Port"] = "1000", ["GenericModule.App.Name"] = "From args" };

        var task = await host.Call<RunningTask>("ApplyInstanceConfiguration", new { InstanceID = Alpha, Args = new Dictionary<string, string> { ["GenericModule.App.Port"] = "25565" } });
        await task.Finished;

        Assert.Equal(TaskState.Completed, task.State);
        var live = await host.Call<Dictionary<string, string>>("GetInstanceLiveSettings", new { instanceId = Alpha });
        Assert.Equal(("25565", "From args"), (live["GenericModule.App.Port"], live["GenericModule.App.Name"]));
        Assert.Equal("No such instance with this Id", (await host.Call<ActionResult>("ApplyInstanceConfiguration", new { InstanceID = Guid.NewGuid() })).Reason);
    }

    [Fact]
    public async Task LiveSettingsMergeKvpFilesOverDeploymentArgs()
    {
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Mc01", Module = "Minecraft", Plugins = new[] { "Extra" } }));
        var mc = Instance(host, "Mc01");
        mc.DeploymentArgs = new() { ["minecraftmodule.game.mode"] = "creative", ["Other.Key"] = "kept" };
        // The module's kvp file gives each key a module prefix. The value is everything after the
        // first =, spaces kept, so the line Game.Mode = survival=hard gives " survival=hard". The
        // comment line, the line with no =, and the empty key are all skipped. The file's key
        // replaces the lower-case deployment arg of the same name instead of sitting beside it,
        // which leaves 3 entries.
        File.WriteAllLines(Path.Combine(mc.Path, "MinecraftModule.kvp"), ["# comment", "Game.Mode = survival=hard", "no separator", "=empty key"]);
        // Plugin files give their keys the plugin's name as a prefix, so Setting becomes
        // Extra.Setting.
        File.WriteAllLines(Path.Combine(mc.Path, "Extra.kvp"), ["Setting=1"]);

        var live = await host.Call<Dictionary<string, string>>("GetInstanceLiveSettings", new { instanceId = mc.InstanceID });

        Assert.Equal(" survival=hard", live["MinecraftModule.Game.Mode"]);
        Assert.Equal(("kept", "1"), (live["Other.Key"], live["Extra.Setting"]));
        Assert.Equal(3, live.Count);
        // An unknown instance gives an empty dictionary, not an error.
        Assert.Empty(await host.Call<Dictionary<string, string>>("GetInstanceLiveSettings", new { instanceId = Guid.NewGuid() }));
    }

    [Fact]
    public async Task NetworkInfoStoresMappingsAndRefusesPrivilegedPorts()
    {
        using var host = await StartWithAlpha();

        // 1024 is stored. 1023 and 70000 are refused with the port in the message.
        Assert.True((await host.Call<ActionResult>("SetInstanceNetworkInfo", new { InstanceId = Alpha, PortMappings = new Dictionary<string, int> { ["Game"] = 1024 } })).Status);
        var usage = Assert.Single(await host.Call<IEnumerable<PortUsage>>("GetInstanceNetworkInfo", new { InstanceName = "Alpha01" }));
        Assert.Equal(("Game", 1024), (usage.Name, usage.Port));
        Assert.Equal("1023 is not a valid port number.", (await host.Call<ActionResult>("SetInstanceNetworkInfo", new { InstanceId = Alpha, PortMappings = new Dictionary<string, int> { ["Web"] = 1023 } })).Reason);
        Assert.Equal("70000 is not a valid port number.", (await host.Call<ActionResult>("SetInstanceNetworkInfo", new { InstanceId = Alpha, PortMappings = new Dictionary<string, int> { ["Web"] = 70000 } })).Reason);
        Assert.Equal("No such instance", (await host.Call<ActionResult>("SetInstanceNetworkInfo", new { InstanceId = Guid.NewGuid(), PortMappings = new Dictionary<string, int>() })).Reason);
        // An unknown instance name gives an empty list, not an error.
        Assert.Empty(await host.Call<IEnumerable<PortUsage>>("GetInstanceNetworkInfo", new { InstanceName = "Nobody" }));
    }

    [Fact]
    public async Task FirewallRulesAndEndpointsOfKnownAndUnknownInstances()
    {
        using var host = await StartWithAlpha();

        // With Range 1 and Open true, one rule is stored as text: port/protocol, then the
        // description.
        Assert.True((await host.Call<ActionResult>("ModifyCustomFirewallRule", new { instanceId = Alpha, PortNumber = 27015, Range = 1, Protocol = "UDP", Description = "Query", Open = true })).Status);
        Assert.Equal(["27015/UDP Query"], Instance(host, "Alpha01").FirewallRules);
        Assert.Equal("No such instance with this id", (await host.Call<ActionResult>("ModifyCustomFirewallRule", new { instanceId = Guid.NewGuid(), PortNumber = 1 })).Reason);
        Assert.Equal("0.0.0.0:25565", Assert.Single(await host.Call<IEnumerable<EndpointInfo>>("GetApplicationEndpoints", new { instanceId = Alpha })).Endpoint);
        Assert.Empty(await host.Call<IEnumerable<EndpointInfo>>("GetApplicationEndpoints", new { instanceId = Guid.NewGuid() }));
    }

    [Fact]
    public async Task ReactivationNeedsAGuidKeyAndRestartsARunningInstance()
    {
        using var host = await StartWithAlpha();
        var alpha = Instance(host, "Alpha01");
        await alpha.Start();

        // The bulk call is refused because the stored licence key is not Guid-shaped. The
        // single-instance call still runs and succeeds.
        Assert.Equal("The supplied licence key was not in the correct format.", (await host.Call<RunningTask>("ReactivateLocalInstances")).Reason);
        var task = await host.Call<RunningTask>("ReactivateInstance", new { instanceId = Alpha });
        await task.Finished;

        Assert.Equal(TaskState.Successful, task.State);
        Assert.True(alpha.Running);
        // After reactivation ProvisionLicence is empty and the running instance has been
        // restarted. The started message therefore appears twice: once from the test's Start and
        // once from the restart.
        Assert.Equal("", alpha.ProvisionLicence);
        Assert.Equal(2, ((CompositeServerStatus)host.App).GetEntriesSince().Count(e => e.Contents == "Instance Alpha01 started"));
        Assert.Equal("No such instance with this id", (await host.Call<RunningTask>("ReactivateInstance", new { instanceId = Guid.NewGuid() })).Reason);
    }

    [Fact]
    public async Task ManageInstanceGivesATokenOnlyForARunningCompatibleInstance()
    {
        using var host = await StartWithAlpha(null, new { InstanceName = "Old01", AMPVersion = "2.4.0.0" }, new { InstanceName = "Min01", AMPVersion = "2.5.0.0" }, new { InstanceName = "New01", AMPVersion = "2.7.0.0" });
        // Each call looks the instance up by name, so the helper uses whatever state the instance
        // holds at that moment.
        async Task<ActionResult<string>> Manage(string name) => await host.Call<ActionResult<string>>("ManageInstance", new { InstanceId = Instance(host, name).InstanceID });

        Assert.Equal("The specified instance is not running", (await Manage("Alpha01")).Reason);
        foreach (var name in new[] { "Alpha01", "Old01", "Min01", "New01" })
            await Instance(host, name).Start();
        Assert.False(string.IsNullOrEmpty((await Manage("Alpha01")).Result));
        Assert.False(string.IsNullOrEmpty((await Manage("Min01")).Result));
        Assert.Equal("This instance is running an older version of AMP, it must be upgraded to v2.5.0.0 or newer.", (await Manage("Old01")).Reason);
        Assert.StartsWith("This instance is running a newer version of AMP than this ADS instance. This instance is version 2.7.0.0 but this ADS instance is version 2.6.0.0.", (await Manage("New01")).Reason);

        Instance(host, "Alpha01").Suspended = true;
        Instance(host, "Alpha01").SuspendReason = "Unpaid";
        // With only ManageSuspendedInstances denied, the suspended instance is refused and its
        // SuspendReason is the whole message.
        AmpSession.Current = new LimitedSession(WebMethods.InstanceManagementPermissions.ManageSuspendedInstances);
        Assert.Equal("Unpaid", (await Manage("Alpha01")).Reason);
        // With Manage denied, the permission message comes back instead of the suspend reason.
        AmpSession.Current = new LimitedSession(WebMethods.InstancePermissions.Manage);
        Assert.Equal("You do not have permission to manage this instance", (await Manage("Alpha01")).Reason);
        // Clearing the session keeps the limited permissions out of later calls.
        AmpSession.Current = null;
    }

    /// <summary>
    /// A fresh context with a MemoryStream body captures the page. Its bytes are decoded as UTF-8
    /// and returned with the status code.
    /// </summary>
    private static async Task<(int Status, string Html)> Community(ModuleHost host, string serverId)
    {
        var context = new DefaultHttpContext();
        context.Response.Body = new MemoryStream();
        await host.CallAsync("CommunityPage", JObject.FromObject(new { serverId }), context);
        return (context.Response.StatusCode, System.Text.Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
    }

    [Fact]
    public async Task CommunityPageFillsTheTemplateForAnInstance()
    {
        using var host = await StartWithAlpha();
        var alpha = Instance(host, "Alpha01");
        // The angle brackets let the page check that the friendly name is HTML-escaped.
        alpha.FriendlyName = "Fun <Server>";
        alpha.DisplayImageSource = "steam:440";
        await alpha.Start();

        var (status, html) = await Community(host, "Alpha01");

        Assert.Equal(200, status);
        Assert.Contains("<h1>Fun &lt;Server&gt;</h1>", html);
        Assert.Contains("color: #159922;", html);
        Assert.Contains("steam/apps/440/header.jpg", html);
        Assert.Contains("<code>example.org:25565</code>", html);
        // Once every "{ " as in CSS blocks is removed, no { may be left, so every template
        // placeholder was filled.
        Assert.DoesNotContain("{", html.Replace("{ ", ""));
        alpha.FriendlyName = "Changed";
        // Renaming after the first render leaves the HTML unchanged, so a second request returns
        // the earlier rendering.
        Assert.Equal(html, (await Community(host, "Alpha01")).Html);
        Assert.Equal(404, (await Community(host, "Nobody")).Status);
        host.SetConfig("ADSModule.Community.EnableCommunityPages", "false");
        // With pages disabled, even the instance's real Id gives 404.
        Assert.Equal(404, (await Community(host, alpha.InstanceID.ToString())).Status);
    }

    [Fact]
    public async Task CommunityPageColoursAndImagesFollowTheInstance()
    {
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(
            new { InstanceName = "Url01", DisplayImageSource = "url:https://img.example/a.png" },
            new { InstanceName = "Internal01", DisplayImageSource = "internal:MinecraftJava" },
            new { InstanceName = "Plain01", DisplayImageSource = "nocolon", ApplicationEndpoints = new[] { new { Endpoint = "0.0.0.0:25565" } } }));
        await Instance(host, "Internal01").Start();
        // The instance is started and then its state is set to Starting, which the page shows in
        // its own colour and as pending.
        Instance(host, "Internal01").AppState = ApplicationState.Starting;

        var url = (await Community(host, "Url01")).Html;
        var starting = (await Community(host, "Internal01")).Html;
        var plain = (await Community(host, "Plain01")).Html;

        Assert.Contains("color: #B70000;", url);
        Assert.Contains("src=\"https://img.example/a.png\"", url);
        Assert.Contains("color: #C14D00;", starting);
        Assert.Contains("url(/Plugins/ADSModule/Images/MinecraftJava.jpg)", starting);
        Assert.Contains(">pending<", starting);
        // A source with no colon gives an empty image src and a background with no image. The
        // endpoint still shows on the page.
        Assert.Contains("src=\"\"", plain);
        Assert.Contains("#222 none center", plain);
        Assert.Contains("<code>example.org:25565</code>", plain);
    }
}
