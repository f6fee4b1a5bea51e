/*
 * Builds the catalogue of deployable applications and exposes instance-management JSON methods for
 * this ADS partial class. BuildAppsCache starts from the module's own application list, then walks
 * each configured remote store under the deployment templates folder and, by repository type,
 * parses key/value templates or JSON service specs. Files are de-duplicated by content hash, and
 * name clashes get a directory suffix. Pairing state (code and expiry) is shared between
 * GetTargetPairingCode and CancelPairing. ManageInstance runs permission, mode, running,
 * suspension and version checks in turn before asking for a login token.
 */
using ModuleShared;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions;
using SQLiteNetExtensions.Attributes;
using InstanceManagerPlugin;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ModuleShared.Authentication;

namespace ADSModule;

public partial class WebMethods : WebMethodsBase, IPermissionNodesProvider, IInstanceAuthInfoProvider
{
	/// <summary>
	/// Parses a key/value template into an ApplicationSpec, returning null for a missing file,
	/// missing required keys, a hidden template, a bad AppConfigId or any thrown error, including a
	/// failed Enum.Parse on the OS or container policy.
	/// </summary>
	private async Task<ApplicationSpec?> GetSpecFromConfigAsync(string Filename, string StorageDir, string Prefix = "")
	{
		if (!File.Exists(Filename))
			return null;
		try
		{
			var lines = await File.ReadAllLinesAsync(Filename);
			Dictionary<string, string> settings = new();
			foreach (var l in lines)
			{
				if (l.StartsWith('#')) continue;
				// Splits on the first '=' only, so "Meta.DisplayName=A=B" gives key
				// "Meta.DisplayName" and value "A=B"; lines without '=' are skipped.
				var parts = l.Split("=".ToCharArray(), 2);
				if (parts.Length == 2)
				{
					var match = IncludeJsonHandlerRegex().Match(parts[1]);

					if (match.Success) {
						try {
							// The include path is resolved relative to the template file's own
							// directory. A missing or unreadable include leaves the setting as an
							// empty string rather than dropping the key.
							var path = Path.Combine(Path.GetDirectoryName(Filename)!, match.Groups[1].Value);
							if (File.Exists(path))
								parts[1] = Minify(await File.ReadAllTextAsync(path));
							else {
								log.Error($"Unable to load @IncludeJson for {parts[1]} - file not found {path}.");
								parts[1] = "";
							}
						} catch (Exception ex) {
							log.Error($"Error handling @IncludeJson for {parts[1]}: {ex.Message}");
							log.WriteException(ex);
							parts[1] = "";
						}
					}

					// Two-segment keys are namespaced, so "Meta.OS" becomes
					// "GenericModule.Meta.OS", while "App.Foo.Bar" is kept as written. A later
					// line with the same key overwrites an earlier one.
					var key = parts[0].Trim().Split('.').Length == 2 ? "GenericModule." + parts[0].Trim() : parts[0].Trim();
					// Keys under Core.Login. and Core.Security. are discarded, case-insensitively,
					// after namespacing, so a template cannot carry them into Settings.
					if (key.StartsWith("Core.Login.", StringComparison.InvariantCultureIgnoreCase) || key.StartsWith("Core.Security.", StringComparison.InvariantCultureIgnoreCase))
						continue;
					settings[key] = parts[1];
				}
			}

			var missing = requiredSettings.Where(s => !settings.ContainsKey(s));
			if (missing.Any())
			{
				log.Warning($"Unable to load Generic Manifest {Filename} - missing required keys: {string.Join(", ", missing)}");
				return null;
			}
			// Set after parsing so the store directory always wins over any value the template
			// supplied for this key.
			settings["GenericModule.Meta.OriginalSource"] = StorageDir;
			if (settings.ContainsKey("GenericModule.Meta.Hidden"))
				return null; // Reject hidden templates silently
			if (!Guid.TryParse(settings["GenericModule.Meta.AppConfigId"], out Guid appId))
				return null;
			var spec = new ApplicationSpec
			{
				FriendlyName = string.IsNullOrWhiteSpace(Prefix) ? settings["GenericModule.Meta.DisplayName"] : Prefix + " / " + settings["GenericModule.Meta.DisplayName"],
				Description = settings["GenericModule.Meta.Description"],
				DisplayImageSource = settings["GenericModule.Meta.DisplayImageSource"],
				ModuleName = "GenericModule",
				SupportedPlatforms = Enum.Parse<SupportedOS>(settings["GenericModule.Meta.OS"]),
				ContainerSupport = settings.TryGetValue("GenericModule.Meta.ContainerPolicy", out var support) ? Enum.Parse<ContainerSupport>(support) : ContainerSupport.Any,
				ContainerReason = settings.ValueOrDefault("GenericModule.Meta.ContainerPolicyReason", string.Empty),
				ExtraSetupStepsURI = settings.ValueOrDefault("GenericModule.Meta.ExtraSetupStepsURI", string.Empty),
				ResourceUsageInfo = settings.ValueOrDefault("GenericModule.Meta.ResourceUsageInfo", string.Empty),
				Settings = settings,
				Author = settings["GenericModule.Meta.Author"],
				NoCommercialUsage = settings.ValueOrDefault("GenericModule.Meta.NoCommercialUsage").GetBool(),
				DeprecatedReason = settings.ValueOrDefault("GenericModule.Meta.DeprecatedReason"),
				Origin = StorageDir + "/" + settings["GenericModule.Meta.ConfigRoot"],
				IsMultiIPAware = settings.ValueOrDefault("GenericModule.Meta.AppIsMultiIPAware").GetBool(),
				Id = appId
			};
			if (!string.IsNullOrWhiteSpace(spec.DeprecatedReason))
				spec.FriendlyName += " [Deprecated]";
			// A specific container image turns an unrestricted policy into Linux-container
			// support. An explicit non-Any policy is left alone.
			if (spec.ContainerSupport == ContainerSupport.Any && settings.TryGetValue("GenericModule.Meta.SpecificDockerImage", out var specific) && !string.IsNullOrWhiteSpace(specific))
			{
				spec.ContainerSupport = ContainerSupport.Linux;
				spec.ContainerReason = "This application has extra requirements or dependencies that may not be satisfied by the host system.";
			}
			// On a Windows host, a Linux-only app gains the LinuxOnWindows flag, which is added to
			// the existing value unless the policy is Blocked.
			if (spec.SupportedPlatforms == SupportedOS.Linux && OperatingSystem.IsWindows())
			{
				if (spec.ContainerSupport != ContainerSupport.Blocked)
				{
					spec.ContainerSupport |= ContainerSupport.LinuxOnWindows;
					spec.ContainerReason = "This application is not supported on Windows, but can be run in a Linux container.";
				}
			}
			// These checks use exact equality, so a value that gained extra flags above no longer
			// matches Preferred, Required or Blocked here.
			if (spec.ContainerSupport == ContainerSupport.Preferred || (spec.ContainerSupport == ContainerSupport.Required && string.IsNullOrWhiteSpace(spec.ContainerReason)))
				spec.ContainerReason = "This application may have extra requirements or dependencies that are not satisfied by the host system.";
			if (spec.ContainerSupport == ContainerSupport.Blocked && string.IsNullOrWhiteSpace(spec.ContainerReason))
				spec.ContainerReason = "This application cannot be run in a container.";
			return spec;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Reads the module's bundled application list, treating a missing file as an empty JSON array.
	/// When commercial use is licensed without bypass, entries marked NoCommercialUsage are
	/// filtered out.
	/// </summary>
	private async Task<IEnumerable<ApplicationSpec>> GetModuleAppSpecs()
	{
		IEnumerable<ApplicationSpec> data = Array.Empty<ApplicationSpec>();
		try
		{
			var filePath = AppsFile;
			string apps = File.Exists(filePath)
				? await File.ReadAllTextAsync(filePath)
				: "[]";
			data = JsonConvert.DeserializeObject<IEnumerable<ApplicationSpec>>(apps);
			if (data == null)
			{
				log.Error("Unable to read application mapping data.");
				return Array.Empty<ApplicationSpec>();
			}
			if (InstanceInfo.CommercialUsageAllowed && !InstanceInfo.CommercialUsageBypass)
				data = data.Where(d => !d.NoCommercialUsage);
		}
		catch (Exception ex)
		{
			// On a read or parse failure, the method still returns whatever data holds, which is
			// the empty array unless deserialization had already succeeded.
			log.WriteException(ex);
			log.Warning($"Couldn't read application mapping data, some applications may be unavailable. {ex}");
		}
		return data;
	}

	/// <summary>
	/// Merges the bundled specs with specs from every remote config store that has a folder and a
	/// manifest.json under the relative templates path. Stores are processed in the order
	/// GetRemoteConfigStores returns them, so a duplicate file is kept from the first store.
	/// </summary>
	internal async Task<IEnumerable<ApplicationSpec>> BuildAppsCache()
	{
		List<ApplicationSpec> data = (await GetModuleAppSpecs()).ToList();
		if (Directory.Exists("Plugins/ADSModule/DeploymentTemplates"))
		{
			var configRepos = (await module.GetRemoteConfigStores()).Select(s => s.TargetDirName);
			var info = new DirectoryInfo("Plugins/ADSModule/DeploymentTemplates");
			foreach (var c in configRepos)
			{
				var path = System.IO.Path.Combine(info.FullName, c);
				var d = new DirectoryInfo(path);
				if (d.Exists)
				{
					//Load templates from this template
					var manifestFile = Path.Combine(d.FullName, "manifest.json");
					if (File.Exists(manifestFile))
					{
						var manifest = JsonConvert.DeserializeObject<RepoSpec>(await File.ReadAllTextAsync(manifestFile));
						if (manifest == null)
						{
							log.Error($"Unable to read {manifestFile} as a repository manifest.");
							continue;
						}
						log.Debug($"Found configuration repository at {d.Name}, {manifest.Id}");

						// Repository types other than the two handled here are logged as found but
						// contribute nothing.
						switch(manifest.RepoType) {
							case RepoType.AppTemplates: {
								await ReadAppTemplatesAsync(data, d, manifest);
								break;
							}
							case RepoType.ServiceConfigs: {
								await ReadServiceTemplatesAsync(data, d, manifest);
								break;
							}
						}
					}
				}
			}
		}
		// Sorts by display name, ignoring case, after all sources are merged, so callers see one
		// alphabetical list.
		data.Sort((a, b) => string.Compare(a.FriendlyName, b.FriendlyName, true));
		return data;
	}

	private async Task ReadServiceTemplatesAsync(List<ApplicationSpec> data, DirectoryInfo d, RepoSpec manifest)
	{
        // The repository's own manifest.json is not an application.
        foreach (var file in d.EnumerateFiles("*.json").Where(f => f.Name != "manifest.json"))
        {
            // The content hash lets identical files in different stores count as one entry; the
            // first one added wins.
            var hash = Utilities.GetFileHash(file.FullName);
            if (data.Find(e => e.FileHash == hash) != null)
            {
                log.Debug($"Configuration file {d.Name}/{file.Name} is identical to already added ");
                continue;
            }
			var spec = JsonConvert.DeserializeObject<ApplicationSpec>(await File.ReadAllTextAsync(file.FullName));
			if(spec == null)
				continue;
			// Recording the hash on the added spec is what lets later files in this or other
			// stores be skipped as duplicates.
			spec.FileHash = hash;
			data.Add(spec);
        }
    }

    /// <summary>
    /// Loads each .kvp template through GetSpecFromConfigAsync, passing the repository prefix for
    /// the display name.
    /// </summary>
    private async Task ReadAppTemplatesAsync(List<ApplicationSpec> data, DirectoryInfo d, RepoSpec manifest)
    {
        foreach (var file in d.EnumerateFiles("*.kvp"))
        {
            var hash = Utilities.GetFileHash(file.FullName);
            if (data.Find(f => f.FileHash == hash) != null)
            {
                log.Debug($"Configuration file {d.Name}/{file.Name} is identical to already added ");
                continue;
            }
            var spec = await GetSpecFromConfigAsync(file.FullName, d.Name, manifest.Prefix);
            if (
                spec is not null &&                                             // Did export
                !(spec.NoCommercialUsage                                        // Its commercial and
                && InstanceInfo.CommercialUsageAllowed                          //  we are licenced and
                && !InstanceInfo.CommercialUsageBypass                          //   not allowed to bypass
                )
            )
            {
                spec.FileHash = hash;
                // The display-name clash check is exact and case-sensitive. A second "Foo" from
                // store dir "Extra" becomes "Foo (Extra)".
                if (data.Exists(g => g.FriendlyName == spec.FriendlyName))
                    spec.FriendlyName = $"{spec.FriendlyName} ({d.Name})";
                data.Add(spec);
            }
        }
    }

	[JSONMethod]
	public IEnumerable<EndpointInfo> GetApplicationEndpoints(Guid instanceId)
	{
		var instance = FindInstance(instanceId);
		if (instance is null)
		{
			// An unknown instance id yields an empty list rather than an error.
			return [];
		}
		return instance.ApplicationEndpoints;
	}

	[JSONMethod]
	[RequiresPermissions(InstanceManagementPermissions.Reconfigure)]
	public RunningTask ReactivateInstance(Guid instanceId)
	{
		var instance = FindInstance(instanceId);
		if (instance is null)
		{
			return RunningTask.FailureReason("No such instance with this id");
		}
		// The licence is assigned before the task starts; the running state is captured now, so
		// only an instance that was running before reconfiguration is restarted.
		instance.ProvisionLicence = module.config.Defaults.NewInstanceKey.Trim();
		var wasRunning = instance.Running;
		return tasks.RunAsync("Reactivating Instance", "", false, false, null, false, false, async t =>
		{
			t.Description = $"Reactivating {instance.InstanceName}...";
			await instance.SourceInstanceManager.ReconfigureInstance(instance, null);
			if (wasRunning)
				await instance.Start();
			t.End(TaskState.Successful);
		});
	}

	[JSONMethod]
	[RequiresPermissions(InstanceManagementPermissions.Reconfigure)]
	public RunningTask ReactivateLocalInstances()
	{
		// The default key must parse as a GUID before anything is touched. Whitespace is trimmed
		// both here and when it is applied.
		if (!Guid.TryParse(module.config.Defaults.NewInstanceKey.Trim(), out _))
		{
			return RunningTask.FailureReason("The supplied licence key was not in the correct format.");
		}
		// This count includes ADS itself, which the task later skips, so a host whose only
		// instance is ADS passes this check and the task finishes with nothing to do.
		if (!localInstanceManager.Instances.Any())
		{
			return RunningTask.FailureReason("There are no local instances to reactivate.");
		}
		return tasks.CreateTask("Reactivating Instances", "", false, false, false, null, false, false).RunAsync(async t =>
		{
			var toReactivate = localInstanceManager.Instances.Where(c => !c.InstanceID.Equals(InstanceInfo.InstanceId)).ToList();
			int done = 0;
			foreach (var i in toReactivate)
			{
				done++;
				t.Description = $"Reactivating {i.InstanceName}...";
				// The counter is incremented before each instance is processed, so with four
				// instances progress reads 25, 50, 75, then 100 percent.
				t.ProgressPercent = (int)((float)done / toReactivate.Count * 100);
				i.ProvisionLicence = module.config.Defaults.NewInstanceKey.Trim();
				var wasRunning = i.Running;
				await localInstanceManager.ReconfigureInstance(i, null);
				if (wasRunning)
					await i.Start();
			}
			t.End(TaskState.Successful);
		});
	}

	[JSONMethod]
	[OptionalPermissions(InstanceManagementPermissions.CreateInstance)]
	public IEnumerable<IADSInstance> GetInstances(IWebSession session, bool ForceIncludeSelf = false)
	{
		List<IADSInstance> data = [];
		// The local host is listed when this ADS is not a controller, when it hosts any instance
		// other than itself, or when the caller forces it.
		bool remoteInstances = local.Instances?.Any(l => l.InstanceID != InstanceInfo.InstanceId) ?? false;
		if ((module.config.ADS.Mode != ADSConfig.SetupMode.Controller || remoteInstances) || ForceIncludeSelf)
			data.Add(local);
		data.AddRange(remotes.Remotes.OrderBy(r => r.FriendlyName));
		// Callers without CreateInstance permission only see groups with at least one available
		// instance. A null session skips this filter.
		if (session is not null && !session.HasPermission(InstanceManagementPermissions.CreateInstance))
			return [.. data.Where(r => r.AvailableInstances.Any())];
		return data.ToArray();
	}

	[JSONMethod]
	public InstanceSummary GetInstance(Guid InstanceId)
	{
		var instance = FindInstance(InstanceId);
		if (instance is null)
		{
			// A missing instance returns null rather than a failure result.
			return null;
		}
		return InstanceSummary.CreateFrom(instance);
	}

	[JSONMethod]
	[RequiresPermissions(InstanceManagementPermissions.Reconfigure)]
	public async Task<ActionResult> ModifyCustomFirewallRule(Guid instanceId, int PortNumber, int Range, PortProtocol Protocol, string Description, bool Open)
	{
		var instance = FindInstance(instanceId);
		if (instance is null)
		{
			return ActionResult<string>.FailureReason("No such instance with this id");
		}
		return await instance.ModifyCustomFirewallRule(instanceId, PortNumber, Range, Protocol, Description, Open);
	}

	private ActionResult CanManageInstance(AMPInstanceBase instance)
	{
		if (instance.AMPVersion < MinimumManageVersion)
			return ActionResult.FailureReason($"This instance is running an older version of AMP, it must be upgraded to v{MinimumManageVersion} or newer.", "", new("VERMISMATCH_INST"));
		if (instance.AMPVersion.ToString(3) == InstanceInfo.AMPVersion.ToString(3))
			return ActionResult.Success;
		// An instance older than ADS is allowed when it is at or above the minimum. Anything not
		// accepted so far is reported as newer than ADS.
		if (instance.AMPVersion < InstanceInfo.AMPVersion && instance.AMPVersion >= MinimumManageVersion)
			return ActionResult.Success;
		return ActionResult.FailureReason($"This instance is running a newer version of AMP than this ADS instance. This instance is version {instance.AMPVersion} but this ADS instance is version {this.InstanceInfo.AMPVersion}. Please update this ADS instance.", "", new("VERMISMATCH_ADS"));
	}

	[JSONMethod]
	[OptionalPermissions(InstanceManagementPermissions.ManageSuspendedInstances)]
	public async Task<ActionResult<string>> ManageInstance(Guid InstanceId, IWebSession session)
	{
		if (session == null)
			return ActionResult<string>.FailureReason("No session supplied");
		log.Debug($"ManageInstance called with InstanceId: {InstanceId} and session: {session.Username} {session.SessionID}");
		var instance = FindInstance(InstanceId);
		if (instance is null)
		{
			return ActionResult<string>.FailureReason("No such instance with this id");
		}
		if (!instance.SessionHasPermissionTo(InstancePermissions.Manage, session))
		{
			return ActionResult<string>.FailureReason("You do not have permission to manage this instance");
		}
		if (module.config.ADS.Mode == ADSConfig.SetupMode.Target)
		{
			return ActionResult<string>.FailureReason($"Instances cannot be managed by targets that are managed by a remote controller. Please connect to your controller at {module.config.Defaults.DefaultAuthServerURL} to manage this instance.");
		}
		// Refresh runs before the running check so a stale state is not used. Only local instances
		// are rejected for being stopped.
		instance.Refresh();
		if (!instance.Running && instance is LocalAMPInstance)
		{
			return ActionResult<string>.FailureReason("The specified instance is not running");
		}
		// Suspended instances need the extra permission. The stored suspend reason is shown when
		// present, otherwise a generic message.
		if (instance.Suspended && !session.HasPermission(InstanceManagementPermissions.ManageSuspendedInstances))
			return ActionResult<string>.FailureReason((string.IsNullOrWhiteSpace(instance.SuspendReason)) ? "This instance has been suspended and cannot be managed" : instance.SuspendReason);
		// Both versions are checked for null here, before CanManageInstance compares them.
		if (instance.AMPVersion is null)
		{
			return ActionResult<string>.FailureReason("No AMP Version found for the instance");
		}
		if (this.InstanceInfo.AMPVersion is null)
		{
			return ActionResult<string>.FailureReason("No AMP Version found for ADS");
		}
		var versioncheck = CanManageInstance(instance);
		if (!versioncheck.Status)
			return ActionResult<string>.FailureReason(versioncheck.Reason);
		log.Activity($"Managed remote instance {instance.InstanceName} at {instance.URL}");
		// The token source is taken from the ambient AmpSession, not from the session parameter.
		var url = await tokens.RequestTokenAsync($"ADS Login for {instance.InstanceName}", false, AmpSession.Current.Source, "ManageInstance", true, InstanceId);
		if (url is null)
		{
			return ActionResult<string>.FailureReason("Null token for ADS login");
		}
		return url;
	}

	[JSONMethod]
	public IADSInstance GetGroup(IWebSession session, Guid GroupId) =>
        GetInstances(session).FirstOrDefault(g => g.InstanceId.Equals(GroupId));

    [JSONMethod]
	public ActionResult RefreshGroup(Guid GroupId)
	{
		// Always reports success; the outcome of the update is not checked.
		remotes.UpdateSingle(GroupId);
		return ActionResult.Success;
	}

	[JSONMethod]
	public IEnumerable<InstanceSummary> GetLocalInstances()
	{
		return module.Instances;
	}

	[JSONMethod]
	public IEnumerable<InstanceStatus> GetInstanceStatuses()
	{
		return module.Statuses;
	}

	/// <summary>
	/// Stores null on the local entry when the licence lacks the Deploy feature.
	/// </summary>
	public void UpdateLocalFitness() => local.Fitness = GetProvisionFitness();

	[JSONMethod]
	[RequiresPermissions(InstanceManagementPermissions.CreateInstance)]
	public ProvisionFitness? GetProvisionFitness()
	{
		// Counts include every local instance. With limit 10 and 12 instances,
		// RemainingInstanceSlots is clamped to 0.
		int localInstances = localInstanceManager?.Instances.Count ?? 0;
		var data = InstanceInfo.HasFeature(LicenceFeatures.Deploy) ? new ProvisionFitness
		{
			Available = true,
			TotalServices = localInstances,
			RemainingInstanceSlots = Math.Max(module.config.Limits.InstanceLimit - localInstances, 0),
			CPUServiceRatio = Math.Round((double)platform.CPUInfo.TotalCores / Math.Max(localInstances, 1), 2),
			ThreadQueueLength = platform.GetThreadQueueLength(),
			FreeDiskMB = platform.GetFreeDiskSpaceMB(),
			FreeRAMMB = platform.GetFreeRAMMB(),
			LoadAvg = platform.GetLoadAvg()
		} : null;
		log.Debug($"Provision fitness score: {data?.Score}");
		log.Debug($"{data?.ScoreDescription}");
		log.Debug($"Provision fitness details: {JsonConvert.SerializeObject(data)}");
		return data;
	}

    /// <summary>
    /// Draws six characters from a 36-symbol alphabet with a cryptographic RNG, giving 36^6 =
    /// 2,176,782,336 possible codes. The code is regenerated until it contains none of the banned
    /// words, compared case-insensitively.
    /// </summary>
    private static string GeneratePairingCode()
    {
		string result;
		var chars = new char[6];
		do
		{
			for (int i = 0; i < chars.Length; i++)
				chars[i] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[RandomNumberGenerator.GetInt32("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".Length)];
			result = new string(chars);
		} while (BannedPairingWords.Any(bad => result.Contains(bad, StringComparison.OrdinalIgnoreCase)));
        return result;
    }

    [JSONMethod]
	[RequiresPermissions(InstanceManagementPermissions.AttachRemoteADSInstance)]
	[RequiresFeatures(LicenceFeatures.ADS)]
	public ActionResult<string> GetTargetPairingCode()
	{
		// A new code is refused only while more than 10 seconds of the current 65-second window
		// remain. A code issued at time T blocks a request at T+50 (15 s left) but allows one at
		// T+56 (9 s left).
		if (PairingCodeExpires.HasValue && ((PairingCodeExpires.Value - DateTime.UtcNow).TotalSeconds > 10))
            return ActionResult<string>.FailureReason("Another pairing session is in progress. Please complete the other session or wait 60 seconds before trying again.");
		PairingCodeExpires = DateTime.UtcNow.AddSeconds(65);
        TargetPairingCode = GeneratePairingCode();
        return ActionResult<string>.Success(this.TargetPairingCode);
    }
	
	[JSONMethod]
    [RequiresPermissions(InstanceManagementPermissions.AttachRemoteADSInstance)]
	[RequiresFeatures(LicenceFeatures.ADS)]
	public void CancelPairing()
	{
		// Clearing both values lets the next GetTargetPairingCode call succeed at once.
		PairingCodeExpires = null;
		TargetPairingCode = null;
	}
}
