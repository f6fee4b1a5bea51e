/*
 * Tests drive template deployment through the host's web-method calls and assert the exact results
 * and reason strings. DeployADSTemplate picks a target by fitness, and DeployTemplate works
 * against a second host process supplied by TargetFixture. The controller's port-lease bookkeeping
 * is also checked directly. MakeTemplate stores a template and returns a saved copy for the tests
 * to edit further. Target adds an online remote record whose fitness the test sets by hand, so the
 * remote never has to report it. Some checks get past the licence gate by calling the template
 * manager or the controller directly, not the web methods.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Host;
using InstanceManagerPlugin;
using ModuleShared;
using ModuleShared.Network.HTTP;
using Newtonsoft.Json.Linq;
using Fitness = ADSModule.WebMethods.ProvisionFitness;

namespace ADSModule.Tests;

/// <summary>Template deployment to the best target: DeployADSTemplate (JOBS.md 33).</summary>
public class DeployADSTemplateTests
{
    /// <summary>
    /// The template is created by name and then found again by that name with Single, so a second
    /// template named Game in the same host would throw. Module and CallbackURL are set on the
    /// fetched copy and saved through UpdateDeploymentTemplate. That same copy is returned, and
    /// later tests change it and save it again.
    /// </summary>
    internal static async Task<DeploymentTemplate> MakeTemplate(ModuleHost host, string module = "Minecraft", string callback = null)
    {
        await host.Call<ActionResult>("CreateDeploymentTemplate", new { Name = "Game" });
        var template = (await host.Call<IEnumerable<DeploymentTemplate>>("GetDeploymentTemplates")).Single(t => t.Name == "Game");
        (template.Module, template.CallbackURL) = (module, callback);
        await host.Call<ActionResult>("UpdateDeploymentTemplate", new { templateToUpdate = template });
        return template;
    }

    /// <summary>A target record without a connection, Online, with a fitness set by the test.</summary>
    private static RemoteADSInstance Target(ModuleHost host, string name, int slots)
    {
        // Each call adds a remote entry on a fresh free port and then finds it by its new Guid.
        // State and fitness are set here by the test, and CPUServiceRatio is 1 for every target,
        // so choosing between targets made this way depends only on the slot count passed in.
        var remotes = TestHost.Field<RemoteADSController>(host.Module, "rm");
        var id = Guid.NewGuid();
        remotes.Add(id, name, "127.0.0.1", TestHost.FreePort(), false);
        var target = remotes.Remotes.Single(r => r.InstanceId == id);
        (target.State, target.Fitness) = (RemoteInstanceState.Online, new Fitness { Available = true, RemainingInstanceSlots = slots, CPUServiceRatio = 1 });
        return target;
    }

    [Fact]
    public async Task DeploysToTheFittestTargetCountsAndSendsTheSignedCallback()
    {
        // The listener is started before the deployment runs, so the callback request always has
        // an endpoint to reach.
        using var listener = new HttpListener();
        var port = TestHost.FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Only the first request is captured. The response is closed before the headers and body
        // are returned, and the task is awaited later with a ten-second limit, so a missing
        // callback fails the test instead of hanging it.
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.Close();
            return (context.Request.Headers, body);
        });
        // Unlike the host in the refusal test, this one runs with DevelopmentMode on, and here a
        // Secret sent to a plain-HTTP callback is accepted.
        using var host = await TestHost.StartAsync(new { Defaults = new { MatchVersion = true }, ADS = new { DevelopmentMode = true } });
        var template = await MakeTemplate(host, callback: $"http://127.0.0.1:{port}/deployed");
        // Weak has 1 slot and Strong has 9. With equal CPU ratios the deployment lands on Strong,
        // as the task name and the TargetId in the callback confirm.
        Target(host, "Weak", 1);
        var strong = Target(host, "Strong", 9);

        // The Secret must come back unchanged in the callback payload, together with the new
        // instance's Id and the chosen target's Id.
        var task = await host.Call<RunningTask>("DeployADSTemplate", new { Secret = "s3cret", FriendlyName = "My Game", TemplateID = template.Id });
        await task.Finished;

        Assert.Equal(TaskState.Completed, task.State);
        var instance = Assert.Single(((WebMethods)host.Methods).localInstanceManager.Instances);
        Assert.Equal(("My Game", "Minecraft"), (instance.FriendlyName, instance.Module));
        Assert.Contains(host.Tasks.Tasks, t => t.Name == "Deploying Game to Strong" && t.State == TaskState.Completed);
        // One completed deployment raises the TemplateDeployments counter in config from 0 to 1.
        Assert.Equal(1, host.Module.config.ADS.TemplateDeployments);
        var (headers, body) = await received.WaitAsync(TimeSpan.FromSeconds(10));
        var payload = JObject.Parse(body);
        Assert.Equal(("s3cret", instance.InstanceID.ToString(), strong.InstanceId.ToString()), ((string)payload["Secret"], (string)payload["Info"]!["InstanceId"], (string)payload["Info"]!["TargetId"]));
        // The signature is rebuilt from the timestamp header, the nonce header and the raw body
        // joined with dots. It is hashed with HMAC-SHA256 under HTTPCommon.SigningKey and must
        // equal the signature header as lowercase hex.
        var signed = $"{headers[HTTPCommon.HEADER_TIMESTAMP]}.{headers[HTTPCommon.HEADER_NONCE]}.{body}";
        Assert.Equal(Convert.ToHexString(HMACSHA256.HashData(HTTPCommon.SigningKey, Encoding.UTF8.GetBytes(signed))).ToLowerInvariant(), headers[HTTPCommon.HEADER_SIGNATURE]);

        // Behind the licence check: a minimum version does not refuse a target that lists no ADS instance.
        var generic = new DeploymentTemplate { Name = "Generic", Module = "GenericModule", SettingMappings = new() { ["GenericModule.Meta.MinAMPVersion"] = "2.5.0" } };
        // DeployTemplate is called on the template manager with a template that was never stored.
        // Strong is the target, and no ADS instance is listed on it. The Reason is passed to the
        // assertion so a failure shows why.
        var deployed = await ((WebMethods)host.Methods).templateManager.DeployTemplate(generic, strong, PostCreate: PostCreateAppActions.UpdateOnly);
        Assert.True(deployed.Status, deployed.Reason);
        // The update-only and install-only actions write a startup mode that leaves the app stopped.
        Assert.Equal("Update_Stop", deployed.Result.DeploymentArgs["Core.AMP.AppStartupMode"]);
        // The same template and target with InstallOnly give a different startup mode, so the mode
        // follows the post-create action alone.
        deployed = await ((WebMethods)host.Methods).templateManager.DeployTemplate(generic, strong, PostCreate: PostCreateAppActions.InstallOnly);
        Assert.Equal("Install_OR_Update_AND_Stop", deployed.Result.DeploymentArgs["Core.AMP.AppStartupMode"]);
    }

    [Fact]
    public async Task DeploymentsAreRefusedWithTheirReasons()
    {
        using var host = await TestHost.StartAsync();
        var template = await MakeTemplate(host);
        // Deploy returns the RunningTask, so each refusal is read from its Reason without waiting
        // for any work.
        Task<RunningTask> Deploy(object args) => host.Call<RunningTask>("DeployADSTemplate", args);

        // With no remotes added, the only candidate is the local instances. The reason lists the
        // required tags, shown as none, and then each candidate with its own refusal on a separate
        // line.
        var none = await Deploy(new { TemplateID = template.Id });
        Assert.Equal("No viable deployment target could be found.\nRequired tags: none\nLocal Instances: The target reported no provision fitness.", none.Reason);
        Assert.Equal("No such template with Id 99", (await Deploy(new { TemplateID = 99 })).Reason);
        Assert.Equal("Deploying templates with auto-generated users requires the Commercial Usage licence feature.", (await Deploy(new { TemplateID = template.Id, NewUsername = "fresh" })).Reason);
        // The secret goes to the template's own callback URL, which must be HTTPS.
        template.CallbackURL = "http://127.0.0.1/callback";
        await host.Call<ActionResult>("UpdateDeploymentTemplate", new { templateToUpdate = template });
        Assert.Equal("Security Failure - Template callback URL isn't HTTPS", (await Deploy(new { TemplateID = template.Id, Secret = "s" })).Reason);
        // The template still has the plain-HTTP callback, but no Secret is passed this time. That
        // is why the HTTPS check does not fire and the missing-module check is reached.
        template.Module = null;
        await host.Call<ActionResult>("UpdateDeploymentTemplate", new { templateToUpdate = template });
        Assert.Equal("Template has no module or base template specified.", (await Deploy(new { TemplateID = template.Id })).Reason);
    }

    [Fact]
    public void TargetsAreViableOnlyWhenTheyCanTakeTheDeployment()
    {
        var platform = new RemotePlatformInfo { OS = SupportedOS.Linux };
        // Reason builds a fresh target that passes every check: online, able to create, tagged eu,
        // on Linux, available with one slot. It applies the one change the caller gives and
        // returns the viability reason, or null when the target is viable. When docker is given,
        // it is passed as the $$UseDocker setting.
        string Reason(Action<LocalADSInstance> change, List<string> tags = null, string docker = null)
        {
            var target = new LocalADSInstance { State = RemoteInstanceState.Online, CanCreate = true, Tags = ["eu"], Platform = platform, Fitness = new Fitness { Available = true, RemainingInstanceSlots = 1 } };
            change(target);
            return ADSUtils.IsViableUnManagedDeployTarget(target, "GenericModule", SupportedOS.Linux, tags ?? [], docker == null ? [] : new() { ["$$UseDocker"] = docker });
        }

        // Tag matching ignores case, so the required EU matches the target's eu.
        Assert.Null(Reason(_ => { }, ["EU"]));
        Assert.Equal("The target is disabled.", Reason(t => t.Disabled = true));
        Assert.Equal("The target is Offline.", Reason(t => t.State = RemoteInstanceState.Offline));
        Assert.Equal("The target does not create instances.", Reason(t => t.CanCreate = false));
        // The message names the first required tag the target lacks: eu matches, so us is
        // reported.
        Assert.Equal("The target does not have the tag us.", Reason(_ => { }, ["eu", "us"]));
        Assert.Equal("The target's platform (Windows) does not run GenericModule (Linux).", Reason(t => t.Platform = new RemotePlatformInfo { OS = SupportedOS.Windows }));
        Assert.Equal("The target reported no provision fitness.", Reason(t => t.Fitness = null));
        // Zero remaining slots and Available false both give the same slot message.
        Assert.Equal("The target has no instance slots left.", Reason(t => t.Fitness.RemainingInstanceSlots = 0));
        Assert.Equal("The target has no instance slots left.", Reason(t => t.Fitness.Available = false));
        // A request for containers is refused only while CreatesInContainers is false. The next
        // line sets it and the target becomes viable.
        Assert.Equal("Containers were asked for, but the target does not create instances in containers.", Reason(_ => { }, docker: "true"));
        Assert.Null(Reason(t => t.CreatesInContainers = true, docker: "true"));
    }
}

/// <summary>Template deployment with a port lease: DeployTemplate (JOBS.md 32), to a second host.</summary>
public class DeployTemplateTests(TargetFixture fixture) : IClassFixture<TargetFixture>
{
    /// <summary>
    /// The second host process is shared by every test in this class through the fixture. Its Id
    /// and Port are what Attach registers.
    /// </summary>
    private readonly TargetProcess target = fixture.Target;

    /// <summary>
    /// The lease list is read from the module's remote controller. Tests expect it to be empty
    /// after a failed deployment, which shows the lease was released.
    /// </summary>
    private static List<RemoteADSController.PortLease> Leases(ModuleHost host)
        => TestHost.Field<List<RemoteADSController.PortLease>>(TestHost.Field<RemoteADSController>(host.Module, "rm"), "PortLeases");

    /// <summary>
    /// UpdateAll runs after the target is added, so the record holds what the target reported
    /// before a test reads it. Single assumes this host has no other remote.
    /// </summary>
    private async Task<RemoteADSInstance> Attach(ModuleHost host)
    {
        var remotes = TestHost.Field<RemoteADSController>(host.Module, "rm");
        remotes.Add(target.Id, "Target", "127.0.0.1", target.Port, false);
        await remotes.UpdateAll();
        return remotes.Remotes.Single();
    }

    [Fact]
    public async Task WithoutFitnessNoTemplateSourceIsFoundAndTheLeaseIsReleased()
    {
        using var host = await TestHost.StartAsync();
        var template = await DeployADSTemplateTests.MakeTemplate(host);
        await Attach(host);

        // The refused call carries a username and password. The later asserts show that no user is
        // left in Auth and that no lease remains.
        var refused = await host.Call<RunningTask>("DeployTemplate", new { TemplateID = template.Id, NewUsername = "player1", NewPassword = "pw1" });

        // DeployTemplate words its refusal on one line, with the candidate named Target.
        // DeployADSTemplate words it differently.
        Assert.Equal("No viable deployment target could be found. Target: The target reported no provision fitness.", refused.Reason);
        Assert.False(host.Auth.Users.ContainsKey("player1"));
        // The faulted task is named Selecting Template Source, so the refusal happens while a
        // source is being chosen.
        Assert.Contains(host.Tasks.Tasks, t => t.Name == "Selecting Template Source" && t.State == TaskState.Faulted);
        Assert.Empty(Leases(host));
        Assert.Equal("No such template with Id 99", (await host.Call<RunningTask>("DeployTemplate", new { TemplateID = 99 })).Reason);
        // Here the callback URL comes from the TemplateCallbackURL setting, not from the template.
        // The HTTPS check still refuses once a Secret is passed.
        host.SetConfig("ADSModule.ADS.TemplateCallbackURL", "http://127.0.0.1/callback");
        Assert.Equal("Security Failure - Template callback URL isn't HTTPS", (await host.Call<RunningTask>("DeployTemplate", new { TemplateID = template.Id, Secret = "s" })).Reason);
    }

    [Fact]
    public async Task TheTargetsLicenceKeyCheckEndsTheDeploymentAndUndoesItsUserAndLease()
    {
        using var host = await TestHost.StartAsync();
        var template = await DeployADSTemplateTests.MakeTemplate(host);
        var remote = await Attach(host);
        // Setting fitness after Attach makes the target viable. The deployment then reaches the
        // target's licence-key check, which faults the task, and the user and lease made for it
        // are removed.
        remote.Fitness = new Fitness { Available = true, RemainingInstanceSlots = 3 };

        var task = await host.Call<RunningTask>("DeployTemplate", new { TemplateID = template.Id, NewUsername = "player", NewPassword = "pw" });

        Assert.Equal(TaskState.Faulted, task.State);
        Assert.StartsWith("An AMP licence key must be specified", task.Reason);
        Assert.Empty(Leases(host));
        Assert.False(host.Auth.Users.ContainsKey("player"));
    }

    [Fact]
    public async Task LeasesTakeTheLowestFreePortAndTieToTargetsAndInstances()
    {
        // The inclusion range 30000:30002 gives three ports, and each new lease takes the lowest
        // free one.
        using var host = await TestHost.StartAsync(new { Network = new { AppPortInclusions = new[] { "30000:30002" } } });
        var remotes = TestHost.Field<RemoteADSController>(host.Module, "rm");
        var (targetId, instanceId) = (Guid.NewGuid(), Guid.NewGuid());
        var entry = new RemoteADSController.RemoteInstanceEntry { RemoteInstance = new AMPAPI.RemoteInstance(new Uri("http://127.0.0.1:1")) };
        // TargetId is set through reflection, so the entry points at targetId without a connection
        // to any remote.
        typeof(AMPAPI.RemoteInstance).GetProperty("TargetId")!.SetValue(entry.RemoteInstance, targetId);

        var first = remotes.GetPortLease(new RemotePortRange());
        var second = remotes.GetPortLease(new RemotePortRange());
        Assert.Equal((30000, 30001), (first.LeaseData.Port, second.LeaseData.Port));
        // Releasing 30000 frees it, so the next lease takes 30000 again and not 30002.
        first.ReleaseLease();
        Assert.Equal(30000, remotes.GetPortLease(new RemotePortRange()).LeaseData.Port);

        // No lease is tied to targetId yet, so the lookup fails until
        // SetExpectedInstanceIdOnController marks the lease on 30001 with the host's Id and the
        // entry's target.
        Assert.False(remotes.TryGetExistingLease(targetId, 30001, false, out _));
        Assert.True(remotes.SetExpectedInstanceIdOnController(entry, host.Info.InstanceId, 30001));
        Assert.True(remotes.TryGetExistingLease(targetId, 30001, false, out var port));
        Assert.Equal((30001, host.Info.InstanceId), (port, second.ExpectedInstanceId));
        // No lease holds 30002, so setting an expected instance on it returns false.
        Assert.False(remotes.SetExpectedInstanceIdOnController(entry, host.Info.InstanceId, 30002));
        Assert.True(remotes.AssociateExistingLeaseWithInstance(instanceId, 30001, false));
        Assert.Equal(instanceId, second.InstanceId);
        // The same association with the last flag set to true returns false.
        Assert.False(remotes.AssociateExistingLeaseWithInstance(instanceId, 30001, true));
        // A null entry returns false.
        Assert.False(remotes.RemoveExpectedInstanceFromController(null, host.Info.InstanceId));
    }
}
