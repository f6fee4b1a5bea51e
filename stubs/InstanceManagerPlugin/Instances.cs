// Stand-in for the host program's instance manager library (InstanceManagerPlugin): instance records,
// summaries and the small types around them. Game servers are not run: starting an instance only
// marks it running.
using ModuleShared;
using ModuleShared.Authentication;
using Newtonsoft.Json;

namespace InstanceManagerPlugin;

/// <summary>
/// Instance records pass between managers and summaries. LocalAMPInstance hands Start and Stop to
/// its ReferenceInstanceManager's SetRunning. RemoteAMPInstance posts them to the
/// RemoteInstanceManager set as its SourceInstanceManager, so the matching manager must be set
/// before Start or Stop is called. InstanceSummary.UpdateFrom copies an instance into a summary but
/// keeps the summary's own Order, and the single-source overload reports a change by comparing the
/// summary's JSON before and after the copy. ModifyCustomFirewallRule builds the rule text, for
/// example port 25565, range 3, TCP and "Game" give "25565-25567/TCP Game", and closing a rule
/// removes it only when the text is identical.
/// </summary>
public enum ManagementModes { ManagedApp }
public enum PortProtocol { TCP, UDP, Both }
public enum ContainerMemoryPolicy { Restart, Kill }
public enum EnvironmentMode { GSM }
public enum CreateInstanceStage { Cancelled, CreationFailed, Finished }
public enum PostCreateAppActions
{
    None, NoActionOnce, StartOnce, StartAlways, Start, UpdateOnly, UpdateAndStart, UpdateAndStop, UpdateAndStartOnce, AlwaysUpdateAndStart,
    InstallOnly, InstallAndStart, Export, ExportAndCloneStopped, ExportAndCloneStart, ExportAndRestore
}

public class DatastoreSummary
{
    public int Id { get; set; }
    public string FriendlyName { get; set; }
}

public class EndpointInfo
{
    public string Endpoint { get; set; }
    public string Uri { get; set; }
}

public class PortUsage
{
    public string Name { get; set; }
    public int Port { get; set; }
}

public class InstanceUpdateResult
{
    public int Added { get; set; }
    public int Removed { get; set; }
}

public class InstanceEventArgs : EventArgs
{
    public AMPInstanceBase Instance { get; set; }
}

public class InstanceExitedEventArgs : EventArgs
{
    public AMPInstanceBase Instance { get; set; }
    public AMPExitCode ExitCode { get; set; }
}

public class CreateInstanceStateChangedEventArgs : EventArgs
{
    public CreateInstanceStage NextStage { get; set; }
    public AMPInstanceBase CreatedInstance { get; set; }
}

public abstract class AMPInstanceBase
{
    public Guid InstanceID { get; set; }
    public string InstanceName { get; set; }
    public string FriendlyName { get; set; }
    public string Description { get; set; }
    public string Module { get; set; }
    public string ModuleDisplayName { get; set; }
    public string Path { get; set; }
    public string URL { get; set; }
    public Guid TargetID { get; set; }
    public string Tag { get; set; }
    public string Group { get; set; }
    public Version AMPVersion { get; set; }
    public bool Running { get; set; }
    public ApplicationState AppState { get; set; }
    public TimeSpan Uptime { get; set; }
    public Dictionary<string, MetricInfo> Metrics { get; set; } = [];
    public IEnumerable<EndpointInfo> ApplicationEndpoints { get; set; } = [];
    public Dictionary<string, string> DeploymentArgs { get; set; } = [];
    public Dictionary<string, int> PortMappings { get; set; } = [];
    public List<string> FirewallRules { get; set; } = [];
    public string DisplayImageSource { get; set; } = "";
    public string WelcomeMessage { get; set; }
    public bool DaemonAutostart { get; set; }
    public bool ExcludeFromFirewall { get; set; }
    public bool IsContainerInstance { get; set; }
    public int ContainerMemoryMB { get; set; }
    public int ContainerSwapMB { get; set; }
    public ContainerMemoryPolicy ContainerMemoryPolicy { get; set; }
    public float ContainerCPUs { get; set; }
    public string ContainerCPUSetCPUs { get; set; }
    public string SpecificDockerImage { get; set; }
    public Dictionary<string, string> CustomMountBinds { get; set; } = [];
    public List<string> ExtraContainerPackages { get; set; } = [];
    public bool IsMultiIPAware { get; set; }
    public bool UseHostModeNetwork { get; set; }
    public bool Suspended { get; set; }
    public string SuspendReason { get; set; }
    public string ProvisionLicence { get; set; }
    public DateTime? LastReactivationAttempt { get; set; }
    public int DiskUsageMB { get; set; }
    [JsonIgnore] public IInstanceManager SourceInstanceManager { get; set; }

    public bool SessionHasPermissionTo(Enum permission, IWebSession session) => session?.HasPermission(permission) ?? false;
    public abstract Task<ActionResult> Start();
    public abstract Task<bool> Stop();
    public virtual void Refresh() { }
    public IEnumerable<PortUsage> GetPortUsage() => PortMappings.Select(p => new PortUsage { Name = p.Key, Port = p.Value });

