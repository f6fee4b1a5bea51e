/*
 * Coordinates the local instance manager, the remote-target controller, the web methods and a
 * metrics listener, and keeps deployment templates in sync with the configured git repositories.
 * The constructor loads settings and builds the datastore manager, the remote controller and the
 * metrics server. InitAsync then builds the status wrapper and web methods, and PostInitAsync
 * creates the local instance manager, wires its events and calls Start. The order matters:
 * Config_SettingModified writes into `im` and reads `methods`, so both must exist before it first
 * runs. Instance summaries are rebuilt or merged under `instanceLockObject` and republished
 * through the `Instances` setter, while Tick drives periodic remote updates, summary merges and
 * the rate-limited template refresh.
 */
using Microsoft.AspNetCore.Http;
using ModuleShared;
using ModuleShared.Authentication;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ADSModule; 
#pragma warning disable CS1998

[AMPDependency("InstanceManagerPlugin", "SystemUserManagerPlugin", "FileManagerPlugin")]
[SuppressPlugins("LocalFileBackupPlugin", "AnalyticsPlugin")]
public sealed partial class ModuleMain : AppModule, IUpdateInterval, IDisposable {
    public override bool HasFrontendContent { get; } = true;
    /// <summary>
    /// Relative path, so it resolves against the process working directory. Each configured
    /// repository gets its own subfolder here, and subfolders whose names start with LOCAL are left
    /// alone by the refresh.
    /// </summary>
    const string DeployTemplatesPath = "Plugins/ADSModule/DeploymentTemplates";

    /// <summary>
    /// Both refresh paths assign a new list instead of editing this one, and volatile makes the new
    /// reference visible to readers on other threads such as the Tick and refresh threads.
    /// Individual summaries inside the list are still updated in place by Im_InstanceStateChange
    /// and UpdateSummaries.
    /// </summary>
    private volatile List<InstanceManagerPlugin.InstanceSummary> instances = new List<InstanceManagerPlugin.InstanceSummary>();
    public List<InstanceManagerPlugin.InstanceSummary> Instances {
        get { return instances; }
        // Always stores the list, but only republishes it once the web methods' local state
        // exists. What gets published is a deferred OrderBy over the new list, so the sort runs
        // each time the consumer enumerates it.
        set {
            instances = value;
            if (methods?.local != null) {
                methods.local.Instances = value.OrderBy(i => i.Order);
            }
        }
    }
    /// <summary>
    /// Rebuilt on every enumeration from whatever list `Instances` holds at that moment.
    /// </summary>
    public IEnumerable<InstanceManagerPlugin.InstanceStatus> Statuses => Instances.Select(i => new InstanceManagerPlugin.InstanceStatus() {
        Running = i.Running,
        InstanceID = i.InstanceID
    });
    /// <summary>
    /// Serialises UpdateSummaries and RefreshInstances so a merge and a full rebuild cannot
    /// interleave their reads of `im` and their writes to `Instances`.
    /// </summary>
    private readonly object instanceLockObject = new object();
    /// <summary>
    /// Maps an instance ID to the source that cancels its polling. CancelInstancePolling locks the
    /// dictionary itself, not `instanceLockObject`.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> instancePollingTokens = new Dictionary<Guid, CancellationTokenSource>();

    /// <summary>
    /// Null until InitAsync runs, which is why several methods reach it through null-conditional
    /// access.
    /// </summary>
    private WebMethods methods;

    private readonly IFeatureManager features;
    private readonly IRunningTasksManager tasks;
    private readonly IPlatformInfo platform;

    private readonly IPluginMessagePusher messages;

    /// <summary>
    /// Created in PostInitAsync rather than the constructor, so handlers that use it depend on
    /// post-init having run.
    /// </summary>
    private InstanceManagerPlugin.LocalInstanceManager im;
    private readonly ILogger log;
    private readonly RemoteADSController rm;
    private readonly ITokenRequester tokens;

    public readonly ADSConfig config;

    private readonly InstanceDatastoreManager datastoreManager;

    private FileManagerPlugin.IVirtualDirectoryService vds;

    private readonly IAMPInstanceInfo instanceInfo;

    private CompositeServerStatus app;

    private readonly IAuthenticationProvider auth;
    public readonly ICacheProvider<string, object> cache;


    internal readonly IDataStoreProvider data;

    private readonly MetricsServer MetricsInfoServer;

    /// <summary>
    /// MinValue makes the first call to RefreshRemoteConfigStores pass the 30-minute rate check.
    /// </summary>
    private DateTime lastRemoteStoreRefresh = DateTime.MinValue;
        
    /// <summary>
    /// Creation has ended, whether it succeeded or not, at any of these stages.
    /// Im_CreateInstanceStateChanged rebuilds the summaries when it sees one of them.
    /// </summary>
    private readonly static InstanceManagerPlugin.CreateInstanceStage[] FinishedStages = { 
        InstanceManagerPlugin.CreateInstanceStage.Cancelled, 
        InstanceManagerPlugin.CreateInstanceStage.CreationFailed, 
        InstanceManagerPlugin.CreateInstanceStage.Finished,
    };

