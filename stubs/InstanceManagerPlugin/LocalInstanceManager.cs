// Stand-in for the host program's instance manager (InstanceManagerPlugin.LocalInstanceManager). It
// keeps its instances in Instances.json in its instance store folder; each instance has a folder
// holding an AMPConfig.conf of its id, name and module. Game servers are not run.
using ModuleShared;
using Newtonsoft.Json;

namespace InstanceManagerPlugin;

/// <summary>
/// The Instances list is the shared state. Init must run first: it creates the store folder under
/// the current directory and loads the saved records. Each change locks the list, and
/// SaveLocalInstances then rewrites the whole file. CreateInstance names an unnamed instance after
/// its module with the first free number, padded to two digits (Module "Minecraft" gives
/// Minecraft01, then Minecraft02). It rejects a repeated id or a name that matches another when
/// case is ignored, and writes the folder and AMPConfig.conf that AttachInstance reads back later.
/// </summary>
public class LocalInstanceManager(ILogger log, SettingStore config, EnvironmentMode mode, IRunningTasksManager tasks, IDataStoreProvider data, IAMPInstanceInfo instanceInfo, IAuthenticationProvider auth) : IInstanceManager, IDisposable
{
    private readonly string storePath = Path.GetFullPath("instances");

    public List<AMPInstanceBase> Instances { get; } = [];
    public SettingSectionStore Defaults { get; set; }
    public AMPReleaseStreams DefaultReleaseStream { get; set; }
    public bool UseOverlays { get; set; }
    public string OverlayPath { get; set; }
    public string OverlayMetaURL { get; set; }
    public bool UseDockerHostNetMode { get; set; }
    public bool UseTraefik { get; set; }
    public string TraefikNetworkName { get; set; }
    public string TraefikDomainName { get; set; }
    public string DefaultAppIPBinding { get; set; }
    public string DefaultAdvertisedAddress { get; set; }
    public bool UnlimitedContainerImagePulls { get; set; }
    public SparseRange AllocatablePorts { get; set; }
    public bool SuppressDockerPsOnEveryInstanceRunningCheck { get; set; }
    public string ContainerManager { get; private set; }
    public string HostIPAddress => "127.0.0.1";

    public event EventHandler ConfigurationModified;
    public event EventHandler<InstanceEventArgs> InstanceStateChange;
    public event EventHandler<CreateInstanceStateChangedEventArgs> CreateInstanceStateChanged;
    public event EventHandler<InstanceEventArgs> AfterDestroyInstance;
    public event EventHandler<InstanceExitedEventArgs> InstanceExited;

    private string InstancesFile => Path.Combine(storePath, "Instances.json");

    public void Init()
    {
        Directory.CreateDirectory(storePath);
        if (!File.Exists(InstancesFile))
            return;
        foreach (var instance in JsonConvert.DeserializeObject<List<LocalAMPInstance>>(File.ReadAllText(InstancesFile)) ?? [])
        {
            // No game server outlives the host, so nothing is running after a start.
            instance.Running = false;
            instance.AppState = ApplicationState.Stopped;
            Adopt(instance);
        }
    }

    public void Dispose() { }

    public void SetContainerManagerOverride(string manager) => ContainerManager = manager;

    public void RefreshRunningDockerInstances() { }

    public void SaveLocalInstances(bool notify)
    {
        lock (Instances)
            File.WriteAllText(InstancesFile, JsonConvert.SerializeObject(Instances, Formatting.Indented));
        if (notify)
            ConfigurationModified?.Invoke(this, EventArgs.Empty);
    }

    public string GetInstanceStorePath(string datastore) => storePath;

    public Task<bool> Authenticate() => Task.FromResult(true);

