/*
 * Keeps the port leases of template deployments and finds and creates instances on remote targets
 * for them. GetPortLease takes a free port from the configured application port inclusions and
 * adds a lease to PortLeases. The other lease methods find that lease again by port (and sometimes
 * by UseEthernet or target) and tie it to a target, an expected instance or a created instance.
 * FindTemplateSource resolves a template to its application and the best-scoring logged-in remote.
 * CreateRemoteInstance then creates the instance with the leased port as its "Application"
 * mapping. Every read or change of PortLeases locks the list itself, including ReleaseLease
 * through Owner.
 */
using InstanceManagerPlugin;
using ModuleShared;

namespace ADSModule
{
    /// <summary>
    /// Which leased ports a template deployment may use.
    /// </summary>
    public class RemotePortRange
    {
        public List<string> RequiredTags { get; set; }
    }

    public sealed partial class RemoteADSController
    {
        /// <summary>
        /// Leases stay here until ReleaseLease removes them, so a port is free again only once its
        /// lease is released.
        /// </summary>
        private readonly List<PortLease> PortLeases = new List<PortLease>();

        /// <summary>
        /// FindTemplateSource calls this without a null check, so it must be assigned before any
        /// template source is looked up.
        /// </summary>
        public Func<Task<IEnumerable<ApplicationSpec>>> SupportedApplications { get; internal set; }

        public class PortLeaseData
        {
            public int Port { get; set; }
            /// <summary>
            /// GetPortLease always sets this to false, so a lookup asking for true never matches a
            /// lease created there.
            /// </summary>
            public bool UseEthernet { get; set; }
        }

        /// <summary>
        /// A port held for one deployment until released; it may be tied to a target and to the
        /// instance expected or created there.
        /// </summary>
        public class PortLease
        {
            /// <summary>
            /// Set by GetPortLease; ReleaseLease locks and edits this controller's list, so a lease
            /// without an owner cannot be released.
            /// </summary>
            internal RemoteADSController Owner;
            public Guid LeaseID { get; } = Guid.NewGuid();
            public PortLeaseData LeaseData { get; init; }
            public Guid? TargetId { get; set; }
            public Guid? ExpectedInstanceId { get; set; }
            public Guid? InstanceId { get; set; }

            /// <summary>
            /// Removing a lease twice does nothing the second time, because List.Remove only
            /// returns false when the item is gone.
            /// </summary>
            public void ReleaseLease()
            {
                lock (Owner.PortLeases)
                    Owner.PortLeases.Remove(this);
            }
        }

        /// <summary>
        /// A target chosen for a template deployment.
        /// </summary>
        public class RemoteInstanceEntry
        {
            public string DisplayName { get; set; }
            public RemotePlatformInfo PlatformInfo { get; set; }
            public AMPAPI.RemoteInstance RemoteInstance { get; set; }
            public RunningTask SummaryTask { get; set; }
        }

        public record ControllerAdminUrl(string EndpointHost);

        /// <summary>
        /// Leases the lowest port of the application port ranges that no live lease holds.
        /// </summary>
        public PortLease GetPortLease(RemotePortRange range)
        {
            // Parsed again on each call and outside the lock, so a change to the inclusions
            // applies to the next lease; the parse result is not checked.
            SparseRange.TryParse(string.Join(';', config.Network.AppPortInclusions), out SparseRange ports);
            lock (PortLeases)
            {
                // The test and the Add share one lock, so two callers never get the same port. For
                // example, with leases on the first two values of the range, the third value is
                // leased. When the inclusions do not parse, or every port is leased, the port is
                // 0, and a lease on 0 is still added.
                var port = ports?.Values.FirstOrDefault(p => !PortLeases.Exists(l => l.LeaseData.Port == p)) ?? 0;
                var lease = new PortLease { Owner = this, LeaseData = new PortLeaseData { Port = port, UseEthernet = false } };
                PortLeases.Add(lease);
                return lease;
            }
        }

        /// <summary>
        /// The lock covers only the search; callers change the returned lease's fields after the
        /// lock is released.
        /// </summary>
        private PortLease FindLease(Func<PortLease, bool> match)
        {
            lock (PortLeases)
                return PortLeases.FirstOrDefault(match);
        }

        public bool TryGetExistingLease(Guid targetId, int port, bool useEthernet, out int Port)
        {
            // Port 0 also means "not found", so a lease on port 0 reports false.
            Port = FindLease(l => l.TargetId == targetId && l.LeaseData.Port == port && l.LeaseData.UseEthernet == useEthernet)?.LeaseData.Port ?? 0;
            return Port != 0;
        }

        public bool SetExpectedInstanceIdOnController(RemoteInstanceEntry entry, Guid instanceId, int port)
        {
            // Matches on port alone, whatever UseEthernet is, and takes the first such lease.
            var lease = FindLease(l => l.LeaseData.Port == port);
            if (lease == null)
                return false;
            lease.TargetId = entry.RemoteInstance.TargetId;
            lease.ExpectedInstanceId = instanceId;
            return true;
        }

        public bool RemoveExpectedInstanceFromController(RemoteInstanceManager controller, Guid instanceId)
        {
            // A null controller compares as a null TargetId and so matches leases not yet tied to
            // a target. The lease itself stays leased; only the expectation is cleared.
            var lease = FindLease(l => l.TargetId == controller?.API.TargetId && l.ExpectedInstanceId == instanceId);
            if (lease == null)
                return false;
            lease.ExpectedInstanceId = null;
            return true;
        }