    private static readonly Regex MatchRepoRegex = RepoMatchNameRegex();
    /// <summary>
    /// Static with a count of one, so only one config-store refresh runs at a time across the
    /// process, even if calls overlap.
    /// </summary>
    private static readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);
    private static readonly TimeSpan RemoteStoreRefreshInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Makes git fail instead of waiting for credentials on a terminal, since nobody can answer a
    /// prompt here.
    /// </summary>
    private static readonly Dictionary<string, string> GitNonInteractiveEnv = new Dictionary<string, string>() {
        { "GIT_TERMINAL_PROMPT", "0" }
    };
    /// <summary>
    /// 300000 ms is five minutes per git command.
    /// </summary>
    private const int GitTimeoutMs = 300000;
    /// <summary>
    /// Shared for the process lifetime. The GitHub API rejects requests that carry no User-Agent
    /// header, and this client adds one.
    /// </summary>
    private static readonly HttpClient client = CreateGitHubClient();
    /// <summary>
    /// Caches default branches under an "owner/repo" key for the process lifetime. Only lookups
    /// that got a response from the API are stored, so failed lookups are retried on the next call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> defaultBranchCache = new ConcurrentDictionary<string, string>();

    public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo platform, IRunningTasksManager taskManager, IFeatureManager features, IPluginMessagePusher messages, IDataStoreProvider data, ITokenRequester tokens, IAMPInstanceInfo instanceInfo, IAuthenticationProvider auth, ICacheProvider<string, object> cache, ModuleShared.PluginFeatures.IAMPUpdateHandler updateHandler) {
        this.features = features;
        this.tasks = taskManager;
        this.platform = platform;
        this.messages = messages;
        this.log = log;
        this.tokens = tokens;

        this.instanceInfo = instanceInfo;

        this.auth = auth;
        this.cache = cache;

        this.data = data;

        this.config = config.Load<ADSConfig>("");

        this.datastoreManager = new InstanceDatastoreManager(data, tasks, log, this);

        // The remote controller is given the same metrics handler as the local metrics server, so
        // metrics from remote targets and from the listener take the same path into
        // MetricsServer_MetricsReceived.
        this.rm = new RemoteADSController(data, tokens, log, tasks, messages, this.config, instanceInfo, MetricsServer_MetricsReceived);

        // Built with the configured port here, but only started by the delayed thread at the end
        // of PostInitAsync.
        this.MetricsInfoServer = new MetricsServer(this.config.Network.MetricsServerPort);
        this.MetricsInfoServer.MetricsReceived += MetricsServer_MetricsReceived;

        updateHandler.NewVersionAvailable += UpdateHandler_NewVersionAvailable;
    }

    /// <summary>
    /// Joins the settings and the remote targets' list changes to their handlers, then applies the
    /// current settings once.
    /// </summary>
    private void Start() {
        config.SettingModified += Config_SettingModified;
        rm.InstanceListChanged += Rm_InstanceListChanged;
        // Passing null event args pushes every setting into `im` once. Because `e?.NodeName` is
        // then null, the repository-push branch at the end of the handler is skipped.
        Config_SettingModified(this, null);
    }

    /// <summary>
    /// Persists the settings whenever the instance manager reports that it changed them.
    /// </summary>
    private void ConfigSaveSourceRequested(object sender, EventArgs e) {
        config.Save();
    }

    private void UpdateHandler_NewVersionAvailable(object sender, ModuleShared.PluginFeatures.UpdateAvailableEventArgs e) {
        // Prefetching only happens under the PrefetchUpdates policy, and the task is
        // fire-and-forget, so failures are not observed here.
        if(this.config.ADS.UpdatePolicy == ADSConfig.UpdatePolicy.PrefetchUpdates) {
            Task.Run(async () => await im.PrefetchFromUpdateInfo(e, instanceInfo.ReleaseStream));
        }
    }

    /// <summary>
    /// Copies every relevant setting into `im` on any change, not just the one that was modified,
    /// so this handler can also serve as the initial sync.
    /// </summary>
    private void Config_SettingModified(object sender, SettingModifiedEventArgs e) {
        im.DefaultReleaseStream = config.Defaults.DefaultReleaseStream;
        im.UseOverlays = config.Defaults.UseOverlays;
        im.OverlayPath = config.Defaults.OverlayPath;
        im.OverlayMetaURL = config.Defaults.OverlayManifestURL;
        im.UseDockerHostNetMode = config.Network.UseDockerHostNetwork;
        im.UseTraefik = config.Network.UseTraefik;
        im.TraefikNetworkName = config.Network.TraefikNetworkName;
        im.TraefikDomainName = config.Network.TraefikDomainWildcard;
        im.DefaultAppIPBinding = config.Network.DefaultAppIPBinding;
        im.DefaultAdvertisedAddress = config.Network.DefaultAdvertisedAddress;
        im.UnlimitedContainerImagePulls = config.Defaults.UnlimitedContainerImagePulls;
        // Podman and Docker map to command names. Any other value clears the override by passing
        // null.
        im.SetContainerManagerOverride(config.Defaults.ContainerManager switch {
            ADSConfig.ContainerManagerType.Podman => "podman",
            ADSConfig.ContainerManagerType.Docker => "docker",
            _ => null
        });

        // The inclusion list is joined into one string before parsing, so ["8000-8100","9000"]
        // becomes "8000-8100;9000". If the parse fails, AllocatablePorts keeps its previous value.
        if(!SparseRange.TryParse(string.Join(';', config.Network.AppPortInclusions), out SparseRange sparseRange)) {
            log.Error("Application port ranges contains an invalid value, falling back to safe defaults.");
        }
        else {
            im.AllocatablePorts = sparseRange;
        }
        
        // Web values are refreshed and connected clients are told to refresh only once the local
        // web state exists.
        if(methods.local != null) {
            methods.RefreshValues();
            messages.Push("refreshGroup", instanceInfo.InstanceId, MessageClass.Detailed);
        }

        // Only a change to the repositories setting triggers this. Every remote target is then
        // sent the refreshed settings in the background.
        if(e?.NodeName == "ADSModule.ADS.ConfigurationRepositories") {
            _ = Task.Run(rm.PushAllRefreshSettings);
        }
    }

    private void Rm_InstanceListChanged(object sender, EventArgs<RemoteADSInstance> e) {
        // The message is keyed by the remote target's own instance ID, so only that group
        // refreshes.
        messages.Push("refreshGroup", e.Data.InstanceId, MessageClass.Detailed);
    }

    /// <summary>
    /// Runs before PostInitAsync, which relies on the `app` and `methods` objects built here. Web
    /// methods are wired into the remote controller for permission invalidation and for listing
    /// supported applications, then registered as the instance auth info provider.
    /// </summary>
    public override async Task<(IApplicationWrapper wrapper, WebMethodsBase methods)> InitAsync() {
        app = new CompositeServerStatus(log, this);
        methods = new WebMethods(tasks, platform, log, this, rm, tokens, instanceInfo, auth, datastoreManager, messages);
        rm.InvalidatePermissions = methods.InvalidateInstancePermissionsCache;
        rm.SupportedApplications = methods.GetSupportedApplications;

        features.RegisterFeature<IInstanceAuthInfoProvider>(methods);

        if(!Directory.Exists(config.ADS.LocalAuxDataDir)) {
            Directory.CreateDirectory(config.ADS.LocalAuxDataDir);
        }

        app.BaseDirectory = config.ADS.LocalAuxDataDir;

        return (app, methods);
    }

    public override async Task PostInitAsync() {
        var sw = Stopwatch.StartNew();
        // The handlers must be subscribed before Start, because Start calls
        // Config_SettingModified, which writes settings into `im`.
        im = new InstanceManagerPlugin.LocalInstanceManager(log, config, InstanceManagerPlugin.EnvironmentMode.GSM, tasks, data, instanceInfo, auth);
        im.Init();
        im.ConfigurationModified += ConfigSaveSourceRequested;
        im.InstanceStateChange += Im_InstanceStateChange;
        im.CreateInstanceStateChanged += Im_CreateInstanceStateChanged;
        im.AfterDestroyInstance += Im_AfterDestroyInstance;

        im.InstanceExited += Im_InstanceExited;

        log.Debug("IM setup: " + sw.ElapsedMilliseconds + "ms");
        im.Defaults = config.Defaults;

        // Hands the local instance manager to the web methods. Config_SettingModified only
        // refreshes web values after this local state exists.
        methods.LocalInit(this.config.ADS.NoUserSetup, this.im);

        Start();

        // Get some info for the current headnode. There could potentially be TONS of remote instances, so to avoid saturation
        // we fetch all instance configs once at boot, then only the ones that are relevant to the user accessing them.
        _ = rm.UpdateAll();
        // Boot autostarts run as a tracked running task, so they show up alongside other tasks
        // instead of blocking post-init.
        _ = tasks.CreateTask("Boot instances", null, () => {
            return StartBootInstances();
        });
        log.Debug("Headnode: " + sw.ElapsedMilliseconds + "ms");

        // This takes a while. Running it in-line delays our startup vs the controller
        vds = new FileManagerPlugin.VirtualDirectoryService(log);
        datastoreManager.PostInit(im, vds);
        // The local group's datastores were read before the datastores were seeded.
        UpdateLocalDatastores();
        // This background thread performs the first full RefreshInstances, which builds the
        // summaries and registers each instance's directory with the virtual directory service
        // created just above.
        new Thread(RefreshInstances) { Name = "ADS Instance-Refresh thread", IsBackground = true }.Start();

        var bounds = App.GetImageBounds("logo.png");
        // Height is fixed at 75, and the width is scaled by 200/150, so a 300-pixel-wide image
        // yields 400. The rectangle is also moved 35 pixels left.
        bounds.Height = 75;
        bounds.Width = (int)((bounds.Width / 150.0f) * 200.0f);
        bounds.X -= 35;
        app.LogoBounds = bounds.ToRectangle();

        log.Debug("ADS post-init complete: " + sw.ElapsedMilliseconds + "ms");

        // The metrics listener starts on its own background thread about 8 seconds after post-init
        // finishes.
        _ = Task.Delay(8000).ContinueWith(_ => {
            new Thread(MetricsInfoServer.Start) { Name = "ADS Metrics thread", IsBackground = true }.Start();
        });
    }

    /// <summary>
    /// Looks in the local instance manager first and falls back to the web methods' lookup by the
    /// ID's string form. A null `im` yields null from the first part and so also falls through.
    /// </summary>
    public InstanceManagerPlugin.AMPInstanceBase FindInstance(Guid Id) {
        return ((InstanceManagerPlugin.LocalInstanceManager)this.im)?.Instances?.FirstOrDefault(im => im.InstanceID == Id) ?? methods?.FindInstance(Id.ToString());
    }

    public InstanceManagerPlugin.AMPInstanceBase FindInstance(string InstanceName) {
        // Name lookups go only through the web methods.
        return methods?.FindInstance(InstanceName);
    }

    /// <summary>
    /// Drops packets that have no data or metrics, carry an empty ID, report the Undiscovered
    /// state, or belong to an unknown instance. Otherwise it stores the metrics and state on the
    /// instance and pushes them to clients that hold Manage permission on it.
    /// </summary>
    private void MetricsServer_MetricsReceived(object sender, EventArgs<MetricsInfoPacket> e) {
        if(e.Data is null || e.Data.Metrics is null) {
            return;
        }

        if(e.Data.InstanceID.Equals(Guid.Empty)) {
            return;
        }

        if(e.Data.State == ApplicationState.Undiscovered) {
            return;
        }

        var inst = methods?.FindInstance(e.Data.InstanceID.ToString());
        if(inst is null) {
            return;
        }

        inst.Metrics = e.Data.Metrics;
        inst.AppState = e.Data.State;

        messages?.Push("metrics", e.Data, MessageClass.Detailed, InstanceManagerPlugin.InstanceExtensions.GetNodeName(inst, WebMethods.InstancePermissions.Manage));
    }
        
    private async Task StartBootInstances() {
        // Waits five seconds, then starts each candidate one at a time. Instances already running,
        // instances of the ADS module itself, and all instances when AutostartInstances is off are
        // skipped. ToList snapshots the candidates before the awaits.
        await Task.Delay(5000);

        foreach(var i in im.Instances.Where(i => config.ADS.AutostartInstances && i.DaemonAutostart && !i.Running && i.Module != "ADS").ToList()) {
            try {
                await i.Start();
            }
            catch(Exception e) {
                log.Error($"An error occurred while starting boot instance {i.InstanceName}.");
                log.WriteException(e);
            }
            // The configured delay also follows a start that failed, so instances stay spaced out
            // either way.
            await Task.Delay(config.ADS.InstanceStartDelay);
        }
    }

    /// <summary>
    /// Everything is wrapped in try/catch because this handler is async void, and an exception
    /// escaping it would not return to any caller.
    /// </summary>
    private async void Im_InstanceExited(object sender, InstanceManagerPlugin.InstanceExitedEventArgs e) {
        try {
            log.Info($"ADS logged stopped instance {e.Instance.InstanceName} - exit code {(int)e.ExitCode} ({e.ExitCode})");
            switch (e.ExitCode) {
                case AMPExitCode.Error:
                    if(config.ADS.AutoReactivate) {
                        // Reactivation is limited to one attempt per five minutes. A previous
                        // attempt three minutes ago skips this one, while one six minutes ago
                        // allows it. The timestamp is recorded before the attempt, so a failed
                        // attempt also counts.
                        if(e.Instance.LastReactivationAttempt != null) {
                            DateTime now = DateTime.UtcNow;
                            TimeSpan timeSinceLast = now.Subtract((DateTime)e.Instance.LastReactivationAttempt);
                            if(timeSinceLast.TotalMinutes < 5) {
                                log.Info("An attempt to reactivate this instance was performed within the last 5 minutes, not retrying.");
                                return;
                            }
                        }
                        e.Instance.LastReactivationAttempt = DateTime.UtcNow;
                        log.Info($"Reactivating instance {e.Instance.InstanceName}...");
                        // Gives the instance the configured new-instance licence before
                        // reconfiguring it, and the instance is started only if reconfiguration
                        // reports success.
                        e.Instance.ProvisionLicence = this.config.Defaults.NewInstanceKey;
                        var res = await im.ReconfigureInstance(e.Instance);
                        if (res.Status)
                            await e.Instance.Start();
                        else
                            log.Warning($"Failure reactivating instance {e.Instance.InstanceName}: {res.Reason}");
                    }
                    else {
                        log.Warning($"Instance {e.Instance.InstanceName} requires reactivation.");
                    }
                    break;
                // Exits the user asked for need no follow-up, and exit codes not listed in this
                // switch are also ignored.
                case AMPExitCode.StopRequested:
                case AMPExitCode.KillRequested:
                    break;
                case AMPExitCode.RebootRequired:
                    log.Warning($"Instance {e.Instance.InstanceName} requested a restart.");
                    await e.Instance.Start();
                    break;
                case AMPExitCode.UpdateRequired:
                case AMPExitCode.AutoUpdateRequired:
                    log.Warning($"Instance {e.Instance.InstanceName} requested an update.");
                    // The upgrade is awaited before the restart, so the instance comes back on the
                    // new version.
                    await im.UpgradeInstance(e.Instance.InstanceID);
                    await e.Instance.Start();
                    break;
            }
        }
        catch(Exception ex) {
            log.Error($"An error occurred while handling the exit of instance {e.Instance.InstanceName}.");
            log.WriteException(ex);
        }
    }

    private void Im_AfterDestroyInstance(object sender, InstanceManagerPlugin.InstanceEventArgs e) {
        // Performs a full rebuild instead of a merge, then removes the destroyed instance's
        // virtual directory and cancels its polling.
        RefreshInstances();

        vds?.RemoveDirectory(e.Instance.InstanceName);
        CancelInstancePolling(e.Instance.InstanceID);
    }

    private void Im_InstanceStateChange(object sender, InstanceManagerPlugin.InstanceEventArgs e) {
        // A summary not yet in the list, for example during creation, is ignored until a later
        // refresh adds it.
        var sum = Instances.Find(i => i.InstanceID == e.Instance.InstanceID);
        if(sum is null) {
            return;
        }

        // Updates the shared summary object in place, so the list published through `Instances`
        // sees the change without being reassigned.
        InstanceManagerPlugin.InstanceSummary.UpdateFrom(e.Instance, sum);

        messages.Push("instupdate", new InstanceUpdateMessage(sum.InstanceID, sum, instanceInfo.InstanceId), MessageClass.Detailed,
            InstanceManagerPlugin.InstanceExtensions.GetNodeName(sum, WebMethods.InstancePermissions.Manage));

        // Cancel polling if the instance is no longer running
        if(!e.Instance.Running) {
            CancelInstancePolling(e.Instance.InstanceID);
            return;
        }
    }

    private void Im_CreateInstanceStateChanged(object sender, InstanceManagerPlugin.CreateInstanceStateChangedEventArgs e) {
        // Fires on cancelled and failed creations as well as finished ones. In each case the
        // summaries are rebuilt and the created instance's path is registered as a virtual
        // directory.
        if(Array.Exists(FinishedStages, stage => e.NextStage == stage)) {
            RefreshInstances();
            messages.Push("refresh", e.CreatedInstance.InstanceID);

            vds?.RegisterDirectory(e.CreatedInstance.InstanceName, new DirectoryInfo(e.CreatedInstance.Path));
        }
    }

    /// <summary>
    /// `config` is the only settings store this module exposes.
    /// </summary>
    public override IEnumerable<SettingStore> SettingStores => new[] { config };

    internal void UpdateLocalDatastores() {
        // Replaces the local datastore summaries wholesale and tells clients to refresh.
        this.methods.local.Datastores = this.datastoreManager.GetDatastoreSummaries();
        this.messages.Push("refresh");
    }
        
    /// <summary>
    /// Unknown IDs are ignored. A known source is cancelled and then removed, so a second call for
    /// the same ID does nothing.
    /// </summary>
    void CancelInstancePolling(Guid instanceId) {
        lock(instancePollingTokens) {
            if(instancePollingTokens.TryGetValue(instanceId, out CancellationTokenSource source)) {
                source.Cancel();
                _ = instancePollingTokens.Remove(instanceId);
            }
        }
    }

    /// <summary>
    /// Merges the instance manager's current state into the existing summaries instead of
    /// rebuilding them. For example, summaries A and B against manager instances B and C gives one
    /// removed and one added. That sends a single "refresh", suppresses per-summary "instupdate"
    /// messages, and invalidates the permissions cache.
    /// </summary>
    void UpdateSummaries() {
        if(im == null)
            return;

        lock(instanceLockObject) {
            // The flag is held true for the whole merge and cleared before the lock is released.
            im.SuppressDockerPsOnEveryInstanceRunningCheck = true;
            im.RefreshRunningDockerInstances();
            // Works on a copy, so readers keep seeing the old list until the assignment below.
            var updated = new List<InstanceManagerPlugin.InstanceSummary>(Instances);
            var removed = updated.RemoveAll(s => !im.Instances.Any(i => i.InstanceID == s.InstanceID));
            var newSums = im.Instances.Where(i => !updated.Exists(s => s.InstanceID == i.InstanceID)).Select(i => InstanceManagerPlugin.InstanceSummary.CreateFrom(i)).ToList();
            var added = newSums.Count;
            var sendRefresh = true;
            // When anything was added, the single "refresh" message covers every change, so the
            // loop below stays quiet.
            if(newSums.Count > 0) {
                this.messages.Push("refresh");
                sendRefresh = false;
                updated.AddRange(newSums);
            }

            // Assigning through the property republishes the ordering to the web methods before
            // the per-summary updates. Those updates change the same summary objects, so they
            // remain visible afterwards.
            this.Instances = updated;

            foreach(var s in updated) {
                var match = im.Instances.FirstOrDefault(i => i.InstanceID == s.InstanceID);
                if(match != null) {
                    if(s.UpdateFrom(match) && sendRefresh)
                        messages.Push("instupdate", new InstanceUpdateMessage(s.InstanceID, s, instanceInfo.InstanceId), MessageClass.Detailed,
                            InstanceManagerPlugin.InstanceExtensions.GetNodeName(match, WebMethods.InstancePermissions.Manage));
                }
            }

            im.SuppressDockerPsOnEveryInstanceRunningCheck = false;

            // The permissions cache is invalidated only when the set of instances actually
            // changed.
            if((removed + added) > 0)
                methods.InvalidateInstancePermissionsCache();
        }
    }
        
    /// <summary>
    /// Discards all existing summaries and rebuilds them from the instance manager. It is called
    /// from the startup thread, after a destroy, at the end of a creation, and from Reload.
    /// </summary>
    void RefreshInstances() {
        lock(instanceLockObject) {
            im.RefreshRunningDockerInstances();
            im.SuppressDockerPsOnEveryInstanceRunningCheck = true;
            this.Instances =
                im.Instances.Select(InstanceManagerPlugin.InstanceSummary.CreateFrom).ToList();

            methods?.InvalidateInstancePermissionsCache();

            // Lazily evaluated, so the check against registered directories happens while
            // RegisterRange enumerates it.
            IEnumerable<InstanceManagerPlugin.AMPInstanceBase> unregistered =
                im.Instances.Where(
                    i => !vds.Directories.Any(d => d.Key == i.InstanceName));
            vds?.RegisterRange(unregistered.Select(
                    i => new KeyValuePair<string, DirectoryInfo>(
                        i.InstanceName, new DirectoryInfo(i.Path))));
            messages.Push("refresh");
            im.SuppressDockerPsOnEveryInstanceRunningCheck = false;
        }
    }

    public void Tick(object sender, EventArgs e) {
        // Remote updates and the config-store refresh run on the thread pool without being
        // awaited, while the summary merge runs on the calling thread. The store refresh limits
        // itself to once per 30 minutes.
        _ = Task.Run(() => rm.UpdateAll());
        _ = Task.Run(() => RefreshRemoteConfigStores());
        UpdateSummaries();
    }

    public void Reload() {
        // Unlike Tick, this does a full rebuild instead of a merge.
        _ = Task.Run(() => rm.UpdateAll());
        RefreshInstances();
    }

    public static RepoMirror GetRepoMirror(string ownerName, string repoName) {
        // May return null, and callers check for that before using the mirror.
        return RepoMirrors.Get(ownerName, repoName);
    }

    public async Task<List<ConfigStoreInfo>> GetRemoteConfigStores() {
        var dataStoreInfo = new List<ConfigStoreInfo>();

        // Iterates over a ToList copy because entries can be replaced in the underlying list
        // during the loop.
        foreach(var repo in config.ADS.ConfigurationRepositories.ToList()) {
            if(string.IsNullOrWhiteSpace(repo)) {
                continue;
            }

            // Entries look like "owner/repo" or "owner/repo:branch". Blank entries or entries that
            // do not match are skipped without warning.
            var match = MatchRepoRegex.Match(repo);
            if(!match.Success) {
                continue;
            }

            var ownerName = match.Groups["owner"].Value;
            var repoName = match.Groups["repo"].Value;
            var branchName = match.Groups["branch"].Value;
            var mirror = GetRepoMirror(ownerName, repoName);

            // Without a branch, the default branch is looked up and the entry is rewritten.
            // "owner/repo" whose default branch is "main" becomes "owner/repo:main" at the end of
            // the list.
            if(!match.Groups["branch"].Success) {
                // Update branch name if not specified
                branchName = await GetRepoDefaultBranchName(ownerName, repoName);
                config.ADS.ConfigurationRepositories.Remove(repo);
                config.ADS.ConfigurationRepositories.Add($"{ownerName}/{repoName}:{branchName}");
            }

            // "owner/repo:main" gives "owner-repo-main", and an empty branch gives "owner-repo". A
            // branch such as "feature/x" produces a name containing '/', which
            // RefreshRemoteConfigStores then skips.
            var targetDirName = string.IsNullOrWhiteSpace(branchName) ? ownerName + "-" + repoName : $"{ownerName}-{repoName}-{branchName}";
            dataStoreInfo.Add(new ConfigStoreInfo() {
                OriginalRepoName = repo,
                BranchName = branchName,
                OwnerName = ownerName,
                RepoName = repoName,
                TargetDirName = targetDirName,
                MirrorGitUrl = mirror?.GitUrl,
                MirrorZipUrl = mirror != null && string.Equals(branchName, mirror.DefaultBranch, StringComparison.OrdinalIgnoreCase) ? mirror.ZipUrl : null
            });
        }

        return dataStoreInfo;
    }

    [ScheduleableTask("Refresh remote config stores", "ADS")]
    internal async Task RefreshRemoteConfigStores(bool noRateLimit = false, bool forceClean = false) {

        if(!noRateLimit) {
            // Prevent this from running every Tick, this limits it to twice an hour
            if(DateTime.UtcNow.Subtract(lastRemoteStoreRefresh) < RemoteStoreRefreshInterval) {
                return;
            }
        }
        // The timestamp is set before any work, so a run that fails or finds no templates
        // directory still restarts the 30-minute interval.
        lastRemoteStoreRefresh = DateTime.UtcNow;

        var templateDir = new DirectoryInfo(DeployTemplatesPath);
        if(!templateDir.Exists) {
            log.Warning($"Templates directory {DeployTemplatesPath} does not exist. Skipping refresh...");
            return;
        }

        RunningTask task = tasks.CreateTask("Updating remote sources", "Fetching latest configurations...", true, true);
        var refreshCancellation = new CancellationTokenSource();
        try {
            // Cancelling the running task cancels the token used for the lock wait and for the
            // checks between directories and repositories.
            EventHandler<EventArgs> cancelHandler = (sender, e) => refreshCancellation.Cancel();
            task.OnCancel += cancelHandler;

            // Track repos that failed to update
            var failedRepos = new List<string>();
            bool lockTaken = false;

            try {
                // `lockTaken` records whether this call owns the static lock, so the finally block
                // releases only a lock it acquired.
                await refreshLock.WaitAsync(refreshCancellation.Token);
                lockTaken = true;

                // Get a list of remote sources and delete anything that exists locally, but isn't in the list
                var remoteRepositories = await GetRemoteConfigStores();

                // Deletes every template folder that neither starts with LOCAL nor matches a
                // configured target name, compared case-insensitively. A failed deletion is logged
                // and the loop continues.
                foreach(var dir in templateDir.GetDirectories()) {
                    refreshCancellation.Token.ThrowIfCancellationRequested();
                    if(dir.Name.StartsWith("LOCAL", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    if(remoteRepositories.Exists(repo => repo.TargetDirName.Equals(dir.Name, StringComparison.OrdinalIgnoreCase))) {
                        continue;
                    }
                    try {
                        log.Warning($"Removing template directory {dir.Name} - it isn't one of the configured repositories. Prefix a directory name with LOCAL to keep your own templates.");
                        Utilities.DeleteDirectoryForce(dir.FullName);
                    }
                    catch(Exception e) {
                        log.Warning($"Failed to remove directory {dir.Name}");
                        log.WriteException(e);
                    }
                }

                foreach(var repo in remoteRepositories) {

                    refreshCancellation.Token.ThrowIfCancellationRequested();

                    // These checks keep each target a single folder directly under the templates
                    // path, and stop a repository from overwriting a LOCAL folder.
                    if(repo.TargetDirName.Contains("..")) {
                        continue;
                    }
                    if(repo.TargetDirName.Contains('/')) {
                        continue;
                    }
                    if(repo.TargetDirName.StartsWith("LOCAL", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    log.Info($"Updating remote source {repo}");

                    try {
                        // A failure is recorded and the loop moves on, so one bad repository does
                        // not stop the others.
                        var result = await DownloadFromGit(task, repo, forceClean);
                        if(!result.Status) {
                            log.Warning($"Failed to update {repo}: {result.Reason}");
                            failedRepos.Add(repo.ToString());
                            continue;
                        }
                    }
                    catch(Exception e) {
                        log.Warning($"Failed to update {repo}");
                        log.WriteException(e);
                        failedRepos.Add(repo.ToString());
                        continue;
                    }

                    // Checked after each repository, so cancellation takes effect between
                    // downloads.
                    if(task.CancelPending) {
                        break;
                    }
                }
            }
            catch(OperationCanceledException) {
                task.End(TaskState.Cancelled, "Remote config store refresh cancelled.");
            }
            catch(Exception e) {
                log.WriteException(e);
                task.End(TaskState.Failed, "Failed to refresh configuration stores. Check the Deployment Log for more details.");
            }
            finally {
                task.OnCancel -= cancelHandler;

                // Ensure we didn't fail, then fill in summary
                if(!task.EndTime.HasValue) {
                    if(failedRepos.Count > 0) {
                        task.End(TaskState.Failed, $"Failed to update {string.Join(", ", failedRepos)}. Check the Deployment Log for more details.");
                    }
                    else {
                        task.End(TaskState.Completed, "");
                    }
                }

                // The app cache refresh and the "refreshAppList" message happen on every path,
                // including cancellation before the lock was taken.
                methods.RefreshAppCache();

                if(lockTaken) {
                    refreshLock.Release();
                }

                messages.Push("refreshAppList");
            }
        }
        finally {
            refreshCancellation?.Dispose();
        }

    }

    private async Task<ActionResult> DownloadFromGit(RunningTask task, ConfigStoreInfo repo, bool forceClean = false) {
        // Looks for git on PATH. When git is not found, the method skips the git branch and falls
        // through to the zip download below.
        string gitPath = OperatingSystem.IsWindows() ? Utilities.GetEnvPathContaining("git.exe") : Utilities.GetEnvPathContaining("git");
        bool hasGit = gitPath != null;
        var dirInfo = new DirectoryInfo(Path.Combine(DeployTemplatesPath, repo.TargetDirName));

        // Deleting first also forces the git path to clone instead of pull.
        if(forceClean) {
            Utilities.DeleteDirectoryForce(dirInfo.FullName);
        }

        // Returns git's exit code and sends each output line to the callback. The environment and
        // timeout come from GitNonInteractiveEnv and GitTimeoutMs.
        Task<int> TryGitWithOutputAsync(string args, string workingDirectory, Action<string> output) {
            return Utilities.RunUtilityAsync(gitPath, args, workingDirectory, null, false, GitNonInteractiveEnv, GitTimeoutMs, false, output, false);
        }

        string CloneArgs(string url) {
            // With branch "main" and target "o-r-main", this yields "clone --branch main <url>
            // o-r-main". The target is relative to the working directory, which is the templates
            // path.
            return $"clone {(!string.IsNullOrWhiteSpace(repo.BranchName) ? "--branch " + repo.BranchName : string.Empty)} {url} {repo.TargetDirName}";
        }

        if(hasGit) {
            string remoteUrl = repo.GitUrl;
            bool clone = false;
            string cloneCommand;
            string workingDirectory;
            if(Directory.Exists(Path.Combine(dirInfo.FullName, ".git"))) {
                log.Info($"Updating existing remote source {remoteUrl}...");
                workingDirectory = Path.Combine(DeployTemplatesPath, repo.TargetDirName);

                // Repoint the existing repo's origin so refresh picks up GitHub URLs on repos cloned before GitHub became the primary
                var currentOrigin = new StringBuilder();
                var getOriginResult = await TryGitWithOutputAsync("remote get-url origin", workingDirectory, args => currentOrigin.AppendLine(args));
                // The comparison trims the output and ignores case. A failed get-url leaves the
                // origin untouched, and a failed set-url only logs a warning.
                if(getOriginResult == 0 && !currentOrigin.ToString().Trim().Equals(remoteUrl, StringComparison.OrdinalIgnoreCase)) {
                    log.Info($"Repointing {repo.TargetDirName} from {currentOrigin.ToString().Trim()} to {remoteUrl}");
                    var setOriginResult = await TryGitWithOutputAsync("remote set-url origin " + remoteUrl, workingDirectory, args => log.ConsoleOutput(args));
                    if(setOriginResult != 0) {
                        log.Warning($"Failed to repoint {repo} at {remoteUrl} with error code {setOriginResult}. Continuing with the existing origin.");
                    }
                }

                // The hard reset and clean discard local edits and untracked files so the pull
                // below can apply cleanly. Their failures are logged but do not stop the pull.
                var resetResult = await TryGitWithOutputAsync("reset --hard", workingDirectory, args => log.ConsoleOutput(args));
                if(resetResult != 0) {
                    log.Warning($"git reset failed on repo {repo} with error code {resetResult}");
                }
                var cleanResult = await TryGitWithOutputAsync("clean -fd", workingDirectory, args => log.ConsoleOutput(args));
                if(cleanResult != 0) {
                    log.Warning($"git clean failed on repo {repo} with error code {cleanResult}");
                }
                cloneCommand = "pull";
            }
            else {
                // A folder without a .git directory is deleted so the clone has an empty target.
                if(dirInfo.Exists) {
                    log.Info($"{repo.TargetDirName} already exists but isn't a initialized git repo. Removing...");
                    Utilities.DeleteDirectoryForce(dirInfo.FullName);
                }
                cloneCommand = CloneArgs(remoteUrl);
                workingDirectory = DeployTemplatesPath;
                clone = true;
            }

            int gitResult = await TryGitWithOutputAsync(cloneCommand, workingDirectory, args => log.ConsoleOutput(args));
            // The retry happens only when a mirror URL exists. A failed clone's partial folder is
            // deleted first, while a pull retry pulls straight from the GitHub URL and branch
            // without changing origin.
            if(gitResult != 0 && repo.MirrorGitUrl != null) {
                // Fall back to GitHub if the mirror is down
                log.Warning($"git failed against the mirror for {repo} with error code {gitResult}. Retrying from GitHub...");
                if(clone) {
                    Utilities.DeleteDirectoryForce(dirInfo.FullName);
                    cloneCommand = CloneArgs(repo.GitHubGitUrl);
                }
                else {
                    cloneCommand = "pull " + repo.GitHubGitUrl + (!string.IsNullOrWhiteSpace(repo.BranchName) ? " " + repo.BranchName : string.Empty);
                }
                gitResult = await TryGitWithOutputAsync(cloneCommand, workingDirectory, args => log.ConsoleOutput(args));
            }

            // When cloning, pin pull.rebase to false so `git pull` doesn't need $GIT_EDITOR
            if(gitResult == 0 && clone) {
                // The exit code of this setting is ignored and does not affect the result.
                _ = await TryGitWithOutputAsync("config pull.rebase false", dirInfo.FullName, args => log.ConsoleOutput(args));
            }

            return gitResult == 0 ? ActionResult.Success : ActionResult.FailureReason($"git failed on repo {repo} with error code {gitResult}");
        }

        // Download candidates in order - the mirror 504s/timeouts under symbol floods so GitHub is the fallback
        List<string> candidateZips = new();
        // The mirror zip is tried first when one is set, and the GitHub zip is always the last
        // candidate.
        if(!string.IsNullOrWhiteSpace(repo.MirrorZipUrl)) {
            candidateZips.Add(repo.MirrorZipUrl);
        }
        candidateZips.Add(repo.GitHubZipUrl);
        // The archive is written next to the process working directory and named after the target
        // folder.
        var archive = repo.TargetDirName + ".zip";
        string usedUrl = null;
        foreach(var candidateUrl in candidateZips) {
            // The first successful download wins, and `usedUrl` stays null only if every candidate
            // failed.
            if(await Utilities.DownloadFileWithProgressAsync(candidateUrl, archive, task, false, "CaldaNix-AMP/2")) {
                usedUrl = candidateUrl;
                break;
            }
            log.Warning($"Failed to download configuration store for {repo} from {candidateUrl}");
        }
        if(usedUrl == null) {
            return ActionResult.FailureReason($"Failed to download repository for {repo}");
        }
        try {
            // The archive's root folder is renamed to the target name while extracting, and any
            // existing folder of that name is replaced.
            await Utilities.ExtractZipArchiveAsync(
                      archive,
                      DeployTemplatesPath,
                      archiveRootEntryPath: GetArchiveRootEntryPath(archive, repo),
                      finalRootDirectoryName: repo.TargetDirName,
                      overwriteFiles: true,
                      deleteExistingFolderOnOverwrite: true);

        }
        catch(Exception e) {
            log.Warning($"Unable to refresh configuration store for {repo}. Please install 'git' or check your network connection.");
            log.WriteException(e);
            return ActionResult.FailureReason($"Failure downloading configuration store for {repo}");
        }
        finally {
            // The archive is deleted whether extraction succeeded or not.
            File.Delete(archive);
        }

        return ActionResult.Success;
    }

    string GetArchiveRootEntryPath(string archivePath, ConfigStoreInfo repo) {
        try {
            using var archive = ZipFile.OpenRead(archivePath);
            // Take(2) is enough to tell whether the archive has exactly one top-level folder. A
            // single root such as "repo-main" is returned as is.
            var rootEntries = archive.Entries
                .Select(e => e.FullName.Replace('\\', '/').Split('/')[0])
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.Ordinal)
                .Take(2)
                .ToList();

            if(rootEntries.Count == 1) {
                return rootEntries[0];
            }
        }
        catch(Exception e) {
            log.Debug($"Unable to determine archive root for {repo}: {e.Message}");
        }
#pragma warning disable CS8603
        // The fallback is "repo-branch" with slashes turned into hyphens, so repo "configs" on
        // "feature/x" gives "configs-feature-x". A null branch gives "configs-".
        return repo.RepoName + "-" + repo.BranchName?.Replace('/', '-');
#pragma warning restore CS8603

    }

    static HttpClient CreateGitHubClient() {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CaldaNix-AMP/2");
        return client;
    }

    /// <summary>
    /// Prefers the mirror's default branch, then the cache, then the GitHub API. Any failure
    /// returns "main" without caching it. A response without default_branch also yields "main", but
    /// that result is cached.
    /// </summary>
    public static async Task<string> GetRepoDefaultBranchName(string OwnerName, string RepoName) {
        var mirror = GetRepoMirror(OwnerName, RepoName);
        if(mirror != null) {
            return mirror.DefaultBranch;
        }

        var repoKey = OwnerName + "/" + RepoName;
        if(defaultBranchCache.TryGetValue(repoKey, out var cachedBranch)) {
            return cachedBranch;
        }

        string branchName = "main";
        try {
            string requestUri = "https://api.github.com/repos/" + OwnerName + "/" + RepoName;

            HttpResponseMessage response = await client.GetAsync(requestUri);
            response.EnsureSuccessStatusCode();

            var gitHubRepo = JsonConvert.DeserializeObject<GitHubRepo>(await response.Content.ReadAsStringAsync());
            if(!string.IsNullOrWhiteSpace(gitHubRepo?.DefaultBranch)) {
                branchName = gitHubRepo.DefaultBranch;
            }
        }
        catch {
            return branchName;
        }

        defaultBranchCache[repoKey] = branchName;
        return branchName;
    }

    /// <summary>
    /// Owner and repo allow word characters and hyphens. The optional branch after ':' may also
    /// contain '/'.
    /// </summary>
    [GeneratedRegex(@"^(?<owner>[\w\-]+)\/(?<repo>[\w\-]+)(:(?<branch>[\w\-\/]+))?$")]
    private static partial Regex RepoMatchNameRegex();

    public void Dispose() {
        // Disposes the local instance manager and the remote controller.
        im?.Dispose();
        rm?.Dispose();
    }

    /// <summary>
    /// Maps only the default_branch field of the GitHub repository response.
    /// </summary>
    private class GitHubRepo {
        [JsonProperty("default_branch")]
        public string DefaultBranch { get; set; }
    }
}
#pragma warning restore CS1998