    /// <summary>Records an open custom rule as "port[-range]/protocol description" and removes it when closed.</summary>
    public Task<ActionResult> ModifyCustomFirewallRule(Guid instanceId, int portNumber, int range, PortProtocol protocol, string description, bool open)
    {
        var rule = $"{portNumber}{(range > 1 ? "-" + (portNumber + range - 1) : "")}/{protocol} {description}";
        if (open) FirewallRules.Add(rule); else FirewallRules.Remove(rule);
        return SourceInstanceManager.ReconfigureInstance(this, null, true);
    }
}

public class LocalAMPInstance : AMPInstanceBase
{
    public bool AutoConfigure { get; set; }
    public bool Busy { get; set; }
    public string IP { get; set; }
    public string ApplicationIP { get; set; }
    public bool IsSharedInstance { get; set; }
    public ManagementModes ManagementMode { get; set; }
    public AMPReleaseStreams ReleaseStream { get; set; }
    public bool MatchVersion { get; set; }
    public string OverlayPath { get; set; }
    public Guid CreatedBy { get; set; }
    public int DatastoreId { get; set; } = -1;
    public List<string> Tags { get; set; } = [];
    public bool TagsUsedForConfiguration { get; set; }
    public List<string> Plugins { get; set; } = [];
    [JsonIgnore] public LocalInstanceManager ReferenceInstanceManager { get; set; }

    public override Task<ActionResult> Start() => Task.FromResult(ReferenceInstanceManager.SetRunning(this, true));
    public override Task<bool> Stop() => Task.FromResult(ReferenceInstanceManager.SetRunning(this, false).Status);
}

/// <summary>An instance on another ADS host; Start and Stop are that host's scheduled tasks.</summary>
public class RemoteAMPInstance : AMPInstanceBase
{
    public override async Task<ActionResult> Start()
        => (await ((RemoteInstanceManager)SourceInstanceManager).API.CallAsync("ADSModule", "StartInstance", new { InstanceNameOrId = InstanceID })).ToObject<ActionResult>();

    public override async Task<bool> Stop()
        => (await ((RemoteInstanceManager)SourceInstanceManager).API.CallAsync("ADSModule", "StopInstance", new { InstanceNameOrId = InstanceID })).ToObject<bool>();
}

public class InstanceSummary
{
    public Guid InstanceID { get; set; }
    public Guid TargetID { get; set; }
    public string InstanceName { get; set; }
    public string FriendlyName { get; set; }
    public string Description { get; set; }
    public string Module { get; set; }
    public string DisplayImageSource { get; set; }
    public int Order { get; set; }
    public bool Running { get; set; }
    public ApplicationState AppState { get; set; }
    public bool Suspended { get; set; }
    public Version AMPVersion { get; set; }
    public Dictionary<string, MetricInfo> Metrics { get; set; }

    public bool SessionHasPermissionTo(Enum permission, IWebSession session) => session?.HasPermission(permission) ?? false;

    /// <summary>Copies the source's values in; true when any of them changed.</summary>
    public bool UpdateFrom(AMPInstanceBase source)
    {
        var before = JsonConvert.SerializeObject(this);
        UpdateFrom(source, this);
        return before != JsonConvert.SerializeObject(this);
    }

    public static void UpdateFrom(InstanceSummary source, InstanceSummary target)
    {
        target.InstanceID = source.InstanceID;
        target.TargetID = source.TargetID;
        target.InstanceName = source.InstanceName;
        target.FriendlyName = source.FriendlyName;
        target.Description = source.Description;
        target.Module = source.Module;
        target.DisplayImageSource = source.DisplayImageSource;
        target.Order = source.Order;
        target.Running = source.Running;
        target.AppState = source.AppState;
        target.Suspended = source.Suspended;
        target.AMPVersion = source.AMPVersion;
        target.Metrics = source.Metrics;
    }

    public static void UpdateFrom(AMPInstanceBase source, InstanceSummary target) => UpdateFrom(new InstanceSummary
    {
        InstanceID = source.InstanceID,
        TargetID = source.TargetID,
        InstanceName = source.InstanceName,
        FriendlyName = source.FriendlyName,
        Description = source.Description,
        Module = source.Module,
        DisplayImageSource = source.DisplayImageSource,
        Order = target.Order,
        Running = source.Running,
        AppState = source.AppState,
        Suspended = source.Suspended,
        AMPVersion = source.AMPVersion,
        Metrics = source.Metrics,
    }, target);

    /// <summary>One summary per source: an existing one updated in place, else a new one.</summary>
    public static IEnumerable<InstanceSummary> UpdateFrom(IEnumerable<AMPInstanceBase> sources, IEnumerable<InstanceSummary> existing)
        => sources.Select(s =>
        {
            var summary = existing?.FirstOrDefault(e => e.InstanceID == s.InstanceID) ?? new InstanceSummary();
            UpdateFrom(s, summary);
            return summary;
        }).ToList();

