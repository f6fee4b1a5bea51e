/*
 * Keeps a registry of remote ADS targets and keeps each target's instance list current. Targets
 * are loaded from the data store when the controller is built, and `Add`, `Remove` and
 * `UpdateInfo` change the list and the store. `UpdateRemoteInstancesList` does the per-target
 * work: it builds the `RemoteInstanceManager` when needed, logs in with a requested token, pushes
 * settings, starts a `RemoteTasksMonitor` and fetches the instances. It is driven by polling in
 * `UpdateAll`, by monitor callbacks (`UpdateSingle` and `ApplyDeltaAndNotify`) and by manager
 * state events. `RemoteInstancesLock` guards the target list and the per-target semaphore map.
 * Each target's semaphore serializes updates with `DropConnection` and `Dispose`.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using InstanceManagerPlugin;
using ModuleShared;

namespace ADSModule
{
    public sealed partial class RemoteADSController : IDisposable
    {
        /// <summary>
        /// Limit passed to the monitor's `WaitForEnd` whenever a target's manager awaits a task
        /// running on that target.
        /// </summary>
        private static readonly TimeSpan RemoteTaskWaitLimit = TimeSpan.FromMinutes(30);
        private readonly IDataStoreProvider data;
        private readonly ILogger log;
        private readonly IRunningTasksManager tasks;
        private readonly IPluginMessagePusher messages;
        private readonly ITokenRequester tokens;
        private readonly ADSConfig config;
        private readonly IAMPInstanceInfo info;
        /// <summary>
        /// The in-memory target list. Every read and write of it happens under
        /// `RemoteInstancesLock`, and callers get copies, so they can enumerate without holding the
        /// lock.
        /// </summary>
        private readonly List<RemoteADSInstance> RemoteInstances = new List<RemoteADSInstance>();
        private readonly object RemoteInstancesLock = new object();
        /// <summary>
        /// One single-slot semaphore per target id, created on first use by `GetRemoteUpdateLock`.
        /// `Dispose` waits on each one and then disposes it.
        /// </summary>
        private readonly Dictionary<Guid, SemaphoreSlim> RemoteUpdateLocks = new Dictionary<Guid, SemaphoreSlim>();
        /// <summary>
        /// Single-slot gate. `UpdateAll` tries it with a zero timeout, so an overlapping cycle is
        /// dropped rather than queued.
        /// </summary>
        private readonly SemaphoreSlim updateAllLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Handed to every `RemoteTasksMonitor` this controller creates.
        /// </summary>
        private readonly System.Action<object, ModuleShared.EventArgs<ModuleShared.MetricsInfoPacket>> metricsCallback;

        /// <summary>
        /// Invoked after a target is removed or edited, when a new manager is built, and when an
        /// update reports added or removed instances.
        /// </summary>
        public System.Action InvalidatePermissions { get; internal set; }
        public event System.EventHandler<ModuleShared.EventArgs<RemoteADSInstance>> InstanceListChanged;
        public event System.EventHandler<ModuleShared.EventArgs<RemoteADSInstance>> InstanceStateChanged;
        public IEnumerable<RemoteADSInstance> Remotes
        {
            get
            {
                lock (RemoteInstancesLock)
                {
                    // Builds a new array while the lock is held, so later `Add` or `Remove` calls
                    // cannot disturb a caller that is enumerating it.
                    return [.. RemoteInstances];
                }
            }
        }

        /// <summary>
        /// No target is contacted here. Connections are made lazily by the first
        /// `UpdateRemoteInstancesList` call for each target.
        /// </summary>
        public RemoteADSController(IDataStoreProvider data, ITokenRequester tokens, ILogger log, IRunningTasksManager tasks, IPluginMessagePusher messages, ADSConfig config, IAMPInstanceInfo info, System.Action<object, ModuleShared.EventArgs<ModuleShared.MetricsInfoPacket>> MetricsCallback)
        {
            this.data = data;
            this.log = log;
            this.tasks = tasks;
            this.messages = messages;
            this.tokens = tokens;
            this.config = config;
            this.info = info;
            this.metricsCallback = MetricsCallback;

            // Must run before `RefreshInstancesFromDatastore` reads records of this type.
            data.RegisterRecordType<RemoteADSInstance>();

            RefreshInstancesFromDatastore();
        }

        /// <summary>
        /// Visits targets one at a time in snapshot order and skips targets that have no manager
        /// yet. For example, with three targets where the second and third fail, the third's result
        /// is returned: each failure overwrites the previous one.
        /// </summary>
        public async Task<ActionResult> ExtractToAllInstances(string SourceArchive)
        {
            var targets = GetRemoteSnapshot();
            // A target that fails is reported once every target has been tried.
            ActionResult failure = null;
            foreach (var iw in targets)
            {
                if (iw.RemoteIM is not null)
                {
                    var result = await iw.RemoteIM.ExtractToAllInstances(SourceArchive);
                    if (!result.Status)
                        failure = result;
                }
            }
            return failure ?? ActionResult.Success;
        }

        /// <summary>
        /// Copy taken under the lock, so awaiting per-target work afterwards never holds
        /// `RemoteInstancesLock`.
        /// </summary>
        private List<RemoteADSInstance> GetRemoteSnapshot()
        {
            lock (RemoteInstancesLock)
            {
                return RemoteInstances.ToList();
            }
        }

        /// <summary>
        /// `Find` returns null when no target has this id. Callers check for that.
        /// </summary>
        private RemoteADSInstance? GetRemote(Guid instanceId)
        {
            lock (RemoteInstancesLock)
            {
                return RemoteInstances.Find(r => r.InstanceId == instanceId);
            }
        }

        private SemaphoreSlim GetRemoteUpdateLock(Guid instanceId)
        {
            lock (RemoteInstancesLock)
            {
                // The lookup and the insert happen under one lock, so two concurrent callers for
                // the same id always get the same semaphore.
                if (!RemoteUpdateLocks.TryGetValue(instanceId, out var semaphore))
                {
                    semaphore = new SemaphoreSlim(1, 1);
                    RemoteUpdateLocks[instanceId] = semaphore;
                }
                return semaphore;
            }
        }

        /// <summary>
        /// Appends to the list rather than replacing it. It is called once, from the constructor.
        /// </summary>
        private void RefreshInstancesFromDatastore()
        {
            var dsRemotes = data.Get<RemoteADSInstance>().ToList();
            // Every stored record is flagged as remote before it is exposed.
            dsRemotes.ForEach(r => r.IsRemote = true);
            lock (RemoteInstancesLock)
            {
                RemoteInstances.AddRange(dsRemotes);
            }
            log.Debug($"Loaded {dsRemotes.Count} remote targets from Datastore");
        }

        /// <summary>
        /// Used as the monitor callback. An unknown target, or one without a manager, returns
        /// `Success` without connecting. Otherwise the full update runs, including its five-second
        /// skip check.
        /// </summary>
        internal async Task<ActionResult> UpdateSingle(Guid Id)
        {
            var instance = GetRemote(Id);
            if (instance?.RemoteIM is null)
            {
                return ActionResult.Success;
            }

            return await UpdateRemoteInstancesList(instance);
        }

        public async Task PushAllRefreshSettings()
        {
            // Only logged-in targets can take the settings; the others get them after their login.
            var targets = GetRemoteSnapshot()
                .Where(r => r.RemoteIM?.IsLoggedIn == true)
                .OrderBy(r => r.FriendlyName)
                .ToList();
            foreach (var RTarg in targets)
            {
                // Awaited one target at a time, so a slow target delays the ones after it.
                await this.PropogateSettings(RTarg);
            }
        }

        /// <summary>
        /// Refreshes instance data across all remote targets. Skips remote instances whose
        /// WebSocket push updates are current to avoid redundant network calls.
        /// </summary>
        internal async Task UpdateAll()
        {
            // Prevent concurrent poll cycles from overlapping.
            // If a previous cycle is still running, skip this one.
            if (!await this.updateAllLock.WaitAsync(millisecondsTimeout: 0))
            {
                this.log?.Debug("Skipping poll cycle - the previous one is still running.");
                return;
            }

            try
            {
                // Sorting the snapshot gives each poll cycle a stable, name-based order.
                var targets = this.GetRemoteSnapshot()
                    .OrderBy(r => r.FriendlyName)
                    .ToList();
                foreach (var RTarg in targets)
                {
                    if (RTarg.PushIsCurrent)
                    {
                        // Skip poll-driven updates for remote instances where WebSocket push is current.
                        this.log?.Debug($"Skipping poll-driven update for remote instance '{RTarg.FriendlyName}' ({RTarg.InstanceId}) - " +
                            $"WebSocket push is current (LastPushUpdate: {RTarg.LastPushUpdate:yyyy-MM-dd HH:mm:ss}, throttle interval: {RTarg.PushUpdateThrottleInterval.TotalSeconds}s)");
                        continue;
                    }
                    
                    // WebSocket push is stale or unavailable, perform poll-driven update
                    this.log?.Debug($"Performing poll-driven update for remote instance '{RTarg.FriendlyName}' ({RTarg.InstanceId}) - " +
                        $"WebSocket push is stale or unavailable (LastPushUpdate: {RTarg.LastPushUpdate:yyyy-MM-dd HH:mm:ss})");
                    try
                    {
                        // Stamped before the call, so it records the attempt even when the update
                        // fails or throws.
                        RTarg.LastPollUpdate = DateTime.UtcNow;
                        var result = await this.UpdateRemoteInstancesList(RTarg);
                        if (!result.Status)
                        {
                            this.log?.Info($"Failed to update {RTarg.FriendlyName} - {result.Reason}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching per target keeps one bad target from stopping the rest of the
                        // cycle.
                        this.log?.Warning($"Poll-driven update for {RTarg.FriendlyName} threw: {ex.Message}");
                        log?.WriteExceptionDebug(ex);
                    }
                }
            }
            finally
            {
                // Released in `finally` so a thrown exception cannot leave every later cycle
                // skipped.
                this.updateAllLock.Release();
            }
        }

        /// <summary>
        /// The target leaves the list under the lock, but its connection is torn down only after
        /// the lock is released. `DropConnection` can block waiting for an in-flight update, and
        /// that update itself takes `RemoteInstancesLock` through `GetRemote`.
        /// </summary>
        public ActionResult Remove(Guid InstanceId)
        {
            RemoteADSInstance DelInst;
            lock (RemoteInstancesLock)
            {
                DelInst = RemoteInstances.Find(ri => ri.InstanceId == InstanceId);
                if (DelInst is null)
                {
                    // Nothing is deleted or invalidated when the id is unknown.
                    return ActionResult.FailureReason("No target has been registered with the given InstanceID");
                }
                RemoteInstances.Remove(DelInst);
            }
            DropConnection(DelInst);
            data.Delete(DelInst);
            InvalidatePermissions?.Invoke();
            return ActionResult.Success;
        }

        /// <summary>
        /// Overwrites the target's details in place and drops its connection, so the next update
        /// builds a new manager for the new URL. The state is reset to `Pending`, the change is
        /// persisted, and a background update starts. `Success` is returned before that update
        /// finishes.
        /// </summary>
        internal ActionResult UpdateInfo(Guid InstanceId, string FriendlyName, Uri Url, string Description, List<string>? Tags)
        {
            var remote = GetRemote(InstanceId);
            if (remote is null)
            {
                return ActionResult.FailureReason("No target has been registered with the given InstanceID");
            }
            remote.FriendlyName = FriendlyName;
            remote.URL = Url;
            remote.Description = Description;
            remote.Tags = Tags;
            DropConnection(remote);
            remote.State = RemoteInstanceState.Pending;
            data.Update(remote);
            InvalidatePermissions?.Invoke();
            // `SuppressFlow` keeps the caller's execution context (for example `AsyncLocal`
            // values) out of the background task. The task is not awaited, so its result and any
            // exception are not seen here.
            using (System.Threading.ExecutionContext.SuppressFlow())
            {
                Task.Run(async () =>
                {
                    return await UpdateRemoteInstancesList(remote);
                });
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Disposes the target's monitor and connection once an update of it that is under way has
        /// ended.
        /// </summary>
        private void DropConnection(RemoteADSInstance remote)
        {
            // A synchronous `Wait`: it blocks the calling thread until any
            // `UpdateRemoteInstancesList` running for this target releases the semaphore. The
            // manager is therefore never disposed in the middle of an update.
            var updateLock = GetRemoteUpdateLock(remote.InstanceId);
            updateLock.Wait();
            try
            {
                remote.TasksMonitor?.Dispose();
                remote.TasksMonitor = null;
                remote.RemoteIM?.Dispose();
                remote.RemoteIM = null;
            }
            finally
            {
                updateLock.Release();
            }
        }

        /// <summary>
        /// Registers a target without contacting it. The state stays at its default until the first
        /// update runs.
        /// </summary>
        public ActionResult Add(Guid InstanceId, string FriendlyName, string Host, int Port, bool IsHTTPS)
        {
            var RInfo = new RemoteADSInstance
            {
                InstanceId = InstanceId,
                FriendlyName = FriendlyName,
                Host = Host,
                Port = Port,
                IsHTTPS = IsHTTPS,
                CanCreate = true,
                IsRemote = true,
            };
            
            lock (RemoteInstancesLock)
            {
                // The duplicate check and the insert share one lock, so two concurrent `Add` calls
                // with the same id cannot both succeed.
                if (RemoteInstances.Exists(r => r.InstanceId.Equals(InstanceId)))
                {
                    return ActionResult.FailureReason("A remote instance with the specified Instance ID already exists.");
                }
                RemoteInstances.Add(RInfo);
            }

            // Persisted outside the lock, and only reached when the id was new.
            this.data.Add(RInfo);

            return ActionResult.Success;
        }

        /// <summary>
        /// Dereferences `RemoteIM` with `!`, so it must only be called once the target has a
        /// manager. Every caller here calls it after a successful login.
        /// </summary>
        private async Task PropogateSettings(RemoteADSInstance Instance)
        {
            // A localhost auth server URL is not pushed, because that name would resolve on the
            // target machine rather than to this controller.
            if (this.config.Defaults.PropagateAuthServer && !this.config.Defaults.DefaultAuthServerURL.Host.Equals("localhost", StringComparison.CurrentCultureIgnoreCase))
            {
                await Instance.RemoteIM!.API.Core.SetConfig("ADSModule.Defaults.DefaultAuthServerURL", this.config.Defaults.DefaultAuthServerURL.ToString());
            }
            if (this.config.Defaults.PropogateRepos)
            {
                // The repository list is sent as JSON text, and the target is then asked to reload
                // its configuration stores from it.
                await Instance.RemoteIM!.API.Core.SetConfig("ADSModule.ADS.ConfigurationRepositories", JsonConvert.SerializeObject(this.config.ADS.ConfigurationRepositories));
                await Instance.RemoteIM!.API.ADSModule.RefreshRemoteConfigStores();
            }
        }


        /// <summary>
        /// Runs under the target's own semaphore, so polls, push callbacks, `UpdateInfo`'s
        /// background task, `DropConnection` and `Dispose` never overlap on one target. The steps,
        /// in order: skip-if-recent, disabled check, lazy manager creation, login, monitor setup,
        /// instance fetch, then fitness and permission checks.
        /// </summary>
        private async Task<ActionResult> UpdateRemoteInstancesList(RemoteADSInstance Instance)
        {
            if (Instance is null)
            {
                return ActionResult.FailureReason("Instance cannot be null.");
            }

            var updateLock = GetRemoteUpdateLock(Instance.InstanceId);
            await updateLock.WaitAsync();
            try
            {
                //so we dont keep reauthing every second if theres lots of simultaneous requests. (e.g. from websockets) this is really rough.
                if ((DateTime.UtcNow - Instance.LastUpdated).TotalSeconds < 5)
                {
                    return ActionResult.Success;
                }
    
                // A disabled target keeps whatever connection it has. Only its state changes.
                if (Instance.Disabled)
                {
                    Instance.State = RemoteInstanceState.Disabled;
                    return ActionResult.Success;
                }

                if (Instance.RemoteIM is null)
                {
                    // The reauth callback is bound to this exact manager object, so the callback
                    // can tell when it has been replaced.
                    Instance.RemoteIM = new InstanceManagerPlugin.RemoteInstanceManager(this.log, this.tasks, Instance.FriendlyName, Instance.URL);
                    Instance.RemoteIM.InstanceStateChanged += Instance_InstanceStateChanged;
                    Instance.State = RemoteInstanceState.UpdateInProgress;
                    Instance.RemoteIM.API.ReauthenticateCallback = CreateReauthCallback(Instance, Instance.RemoteIM);
                    Instance.RemoteIM.AwaitTargetTask = (Guid id) =>
                        Instance.TasksMonitor?.WaitForEnd(id, RemoteTaskWaitLimit) ?? Task.FromResult<ActionResult>(null);
                    this.InvalidatePermissions?.Invoke();
                }

                // Logs in again unless the manager is logged in and the target is `Online`. So an
                // `Offline` or `UpdateInProgress` target re-authenticates even when the manager
                // still reports a login.
                if (NeedsLogin(Instance.RemoteIM.IsLoggedIn, Instance.State))
                {
                    // An `Online` target keeps that state during re-login, so it does not flicker
                    // to `Connecting`.
                    if (Instance.State != RemoteInstanceState.Online) Instance.State = RemoteInstanceState.Connecting;
                    Instance.StateReason = "";
                    this.log.Debug($"Authenticating on {Instance.FriendlyName}...");
                    Instance.CurrentToken = await this.tokens.RequestTokenAsync("ADS Login", true, null, "UpdateRemoteInstancesList", true, Instance.InstanceId);
                    ActionResult result = await Instance.RemoteIM.Login("AMP_SYSTEM", "", Instance.CurrentToken);
                    // On failure the token and the login are cleared, so the next call starts a
                    // clean login. The instance list is not fetched.
                    if (!result.Status)
                    {
                        Instance.State = RemoteInstanceState.AuthFailure;
                        Instance.StateReason = result.Reason;
                        Instance.CurrentToken = null;
                        Instance.RemoteIM.ClearLogin();
                        this.log.Debug($"Failed to authenticate: {result.Reason}");
                        return result;
                    }
                    // Settings are pushed after every fresh login, not on the short path where the
                    // target was already logged in and `Online`.
                    await this.PropogateSettings(Instance);
                }

                if (Instance.RemoteIM.IsLoggedIn)
                {
                    // establish WS monitor, or reconnect if stale
                    if (Instance.TasksMonitor is null || !Instance.TasksMonitor.IsConnected)
                    {
                        try
                        {
                            // clean up stale socket before reconnect attempt
                            if (Instance.TasksMonitor is not null && !Instance.TasksMonitor.IsConnected)
                            {
                                log?.Debug($"Disconnecting stale WebSocket monitor for {Instance.FriendlyName}");
                                try
                                {
                                    Instance.TasksMonitor.Dispose();
                                }
                                catch (Exception disposeEx)
                                {
                                    log?.Warning($"Exception during disconnect for {Instance.FriendlyName}: {disposeEx.Message}");
                                }
                                finally
                                {
                                    Instance.TasksMonitor = null;
                                }
                            }
                            
                            log?.Debug($"Attempting to establish WebSocket monitor for {Instance.FriendlyName}...");
                            // `UpdateSingle` and `ApplyDeltaAndNotify` are the monitor's way back
                            // into this controller when the target pushes changes.
                            Instance.TasksMonitor = new RemoteTasksMonitor(Instance.RemoteIM.API, this.tasks, log, Instance.FriendlyName, Instance.InstanceId, this.messages, UpdateSingle, this.metricsCallback, Instance, ApplyDeltaAndNotify);
                            // `Connect` runs in the background, so the update continues without
                            // waiting for the socket.
                            StartMonitor(Instance.TasksMonitor, Instance.FriendlyName);
                            log?.Debug($"WebSocket monitor connection initiated for {Instance.FriendlyName}");
                        }
                        catch (Exception wsEx)
                        {
                            log?.Warning($"Failed to establish WebSocket monitor for {Instance.FriendlyName}, will retry on next update cycle.");
                            this.log.WriteException(wsEx);
                            // Clearing the field makes the next update try to create a monitor
                            // again.
                            Instance.TasksMonitor = null;
                        }
                    }
                }


                this.log.Debug($"Updating remote ADS {Instance.FriendlyName} on {Instance.Host}:{Instance.Port}");
                // Only reached with a logged-in manager, because a failed login returned earlier.
                var updateResult = await Instance.RemoteIM.UpdateInstances();

                if (updateResult.Status)
                {
                    // This timestamp feeds the five-second skip check at the top of the method.
                    Instance.LastUpdated = DateTime.UtcNow;
                    Instance.State = RemoteInstanceState.Online;
                    Instance.StateReason = "";
                    // Merges the manager's current instances into the existing summaries. With no
                    // manager, an empty array is merged instead.
                    Instance.Instances = InstanceManagerPlugin.InstanceSummary.UpdateFrom(Instance.RemoteIM?.Instances ?? Array.Empty<InstanceManagerPlugin.AMPInstanceBase>(), Instance.Instances);
                    InstanceStateChanged?.Invoke(this, new EventArgs<RemoteADSInstance>(Instance));
                }
                else
                {
                    Instance.State = RemoteInstanceState.Offline;
                    // Falls back to a fixed message so an offline target always carries a reason.
                    Instance.StateReason = string.IsNullOrWhiteSpace(updateResult.Reason)
                        ? "The target did not return its instance list."
                        : updateResult.Reason;
                    // Summaries are still merged and `InstanceStateChanged` still fires on
                    // failure, so listeners see the `Offline` state.
                    Instance.Instances = InstanceManagerPlugin.InstanceSummary.UpdateFrom(Instance.RemoteIM?.Instances ?? Array.Empty<InstanceManagerPlugin.AMPInstanceBase>(), Instance.Instances);
                    InstanceStateChanged?.Invoke(this, new EventArgs<RemoteADSInstance>(Instance));
                }


                // `Online` at this point means the fetch just succeeded.
                if (Instance.State == RemoteInstanceState.Online)
                {
                    if (this.info.CommercialUsageAllowed)
                    {
                        try
                        {
                            JToken? fitnessResult = await Instance.RemoteIM.API.ADSModule.GetProvisionFitness();
                            // A null fitness result is treated as the target not being set up for
                            // commercial use.
                            if (fitnessResult is not null)
                            {
                                Instance.Fitness = fitnessResult.ToObject<WebMethods.ProvisionFitness>();
                            }
                            else
                            {
                                this.log.Warning($"This controller is configured for commercial usage, but target ADS instance {Instance.FriendlyName} at {Instance.URL} is not, and as such cannot be used for template deployments.");
                            }
                        }
                        catch (Exception ex)
                        {
                            this.log.WriteException(ex);
                            // The target stays `Online` with its refreshed list, yet this call
                            // reports failure, and the permission check below is skipped.
                            return ActionResult.FailureReason("Failed to get fitness from remote instance.");
                        }
                    }
                    if (updateResult.Status)
                    {
                        // Permissions are only invalidated when the fetch changed the number of
                        // instances, not when only their status changed.
                        if (updateResult.Result.Added > 0 || updateResult.Result.Removed > 0)
                        {
                            this.InvalidatePermissions?.Invoke();
                        }
                    }
                }

                return ActionResult.Success;
            }
            finally
            {
                // Runs on every early return as well, so the target's semaphore is never left
                // held.
                updateLock.Release();
            }
        }

        /// <summary>
        /// Truth table: (logged in, `Online`) gives false. (logged in, `Offline`) gives true. (not
        /// logged in, `Online`) gives true.
        /// </summary>
        internal static bool NeedsLogin(bool loggedIn, RemoteInstanceState state)
        {
            return !loggedIn || state != RemoteInstanceState.Online;
        }

        /// <summary>
        /// Builds the callback the manager's API calls to re-authenticate. It runs outside the
        /// target's semaphore. It returns true only after a successful login, and it never throws
        /// because every exception is logged and turned into false.
        /// </summary>
        internal Func<Task<bool>> CreateReauthCallback(RemoteADSInstance Instance, InstanceManagerPlugin.RemoteInstanceManager rim)
        {
            return async () =>
            {
                try
                {
                    // Guard against stale callbacks: if a newer RemoteIM has replaced this one,
                    // don't disconnect the current monitor or mutate shared state.
                    if (!ReferenceEquals(Instance.RemoteIM, rim))
                    {
                        this.log?.Debug($"Skipping re-authentication for {Instance.FriendlyName} - its connection has been replaced");
                        // A replaced manager must not tear down the monitor or overwrite the token
                        // that belong to its successor.
                        return false;
                    }

                    this.log?.Debug($"Auto re-authentication triggered for {Instance.FriendlyName}");
                    
                    // Ensure WebSocket monitor is cleanly disconnected before re-authenticating.
                    if (Instance.TasksMonitor is not null)
                    {
                        this.log?.Debug($"Disconnecting existing WebSocket monitor for {Instance.FriendlyName}");
                        // The old monitor is disposed before the login because it was built on the
                        // connection that is about to be re-authenticated.
                        Instance.TasksMonitor.Dispose();
                        Instance.TasksMonitor = null;
                    }
                    
                    rim.ClearLogin();
                    Instance.CurrentToken = await this.tokens.RequestTokenAsync("ADS Login", true, null, "CreateReauthCallback", true, Instance.InstanceId);
                    ActionResult result = await rim.Login("AMP_SYSTEM", "", Instance.CurrentToken);
                    
                    if (result.Status)
                    {
                        this.log?.Debug($"Auto re-authentication successful for {Instance.FriendlyName}");
                        // Only `AuthFailure` is moved back to `Online`. Other states are left for
                        // the next full update to settle.
                        if (Instance.State == RemoteInstanceState.AuthFailure)
                        {
                            Instance.State = RemoteInstanceState.Online;
                            Instance.StateReason = "";
                        }
                        await this.PropogateSettings(Instance);
                        
                        // Re-establish WebSocket monitor after successful re-authentication
                        try
                        {
                            // Built on `rim.API`, the manager that just logged in, which the guard
                            // above confirmed is the current one.
                            Instance.TasksMonitor = new RemoteTasksMonitor(rim.API, this.tasks, this.log, Instance.FriendlyName, Instance.InstanceId, this.messages, UpdateSingle, this.metricsCallback, Instance, ApplyDeltaAndNotify);
                            StartMonitor(Instance.TasksMonitor, Instance.FriendlyName);
                            this.log?.Debug($"WebSocket monitor re-established for {Instance.FriendlyName}");
                        }
                        catch (Exception wsEx)
                        {
                            this.log?.Warning($"Failed to re-establish WebSocket monitor for {Instance.FriendlyName}: {wsEx.Message}");
                            this.log.WriteException(wsEx);
                        }
                        
                        return true;
                    }
                    else
                    {
                        this.log?.Debug($"Auto re-authentication failed for {Instance.FriendlyName}: {result.Reason}");
                        // Unlike the failure path in `UpdateRemoteInstancesList`, the manager's
                        // login is not cleared again here. It was already cleared before the
                        // attempt.
                        Instance.State = RemoteInstanceState.AuthFailure;
                        Instance.StateReason = result.Reason;
                        Instance.CurrentToken = null;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    this.log?.Error($"Exception during auto re-authentication for {Instance.FriendlyName}: {ex.Message}");
                    log?.WriteException(ex);
                    return false;
                }
            };
        }

        /// <summary>
        /// An `async void` event handler, so any exception has to be caught inside it; nothing can
        /// await it. The target is found through the event's `TargetID`. Statuses are refreshed
        /// before `InstanceListChanged` is raised, so listeners see the refreshed data.
        /// </summary>
        private async void Instance_InstanceStateChanged(object sender, InstanceManagerPlugin.InstanceEventArgs e)
        {
            try
            {
                RemoteADSInstance? remote = GetRemote(e.Instance.TargetID);
                if (remote == null)
                {
                    return;
                }

                await RefreshInstanceStatuses(remote);
                this.InstanceListChanged?.Invoke(this, new ModuleShared.EventArgs<RemoteADSInstance>(remote));
            }
            catch (Exception ex)
            {
                log?.WriteException(ex);
            }
        }

        /// <summary>
        /// Fire-and-forget. The connection loop runs on the thread pool, and when it ends with an
        /// exception, that exception is only logged at debug level.
        /// </summary>
        private void StartMonitor(RemoteTasksMonitor monitor, string friendlyName)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await monitor.Connect().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    log?.Debug($"WebSocket monitor for {friendlyName} ended unexpectedly: {ex.Message}");
                    log?.WriteExceptionDebug(ex);
                }
            });
        }

        /// <summary>
        /// Push path for a single changed instance. A null target or delta is ignored. The delta is
        /// applied to the cached summaries and `LastPushUpdate` is stamped, which the polling side
        /// uses to judge whether push is current. `InstanceStateChanged` is raised just as after a
        /// full update.
        /// </summary>
        internal void ApplyDeltaAndNotify(RemoteADSInstance remote, InstanceManagerPlugin.InstanceSummary deltaInstance)
        {
            if (remote == null || deltaInstance == null) return;

            remote.ApplyInstanceDelta(deltaInstance);
            remote.LastPushUpdate = DateTime.UtcNow;
            this.log?.Debug($"WebSocket delta received for remote instance '{remote.FriendlyName}' ({remote.InstanceId}) - instance {deltaInstance.InstanceID} updated (LastPushUpdate: {remote.LastPushUpdate:yyyy-MM-dd HH:mm:ss})");
            InstanceStateChanged?.Invoke(this, new ModuleShared.EventArgs<RemoteADSInstance>(remote));
        }

        /// <summary>
        /// Copies the semaphores under the lock, then waits on each one, so any update in progress
        /// finishes before its semaphore is disposed. After that, each target's monitor and manager
        /// are disposed, and finally the poll gate.
        /// </summary>
        public void Dispose()
        {
            List<SemaphoreSlim?> locksToDispose;
            lock (RemoteInstancesLock)
            {
                locksToDispose = RemoteUpdateLocks.Values.ToList<SemaphoreSlim?>();
            }

            foreach (var asyncLock in locksToDispose)
            {
                // An update that holds the lock releases it before it is disposed.
                asyncLock?.Wait();
                asyncLock?.Dispose();
            }

            foreach (RemoteADSInstance remote in GetRemoteSnapshot())
            {
                remote.TasksMonitor?.Dispose();
                remote.TasksMonitor = null;
                remote.RemoteIM?.Dispose();
                remote.RemoteIM = null;
            }

            this.updateAllLock.Dispose();
        }

        /// <summary>
        /// Chooses the refresh depth by state. `Online` gets a light status refresh. `Pending`,
        /// `Offline`, `AuthFailure` and `Disabled` get a full update. `UpdateInProgress` and any
        /// other value are left alone. A target without a manager is skipped.
        /// </summary>
        private async Task RefreshInstanceStatuses(RemoteADSInstance Instance)
        {
            if (Instance.RemoteIM is null) return;
            switch (Instance.State)
            {
                case RemoteInstanceState.Pending:
                case RemoteInstanceState.Offline:
                case RemoteInstanceState.AuthFailure:
                case RemoteInstanceState.Disabled:
                    await UpdateRemoteInstancesList(Instance);
                    break;
                case RemoteInstanceState.Online:
                    ActionResult<bool> result = await Instance.RemoteIM.RefreshInstanceStatuses();
                    if (!result.Status)
                    {
                        // Marking the target `Offline` sends the next state event down the
                        // full-update path, which logs in again.
                        Instance.State = RemoteInstanceState.Offline;
                        Instance.StateReason = result.Reason;
                    }
                    break;
                case RemoteInstanceState.UpdateInProgress:
                    break;
            }
        }
    }
}
