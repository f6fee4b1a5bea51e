using System.Linq.Expressions;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ADSModule.Controllers;
using ADSModule.Specs;
using InstanceManagerPlugin;
using ModuleShared;
using ModuleShared.Auditing;
using ModuleShared.Authentication;

namespace ADSModule;

public partial class WebMethods : WebMethodsBase, IPermissionNodesProvider, IInstanceAuthInfoProvider
{
	/// <summary>
	/// The keys GetSpecFromConfigAsync reads by indexer, so a template without any of them is left out.
	/// </summary>
	private static readonly string[] requiredSettings = [
		"GenericModule.Meta.DisplayName",
		"GenericModule.Meta.Description",
		"GenericModule.Meta.DisplayImageSource",
		"GenericModule.Meta.OS",
		"GenericModule.Meta.Author",
		"GenericModule.Meta.ConfigRoot",
		"GenericModule.Meta.AppConfigId",
	];

	/// <summary>
	/// Words a pairing code must not contain, compared ignoring case.
	/// </summary>
	private static readonly string[] BannedPairingWords = ["FUCK", "SHIT", "CUNT", "COCK", "DICK", "PISS", "TWAT", "WANK", "NAZI", "ANAL", "SEX", "FAG"];

	private readonly TasksHub tasksHub;

	private readonly UsageCounters counters = new();

	private ADSConfig moduleConfig => module.config;

	public event EventHandler<EventArgs> NodeCacheInvalidated;

	/// <summary>
	/// Matches a whole value such as "@IncludeJson[ports/game.json]", with the path in group 1.
	/// </summary>
	[GeneratedRegex(@"^@IncludeJson\[([^\]]+)\]$")]
	private static partial Regex IncludeJsonHandlerRegex();

	/// <summary>
	/// Called once the local instance manager exists. Template deployment is what sets up users, so
	/// NoUserSetup leaves it out.
	/// </summary>
	internal void LocalInit(bool NoUserSetup, LocalInstanceManager im)
	{
		localInstanceManager = im;
		if (!NoUserSetup)
			templateManager = new TemplateManager(module.data, im, auth, module.config, log, this, datastoreManager);
		RefreshValues();
	}

	/// <summary>
	/// Finds a local or remote instance whose id or name equals the argument, ignoring case; null
	/// when none does. Lookups are cached while the instance stays in its manager's list.
	/// </summary>
	public AMPInstanceBase FindInstance(string InstanceName, bool BypassCache = false)
	{
		AMPInstanceBase Resolve(string name) => (localInstanceManager?.Instances.ToList() ?? [])
			.Concat(remotes.Remotes.SelectMany(r => r.RemoteIM?.Instances ?? []))
			.FirstOrDefault(i => i.InstanceID.ToString().Equals(name, StringComparison.OrdinalIgnoreCase) || string.Equals(i.InstanceName, name, StringComparison.OrdinalIgnoreCase));

		if (BypassCache)
			return Resolve(InstanceName);
		return InstanceSearchCache.Get(InstanceName, Resolve, i => i.SourceInstanceManager switch
		{
			LocalInstanceManager l => l.Instances.Contains(i),
			RemoteInstanceManager r => r.Instances.Contains(i),
			_ => false
		});
	}

	public AMPInstanceBase FindInstance(Guid InstanceId) => FindInstance(InstanceId.ToString());