    public static InstanceSummary CreateFrom(AMPInstanceBase source)
    {
        var summary = new InstanceSummary();
        UpdateFrom(source, summary);
        return summary;
    }
}

public class InstanceStatus
{
    public bool Running { get; set; }
    public Guid InstanceID { get; set; }
}

public static class InstanceExtensions
{
    /// <summary>Whether the post-create action starts the instance.</summary>
    internal static bool StartsInstance(this PostCreateAppActions postCreate)
        => postCreate is PostCreateAppActions.StartOnce or PostCreateAppActions.StartAlways or PostCreateAppActions.UpdateAndStartOnce
            or PostCreateAppActions.AlwaysUpdateAndStart or PostCreateAppActions.Start or PostCreateAppActions.UpdateAndStart;

    public static string GetNodeName(this AMPInstanceBase instance, Enum permission) => $"Instances.{instance.InstanceID}.{permission}";
    public static string GetNodeName(this InstanceSummary instance, Enum permission) => $"Instances.{instance.InstanceID}.{permission}";
}

/// <summary>The platform figures of another host, as its GetTargetInfo reports them.</summary>
public class RemotePlatformInfo : IPlatformInfo
{
    public CpuInfo CPUInfo { get; set; }
    public SupportedOS OS { get; set; }
    public int ThreadQueueLength { get; set; }
    public long FreeDiskSpaceMB { get; set; }
    public long FreeRAMMB { get; set; }
    public double LoadAvg { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];

    public int GetThreadQueueLength() => ThreadQueueLength;
    public long GetFreeDiskSpaceMB() => FreeDiskSpaceMB;
    public long GetFreeRAMMB() => FreeRAMMB;
    public double GetLoadAvg() => LoadAvg;

    public static RemotePlatformInfo FromPlatformInfo(IPlatformInfo platform) => new()
    {
        CPUInfo = platform.CPUInfo,
        OS = platform.OS,
        ThreadQueueLength = platform.GetThreadQueueLength(),
        FreeDiskSpaceMB = platform.GetFreeDiskSpaceMB(),
        FreeRAMMB = platform.GetFreeRAMMB(),
        LoadAvg = platform.GetLoadAvg(),
    };
}

public class RemoteTargetInfo
{
    public IEnumerable<string> IPAddressList { get; set; }
    public RemotePlatformInfo PlatformInfo { get; set; }
    public IEnumerable<DatastoreSummary> Datastores { get; set; }
    public bool DeploysInContainers { get; set; }
}

public interface IInstanceManager
{
    string HostIPAddress { get; }
    Task<bool> Authenticate();
    Task<ActionResult> CreateInstance(AMPInstanceBase instance, PostCreateAppActions postCreate, RunningTask withTask = null);
    Task<ActionResult> DeleteInstance(Guid instanceId);
    Task<ActionResult> ReconfigureInstance(AMPInstanceBase instance, RunningTask task = null, bool saveOnly = false);
    Task<ActionResult> ApplyInstanceConfiguration(Guid instanceId, Dictionary<string, string> args, RunningTask task, bool rebuildConfiguration);
    Task<ActionResult> UpdateInstancePortMappings(Guid instanceId, Dictionary<string, int> portMappings, string applicationIP, bool mustStop, string advertisedAddress, bool advertisedAddressIncludesPort);
    Task<ActionResult> PerformAppInstanceActions(Guid instanceId, PostCreateAppActions postCreate, CancellationToken cancellationToken, RunningTask task);
    Task<int> GetPortLeasePort(int port, bool useEthernet);
    Task ReleasePortLease(Guid leaseId);
    string KVPToTemplateUri(KeyValuePair<string, string> endpoint);
}

/// <summary>An instance manager whose instances run in containers on another address.</summary>
public abstract class ContainerisedInstanceManager : IInstanceManager
{
    public abstract string ContainerHostIPAddress { get; }
    public abstract string HostIPAddress { get; }
    public abstract Task<bool> Authenticate();
    public abstract Task<ActionResult> CreateInstance(AMPInstanceBase instance, PostCreateAppActions postCreate, RunningTask withTask = null);
    public abstract Task<ActionResult> DeleteInstance(Guid instanceId);
    public abstract Task<ActionResult> ReconfigureInstance(AMPInstanceBase instance, RunningTask task = null, bool saveOnly = false);
    public abstract Task<ActionResult> ApplyInstanceConfiguration(Guid instanceId, Dictionary<string, string> args, RunningTask task, bool rebuildConfiguration);
    public abstract Task<ActionResult> UpdateInstancePortMappings(Guid instanceId, Dictionary<string, int> portMappings, string applicationIP, bool mustStop, string advertisedAddress, bool advertisedAddressIncludesPort);
    public abstract Task<ActionResult> PerformAppInstanceActions(Guid instanceId, PostCreateAppActions postCreate, CancellationToken cancellationToken, RunningTask task);
    public abstract Task<int> GetPortLeasePort(int port, bool useEthernet);
    public abstract Task ReleasePortLease(Guid leaseId);
    public abstract string KVPToTemplateUri(KeyValuePair<string, string> endpoint);
}