        public bool AssociateExistingLeaseWithInstance(Guid instanceId, int port, bool useEthernet)
        {
            // The target is not compared, so the first lease with this port and UseEthernet is
            // used.
            var lease = FindLease(l => l.LeaseData.Port == port && l.LeaseData.UseEthernet == useEthernet);
            if (lease == null)
                return false;
            lease.InstanceId = instanceId;
            return true;
        }

        /// <summary>
        /// The template, its application and the logged-in remote target with the best fitness that
        /// can take it.
        /// </summary>
        internal async Task<ActionResult<(RemoteInstanceEntry Controller, IInstanceManager Target, ApplicationSpec App)>> FindTemplateSource(List<string> requiredTags, int templateId)
        {
            var template = data.Find<DeploymentTemplate>(templateId);
            if (template == null)
                return ActionResult<(RemoteInstanceEntry, IInstanceManager, ApplicationSpec)>.FailureReason($"No such template with Id {templateId}");
            var apps = (await SupportedApplications()).ToList();
            // The base app is tried first, by one of its base template names (ignoring case) or by
            // exact friendly name. When it is blank or matches nothing, the first application with
            // the template's module name is used.
            var app = (string.IsNullOrWhiteSpace(template.TemplateBaseApp) ? null
                    : apps.FirstOrDefault(a => a.BaseTemplateNames.Contains(template.TemplateBaseApp, StringComparer.OrdinalIgnoreCase) || a.FriendlyName == template.TemplateBaseApp))
                ?? apps.FirstOrDefault(a => a.ModuleName == template.Module);
            if (app == null)
                return ActionResult<(RemoteInstanceEntry, IInstanceManager, ApplicationSpec)>.FailureReason($"No application matches template {template.Name}.");
            // Only logged-in remotes are judged, and with no extra settings the container check
            // never refuses one.
            var evaluations = Remotes.Where(r => r.RemoteIM?.IsLoggedIn == true)
                .Select(r => (Remote: r, Reason: ADSUtils.IsViableUnManagedDeployTarget(r, app.ModuleName, app.SupportedPlatforms, requiredTags ?? [], [])))
                .ToList();
            // Viable targets always have a Fitness, so Score can be read here.
            var best = evaluations.Where(e => e.Reason == null).Select(e => e.Remote).OrderByDescending(r => r.Fitness.Score).FirstOrDefault();
            if (best == null)
                return ActionResult<(RemoteInstanceEntry, IInstanceManager, ApplicationSpec)>.FailureReason(
                    $"No viable deployment target could be found. {string.Join(" ", evaluations.Select(e => $"{e.Remote.FriendlyName}: {e.Reason}"))}".Trim());
            var entry = new RemoteInstanceEntry
            {
                DisplayName = best.FriendlyName,
                PlatformInfo = best.RemoteIM.Platform as RemotePlatformInfo,
                RemoteInstance = best.RemoteIM.API,
                SummaryTask = tasks.CreateTask($"Post-creation report from {best.FriendlyName}", ""),
            };
            return ActionResult<(RemoteInstanceEntry, IInstanceManager, ApplicationSpec)>.Success((entry, best.RemoteIM, app));
        }

        /// <summary>
        /// Creates an instance of the application on the target with the leased port, and ties the
        /// lease to the target. A lease whose instance is not created is released.
        /// </summary>
        internal async Task<ActionResult<Guid>> CreateRemoteInstance(int port, bool useEthernet, IInstanceManager target, ApplicationSpec app, CancellationToken token, string name, string ip, string friendlyName, bool applyDefaults, Dictionary<string, string> extraProvisionSettings = null)
        {
            var args = new Dictionary<string, string>();
            if (applyDefaults)
                args.UpdateRange(config.Defaults.DefaultSettings);
            args.UpdateRange(app.Settings);
            args.UpdateRange(extraProvisionSettings);
            // A target with no remote controller is taken to be this controller's own group, so
            // its id is used.
            var targetId = LocalInstanceManager.GetTargetController(target)?.API.TargetId ?? info.InstanceId;
            var instance = new LocalAMPInstance
            {
                InstanceID = Guid.NewGuid(),
                TargetID = targetId,
                Module = app.ModuleName,
                DisplayImageSource = app.DisplayImageSource,
                FriendlyName = string.IsNullOrWhiteSpace(friendlyName) ? name : friendlyName,
                DeploymentArgs = args,
                IP = ip,
                PortMappings = new Dictionary<string, int> { ["Application"] = port },
            };
            // The lease is found before the creation is tried. When none matches, nothing is tied
            // to the target or released.
            var lease = FindLease(l => l.LeaseData.Port == port && l.LeaseData.UseEthernet == useEthernet);
            // Cancellation is checked only once, before the call. A cancelled token fails the call
            // like a failed creation, so the lease is released.
            var result = token.IsCancellationRequested ? ActionResult.FailureReason("The deployment was cancelled.") : await target.CreateInstance(instance, PostCreateAppActions.None);
            if (!result.Status)
            {
                lease?.ReleaseLease();
                return ActionResult<Guid>.FromActionResult(result);
            }
            // Only the target is recorded on success; the lease's InstanceId is left for
            // AssociateExistingLeaseWithInstance.
            if (lease != null)
                lease.TargetId = targetId;
            return ActionResult<Guid>.Success(instance.InstanceID);
        }

        /// <summary>
        /// Only the host name of the target's base URI is kept; the scheme, port and path are
        /// dropped.
        /// </summary>
        internal Task<ActionResult<ControllerAdminUrl>> GetControllerAdminUrl(RemoteInstanceEntry entry) =>
            Task.FromResult(ActionResult<ControllerAdminUrl>.Success(new ControllerAdminUrl(entry.RemoteInstance.BaseURI.Host)));
    }
}