	public void InvalidateInstancePermissionsCache()
	{
		InstanceSearchCache.Clear();
		NodeCacheInvalidated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Builds the instance from its arguments and creates it on the local group or on a remote target.
	/// </summary>
	private ActionResult CreateInstance(Guid TargetADSInstance, Guid InstanceId, string Module, string InstanceName, string FriendlyName, string IPBinding, int PortNumber, string AdminUsername, string AdminPassword, Dictionary<string, string> ProvisionSettings, bool AutoConfigure, PostCreateAppActions PostCreate, bool StartOnBoot, string DisplayImageSource, int TargetDatastore, string Group, ApplicationSpec Spec)
	{
		var instance = new LocalAMPInstance
		{
			InstanceID = InstanceId,
			TargetID = TargetADSInstance,
			Module = Module,
			InstanceName = InstanceName,
			FriendlyName = FriendlyName,
			IP = IPBinding,
			DeploymentArgs = new Dictionary<string, string>(ProvisionSettings ?? []),
			AutoConfigure = AutoConfigure,
			DaemonAutostart = StartOnBoot,
			DisplayImageSource = DisplayImageSource,
			DatastoreId = TargetDatastore,
			Group = Group,
			IsMultiIPAware = Spec?.IsMultiIPAware ?? false,
		};
		if (TargetADSInstance == local.InstanceId)
			return CreateLocalInstance(instance, PostCreate);
		var target = remotes.Remotes.FirstOrDefault(r => r.InstanceId == TargetADSInstance)?.RemoteIM;
		if (target is null)
			return ActionResult.FailureReason($"No such target {TargetADSInstance}, or it is not connected.");
		return target.CreateInstance(instance, PostCreate).GetAwaiter().GetResult();
	}

	/// <summary>
	/// True for network failures (HTTP, socket, timeout) anywhere in the chain of inner exceptions.
	/// </summary>
	private static bool IsTargetUnreachable(Exception e)
	{
		for (var inner = e; inner != null; inner = inner.InnerException)
			if (inner is HttpRequestException or SocketException or TimeoutException or TaskCanceledException)
				return true;
		return false;
	}

	private string TargetDisplayName(Guid id) =>
		id == local.InstanceId ? local.FriendlyName : remotes.Remotes.FirstOrDefault(r => r.InstanceId == id)?.FriendlyName ?? id.ToString();

	/// <summary>
	/// Deploys the template onto the target inside a task, returned at once. The task ends Completed
	/// with a TemplateCallbackInfo of the new instance, or Failed with the reason.
	/// </summary>
	private Task<RunningTask> ProvisionFromTemplate(IADSInstance remote, DeploymentTemplate template, string Secret, string FriendlyName, string NewUsername, string NewPassword, string NewEmail, PostCreateAppActions PostCreate, Dictionary<string, string> ExtraProvisionSettings)
	{
		var task = tasks.CreateTask($"Deploying {template.Name} to {remote.FriendlyName}", "Creating instance...");
		_ = Task.Run(async () =>
		{
			try
			{
				var result = await templateManager.DeployTemplate(template, remote, FriendlyName, null, NewUsername, NewPassword, NewEmail, PostCreate, false, task, ExtraProvisionSettings);
				if (!result.Status)
				{
					task.End(TaskState.Failed, result.Reason);
					return;
				}
				task.StateObject = new TemplateCallbackInfo
				{
					InstanceId = result.Result.InstanceID,
					InstanceName = result.Result.InstanceName,
					FriendlyName = result.Result.FriendlyName,
					TargetId = remote.InstanceId,
					Endpoints = result.Result.ApplicationEndpoints,
				};
				task.End(TaskState.Completed, result.Result.InstanceID.ToString());
			}
			catch (Exception e)
			{
				task.Exception = e;
				task.End(TaskState.Failed, e.Message);
			}
		});
		return Task.FromResult(task);
	}

	/// <summary>
	/// The required tags, then each target's name with "viable" or the reason it is not.
	/// </summary>
	private static string FormatTargetReport(List<(IADSInstance Remote, string Reason)> evaluations, List<string> tags) =>
		string.Join("\n", evaluations.Select(e => $"{e.Remote.FriendlyName}: {e.Reason ?? "viable"}")
			.Prepend($"Required tags: {(tags.Count == 0 ? "none" : string.Join(", ", tags))}"));

	private void UpdateCount(ADSConfig config, Expression<Func<ADSConfig, int>> selector, string area) => counters.Increment(config, selector, area);

	/// <summary>
	/// A target's post-creation report that carries a pairing code makes it the current one, for 65
	/// seconds as GetTargetPairingCode gives it.
	/// </summary>
	private void HandlePostCreationFeedback(object sender, TaskEndedEventArgs e)
	{
		if (sender is RunningTask { StateObject: not null } summary && summary.StateObject.ToString() is { Length: > 0 } code)
		{
			TargetPairingCode = code;
			PairingCodeExpires = DateTime.UtcNow.AddSeconds(65);
		}
	}

	/// <summary>
	/// What a provision target reports about its capacity; targets are ordered by Score.
	/// </summary>
	public class ProvisionFitness
	{
		public bool Available { get; set; }
		public int TotalServices { get; set; }
		public int RemainingInstanceSlots { get; set; }
		public double CPUServiceRatio { get; set; }
		public int ThreadQueueLength { get; set; }
		public long FreeDiskMB { get; set; }
		public long FreeRAMMB { get; set; }
		public double LoadAvg { get; set; }

		/// <summary>
		/// 0 for a target that cannot take an instance; otherwise higher for more free slots, cores
		/// per service, free RAM and disk, and lower for more load and queued work.
		/// </summary>
		public double Score => !Available || RemainingInstanceSlots <= 0 ? 0 : Math.Round(Math.Max(0.01,
			RemainingInstanceSlots * 10 + CPUServiceRatio * 20 + FreeRAMMB / 1024.0 * 5 + FreeDiskMB / 10240.0 - LoadAvg * 10 - ThreadQueueLength), 2);

		public string ScoreDescription =>
			$"Score {Score}: {RemainingInstanceSlots} free slots, {CPUServiceRatio} cores per service, {FreeRAMMB} MB free RAM, {FreeDiskMB} MB free disk, load {LoadAvg}, thread queue {ThreadQueueLength}";
	}

	/// <summary>
	/// The manifest.json of a configuration repository.
	/// </summary>
	private class RepoSpec
	{
		public string Id { get; set; }
		public RepoType RepoType { get; set; }
		public string Prefix { get; set; }
	}
}