    public Task<ActionResult> CreateInstance(AMPInstanceBase instance, PostCreateAppActions postCreate, RunningTask withTask = null)
    {
        if (instance is not LocalAMPInstance local)
            return Task.FromResult(ActionResult.FailureReason("Only local instances can be created here."));
        lock (Instances)
        {
            var unnamed = string.IsNullOrWhiteSpace(local.InstanceName);
            if (unnamed)
                local.InstanceName = Enumerable.Range(1, 9999).Select(n => $"{local.Module}{n:00}").First(n => !Instances.Any(i => i.InstanceName == n));
            if (Instances.Any(i => i.InstanceID == local.InstanceID || i.InstanceName.Equals(local.InstanceName, StringComparison.OrdinalIgnoreCase)))
                return Task.FromResult(ActionResult.FailureReason($"An instance named {local.InstanceName} already exists."));
            local.FriendlyName = string.IsNullOrWhiteSpace(local.FriendlyName) ? local.InstanceName : local.FriendlyName;
            // A path given for an unnamed instance is its datastore's folder.
            local.Path = string.IsNullOrWhiteSpace(local.Path) ? Path.Combine(storePath, local.InstanceName) : unnamed ? Path.Combine(local.Path, local.InstanceName) : local.Path;
            local.AMPVersion = instanceInfo.AMPVersion;
            local.TargetID = instanceInfo.InstanceId;
            Directory.CreateDirectory(local.Path);
            File.WriteAllLines(Path.Combine(local.Path, "AMPConfig.conf"), [$"InstanceID={local.InstanceID}", $"InstanceName={local.InstanceName}", $"Module={local.Module}"]);
            Adopt(local);
        }
        SaveLocalInstances(false);
        log.Info($"Created instance {local.InstanceName} ({local.Module}) in {local.Path}");
        CreateInstanceStateChanged?.Invoke(this, new CreateInstanceStateChangedEventArgs { NextStage = CreateInstanceStage.Finished, CreatedInstance = local });
        return Task.FromResult(ActionResult.Success);
    }

    /// <summary>Reads an instance folder (its AMPConfig.conf) back into the list.</summary>
    public Task<ActionResult> AttachInstance(string path, string owner, string group, bool start)
    {
        var conf = Path.Combine(path, "AMPConfig.conf");
        if (!File.Exists(conf))
            return Task.FromResult(ActionResult.FailureReason($"{path} holds no AMPConfig.conf"));
        var values = File.ReadAllLines(conf).Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
        if (!Guid.TryParse(values.ValueOrDefault("InstanceID"), out var id) || Instances.Any(i => i.InstanceID == id))
            return Task.FromResult(ActionResult.FailureReason($"{path} holds no new instance id"));
        var instance = new LocalAMPInstance
        {
            InstanceID = id,
            InstanceName = values.ValueOrDefault("InstanceName", Path.GetFileName(path)),
            Module = values.ValueOrDefault("Module"),
            Path = Path.GetFullPath(path),
            AMPVersion = instanceInfo.AMPVersion,
            TargetID = instanceInfo.InstanceId,
        };
        instance.FriendlyName = instance.InstanceName;
        lock (Instances)
            Adopt(instance);
        SaveLocalInstances(false);
        CreateInstanceStateChanged?.Invoke(this, new CreateInstanceStateChangedEventArgs { NextStage = CreateInstanceStage.Finished, CreatedInstance = instance });
        return Task.FromResult(ActionResult.Success);
    }

    public Task<ActionResult> DeleteInstance(Guid instanceId)
    {
        var instance = Find(instanceId);
        if (instance == null)
            return Task.FromResult(ActionResult.FailureReason("No such instance."));
        lock (Instances)
            Instances.Remove(instance);
        Utilities.DeleteDirectoryForce(instance.Path);
        SaveLocalInstances(false);
        AfterDestroyInstance?.Invoke(this, new InstanceEventArgs { Instance = instance });
        return Task.FromResult(ActionResult.Success);
    }

    public Task<ActionResult> ReconfigureInstance(AMPInstanceBase instance, RunningTask task = null, bool saveOnly = false)
    {
        SaveLocalInstances(false);
        return Task.FromResult(ActionResult.Success);
    }

    /// <summary>Writes each "Module.Key" value into &lt;Path&gt;/&lt;Module&gt;.kvp as Key=Value.</summary>
    public async Task<ActionResult> ApplyInstanceConfiguration(Guid instanceId, Dictionary<string, string> args, RunningTask task, bool rebuildConfiguration)
    {
        if (Find(instanceId) is not { } instance)
            return ActionResult.FailureReason("No such instance.");
        foreach (var file in (args ?? []).Where(a => a.Key.Contains('.')).GroupBy(a => a.Key.Split('.', 2)[0]))
        {
            var path = Path.Combine(instance.Path, file.Key + ".kvp");
            var lines = File.Exists(path) ? (await File.ReadAllLinesAsync(path)).ToList() : [];
            foreach (var (key, value) in file.Select(a => (a.Key.Split('.', 2)[1], a.Value)))
            {
                lines.RemoveAll(l => l.Split('=', 2)[0].Trim() == key);
                lines.Add($"{key}={value}");
            }
            await File.WriteAllLinesAsync(path, lines);
        }
        return ActionResult.Success;
    }

    public Task<ActionResult> UpdateInstancePortMappings(Guid instanceId, Dictionary<string, int> portMappings, string applicationIP, bool mustStop, string advertisedAddress, bool advertisedAddressIncludesPort)
    {
        if (Find(instanceId) is not LocalAMPInstance instance)
            return Task.FromResult(ActionResult.FailureReason("No such instance."));
        instance.PortMappings.UpdateRange(portMappings);
        instance.ApplicationIP = applicationIP ?? instance.ApplicationIP;
        SaveLocalInstances(false);
        return Task.FromResult(ActionResult.Success);
    }

    public async Task<ActionResult> PerformAppInstanceActions(Guid instanceId, PostCreateAppActions postCreate, CancellationToken cancellationToken, RunningTask task)
    {
        if (Find(instanceId) is not { } instance)
            return ActionResult.FailureReason("No such instance.");
        return postCreate.StartsInstance()
            ? await instance.Start() : ActionResult.Success;
    }

    public Task<int> GetPortLeasePort(int port, bool useEthernet) => Task.FromResult(port);

    public Task ReleasePortLease(Guid leaseId) => Task.CompletedTask;

    public string KVPToTemplateUri(KeyValuePair<string, string> endpoint) => endpoint.Value;

    public Task PrefetchFromUpdateInfo(ModuleShared.PluginFeatures.UpdateAvailableEventArgs info, AMPReleaseStreams stream) => Task.CompletedTask;

    public Task<ActionResult> UpgradeInstance(Guid instanceId)
    {
        if (Find(instanceId) is not { } instance)
            return Task.FromResult(ActionResult.FailureReason("No such instance."));
        instance.AMPVersion = instanceInfo.AMPVersion;
        SaveLocalInstances(false);
        return Task.FromResult(ActionResult.Success);
    }

    /// <summary>Starting marks the instance running; stopping marks it stopped and reports an exit (StopRequested).</summary>
    internal ActionResult SetRunning(LocalAMPInstance instance, bool running)
    {
        instance.Running = running;
        instance.AppState = running ? ApplicationState.Ready : ApplicationState.Stopped;
        log.Info($"Instance {instance.InstanceName} {(running ? "started" : "stopped")}");
        InstanceStateChange?.Invoke(this, new InstanceEventArgs { Instance = instance });
        if (!running)
            InstanceExited?.Invoke(this, new InstanceExitedEventArgs { Instance = instance, ExitCode = AMPExitCode.StopRequested });
        return ActionResult.Success;
    }

    public static string GetTargetDisplayName(IInstanceManager target) => (target as RemoteInstanceManager)?.FriendlyName ?? "Local Instances";

    public static RemoteInstanceManager GetTargetController(IInstanceManager target) => target as RemoteInstanceManager;

    /// <summary>Expands {{InstanceName}} and {{InstanceId}} in the host paths; duplicateTargets lists host paths bound more than once.</summary>
    public static void ExpandMountBinds(AMPInstanceBase instance, Dictionary<string, string> mountBinds, out List<string> duplicateTargets)
    {
        duplicateTargets = mountBinds.Keys
            .Select(k => k.Replace("{{InstanceName}}", instance.InstanceName).Replace("{{InstanceId}}", instance.InstanceID.ToString()))
            .GroupBy(k => k).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
    }

    private AMPInstanceBase Find(Guid id)
    {
        lock (Instances)
            return Instances.FirstOrDefault(i => i.InstanceID == id);
    }

    private void Adopt(LocalAMPInstance instance)
    {
        instance.SourceInstanceManager = this;
        instance.ReferenceInstanceManager = this;
        Instances.Add(instance);
    }
}
