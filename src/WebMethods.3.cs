/*
 * Serves web methods for an ADS node that pair and attach remote targets, edit or detach them,
 * read and change an instance's port mappings, apply configuration, and create instances locally
 * or from an app spec. Pairing checks a stored code and its expiry, then hands off to AttachADS,
 * which resolves loopback hosts to the caller's address and refuses unsuitable modes before
 * passing the target to the remotes collection. Reconfiguration and creation run inside tasks from
 * the task manager: the method returns what RunAsync gives back, and the delegate later ends the
 * task as Completed or Failed. Live settings are the deployment args overlaid with values parsed
 * from per-module .kvp files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using InstanceManagerPlugin;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using ModuleShared;
using ModuleShared.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ADSModule
{
	public partial class WebMethods : WebMethodsBase, IPermissionNodesProvider, IInstanceAuthInfoProvider
	{
		/// <summary>
		/// Expiry is checked before the code itself, so an expired code gets its own message even
		/// when it matches. The match is an ordinal, case-sensitive string comparison, and an empty
		/// stored code rejects every input.
		/// </summary>
		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.AttachRemoteADSInstance), RequiresFeatures(LicenceFeatures.Multinode), NoLoginRequired(false)]
		public ActionResult AttachADSWithPairingCode(string PairingCode, string Friendly, bool IsHTTPS, string Host, int Port,
			Guid InstanceID, HttpRequest request)
		{
			if (PairingCodeExpires < DateTime.UtcNow)
				return ActionResult.FailureReason("The current pairing code has expired. Please request a new pairing code from the controller.");
			if (string.IsNullOrEmpty(TargetPairingCode) || PairingCode != TargetPairingCode)
				return ActionResult.FailureReason("The specified pairing code is invalid or has expired. Please request a new pairing code from the controller.");

			// CancelPairing runs before the attach is attempted, whatever the attach's outcome.
			CancelPairing();

			ActionResult result = AttachADS(Friendly, IsHTTPS, Host, Port, InstanceID, request);
			// The result is pushed to plugin listeners under "remotePairStatus" on success and
			// failure alike, then returned to the caller too.
			messages.Push("remotePairStatus", result, target: CommunicationTarget.Plugin);
			return result;
		}

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.AttachRemoteADSInstance), RequiresFeatures(LicenceFeatures.Multinode)]
		public ActionResult AttachADS(string Friendly, bool IsHTTPS, string Host, int Port, Guid InstanceID, HttpRequest request)
		{
			if (string.IsNullOrWhiteSpace(Host) || Host.Equals("localhost", StringComparison.CurrentCultureIgnoreCase) || Host == "127.0.0.1")
				Host = request.HttpContext.Connection.RemoteIpAddress.AddressFamily == AddressFamily.InterNetwork
					? request.HttpContext.Connection.RemoteIpAddress.ToString()
					: $"[{request.HttpContext.Connection.RemoteIpAddress}]";

			// The mode is checked after host resolution. NotSet, Standalone and Target are
			// refused; any other mode goes on to remotes.Add.
			if (module.config.ADS.Mode == ADSConfig.SetupMode.NotSet)
				return ActionResult.FailureReason("This ADS instance has not yet been configured. Please configure it as a controller or hybrid instance before registering a target.");
			if (module.config.ADS.Mode == ADSConfig.SetupMode.Standalone || module.config.ADS.Mode == ADSConfig.SetupMode.Target)
				return ActionResult.FailureReason($"This ADS instance is configured in {module.config.ADS.Mode} mode. Targets can only be added to Controllers or Hybrid ADS instances.");

			return remotes.Add(InstanceID, Friendly, Host, Port, IsHTTPS);
		}

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.RemoveRemoteADSInstance)]
		public ActionResult DetachTarget(Guid Id) => remotes.Remove(Id);

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.EditRemoteTargets)]
		public ActionResult UpdateTargetInfo(Guid Id, string FriendlyName, Uri Url, string Description, List<string> Tags) => remotes.UpdateInfo(Id, FriendlyName, Url, Description, Tags);

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.Reconfigure)]
		public IEnumerable<PortUsage> GetInstanceNetworkInfo(string InstanceName)
		{
			// An unknown instance name yields an empty sequence, not a failure.
			AMPInstanceBase instance = FindInstance(InstanceName, false);
			if (instance is null) return [];
			return instance.GetPortUsage();
		}

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.Reconfigure)]
		public async Task<ActionResult> SetInstanceNetworkInfo(Guid InstanceId, Dictionary<string, int> PortMappings, string ApplicationIP = null, bool mustStop = false, string AdvertisedAddress = null, bool AdvertisedAddressIncludesPort = true)
		{
			AMPInstanceBase instance = FindInstance(InstanceId);
			if (instance is null) return ActionResult.FailureReason("No such instance");
			IInstanceManager manager = instance.SourceInstanceManager;
			// The manager is needed because port changes are applied through it, not through the
			// instance object.
			if (manager is null) return ActionResult.FailureReason("This instance does not have an instance manager associated with it. Please report this to the AMP developers.");

			// Only ports 1024 to 65535 are accepted, so privileged ports (below 1024) are rejected. The
			// first offending value is reported, for example 80 gives "80 is not a valid port number."
			// A null PortMappings throws here.
			var invalid = PortMappings.Where(p => p.Value < 1024 || p.Value > 65535);
			if (invalid.Any())
				return ActionResult.FailureReason($"{invalid.First().Value} is not a valid port number.");

			ActionResult result = await manager.UpdateInstancePortMappings(InstanceId, PortMappings, ApplicationIP, mustStop, AdvertisedAddress, AdvertisedAddressIncludesPort);
			// The group for the instance's target is refreshed only when the manager reports
			// success.
			if (result.Status)
				RefreshGroup(instance.TargetID);
			return result;
		}

		/// <summary>
		/// Returns at once unless the ProductionReady licence feature is present, so callbacks are
		/// sent only on such installs.
		/// </summary>
		private async Task PostCallback(Uri uri, DeploymentCallbackResponse Data)
		{
			if (!InstanceInfo.HasFeature(LicenceFeatures.ProductionReady))
				return;

			// Up to 12 attempts are made. Only HTTP 200 ends the loop early; any other status, 201
			// or 204 included, is logged and retried.
			var retryAttempts = 1;
			while (retryAttempts <= 12)
			{
				try
				{
					this.log.Debug($"Posting deployment callback to {uri} - Success: {Data.Success}, Target: {Data.TargetId} - attempt {retryAttempts} of 12.");
					var response = await this.CallbackClient.Value.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(Data), Encoding.UTF8, "application/json"));
					this.log.Debug($"Callback Response: {response}");

					// The status is compared as a plain integer, so no other 2xx code is treated
					// as success.
					var statusCode = (int)response.StatusCode;
					if (statusCode == 200)
					{
						this.log.Debug($"Callback succeeded with response 200");
						return;
					}
					else
					{
						this.log.Warning($"Callback failed with status code {statusCode}\n{response}");
					}
				}
				catch (Exception e)
				{
					this.log.Warning($"Failed to send post deploy callback to {uri}");
					this.log.WriteException(e);
					// The 5-second pause follows only a thrown exception; a non-200 response
					// retries at once. If all 12 attempts throw, about 60 seconds of delay add up,
					// the last pause included.
					await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
				}

				retryAttempts++;
			}
			// Reached only when no attempt returned 200; the failure is logged and not rethrown.
			this.log.Warning($"Failed to send post deploy callback 12 times");
		}

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.Reconfigure)]
		public ActionResult ApplyInstanceConfiguration(Guid InstanceID, Dictionary<string, string> Args, bool RebuildConfiguration = false)
		{
			AMPInstanceBase instance = FindInstance(InstanceID);
			if (instance is null) return ActionResult.FailureReason("No such instance with this Id");

			// The task's final state comes from the manager's result, and the result's reason
			// becomes the task's message.
			return tasks.CreateTask("Reconfiguring Instance", $"Updating configuration for {instance.InstanceName}...").RunAsync(async task =>
			{
				ActionResult result = await instance.SourceInstanceManager.ApplyInstanceConfiguration(InstanceID, Args, task, RebuildConfiguration);
				task.End(result.Status ? TaskState.Completed : TaskState.Failed, result.Reason);
			});
		}

		/// <summary>
		/// The pairing of PostCreate values to StartupMode names is not one-to-one by name. Any value
		/// not listed falls back to InstallFromScratch.
		/// </summary>
		private static string GetStartupMode(PostCreateAppActions postCreate)
		{
			return postCreate switch
			{
				PostCreateAppActions.ExportAndCloneStopped => StartupMode.ExportAppAndCloneDoNotStart.ToString(),
				PostCreateAppActions.ExportAndCloneStart => StartupMode.ExportAppAndCloneToNewInstance.ToString(),
				PostCreateAppActions.ExportAndRestore => StartupMode.ExportAppAndRestoreToExistingInstance.ToString(),
				PostCreateAppActions.Export => StartupMode.ExportAppAndFinishInstance.ToString(),
				PostCreateAppActions.Start => StartupMode.PerformInitialStartAndStop.ToString(),
				_ => StartupMode.InstallFromScratch.ToString(),
			};
		}

		/// <summary>
		/// True for the three clone-or-restore actions, including ExportAndCloneStopped, and false
		/// for Export, Start, None and any other value.
		/// </summary>
		private static bool ShouldStartAfterClone(PostCreateAppActions postCreate)
		{
			return postCreate == PostCreateAppActions.ExportAndCloneStart
				|| postCreate == PostCreateAppActions.ExportAndRestore
				|| postCreate == PostCreateAppActions.ExportAndCloneStopped;
		}

		/// <summary>
		/// The description falls back in order: a non-generic module name, then App.DisplayName,
		/// then Meta.DisplayName, then ModuleDisplayName, then FriendlyName, then Module. For
		/// example, a GenericModule instance with only a FriendlyName "Lobby" gives "Lobby". The
		/// "GenericModule" match is ordinal, so "genericmodule" counts as non-generic and is
		/// returned as is.
		/// </summary>
		private static string GetCreateTaskDescription(AMPInstanceBase instance)
		{
			if (instance is null) return "Create instance";

			if (!instance.Module.Equals("GenericModule", StringComparison.Ordinal))
				return instance.Module;

			if (instance.DeploymentArgs is not null)
			{
				if (instance.DeploymentArgs.TryGetValue("GenericModule.App.DisplayName", out string axDisplayName) && !string.IsNullOrWhiteSpace(axDisplayName))
					return axDisplayName;
				if (instance.DeploymentArgs.TryGetValue("GenericModule.Meta.DisplayName", out string metaDisplayName) && !string.IsNullOrWhiteSpace(metaDisplayName))
					return metaDisplayName;
			}

			if (!string.IsNullOrWhiteSpace(instance.ModuleDisplayName))
				return instance.ModuleDisplayName;

			return string.IsNullOrWhiteSpace(instance.FriendlyName) ? instance.Module : instance.FriendlyName;
		}

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.CreateInstance)]
		public async Task<Dictionary<string, string>> GetInstanceLiveSettings(Guid instanceId)
		{
			// A missing instance yields an empty dictionary, not a failure.
			AMPInstanceBase instance = this.FindInstance(instanceId.ToString(), true);
			if (instance is null) return new Dictionary<string, string>();
			return await ReadInstanceLiveSettings(instance);
		}

		/// <summary>
		/// Returns the instance's current DeploymentArgs merged with its live config (from .kvp files for local instances).
		/// </summary>
		private static async Task<Dictionary<string, string>> ReadInstanceLiveSettings(AMPInstanceBase instance)
		{
			// The copy uses a case-insensitive comparer, so a .kvp key overwrites a deployment arg
			// that differs from it only in case.
			var result = new Dictionary<string, string>(instance.DeploymentArgs ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);

			// Only local instances with a path have files to read; other instances get their
			// deployment args alone.
			if (instance is not InstanceManagerPlugin.LocalAMPInstance local || string.IsNullOrEmpty(local.Path))
				return result;

			// The main module is read first and then the plugins in list order. Keys are prefixed
			// with the module name, so files collide only if a name repeats, and then the later
			// file wins.
			var orderedModules = new List<string> { local.Module };
			orderedModules.AddRange(local.Plugins ?? []);

			foreach (var modulePart in orderedModules)
			{
				// The built-in Minecraft module's config file is named "MinecraftModule"
				var moduleNameFormatted = modulePart == "Minecraft" ? "MinecraftModule" : modulePart;
				string kvpPath = Path.Combine(local.Path, moduleNameFormatted + ".kvp");
				if (!File.Exists(kvpPath)) continue;

				try
				{
					foreach (string line in await File.ReadAllLinesAsync(kvpPath))
					{
						// Comment lines and blank lines are skipped.
						if (line.StartsWith('#') || string.IsNullOrWhiteSpace(line)) continue;
						int equalsIndex = line.IndexOf('=');
						// An index below 1 means there is no '=' or the line starts with one, so
						// there is no key and the line is skipped.
						if (equalsIndex < 1) continue;
						string key = moduleNameFormatted + "." + line[..equalsIndex].Trim();
						// Only the key is trimmed; the value keeps its spacing and any further
						// '='. For example, "Foo.Bar= x=1" in MinecraftModule.kvp gives the key
						// "MinecraftModule.Foo.Bar" and the value " x=1".
						string value = line[(equalsIndex + 1)..];
						result[key] = value;
					}
				}
				catch (Exception)
				{
					// File may be locked or unreadable - ignore and move on
				}
			}

			return result;
		}

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.CreateInstance)]
		public ActionResult CreateLocalInstance(LocalAMPInstance Instance, PostCreateAppActions PostCreate = PostCreateAppActions.None)
		{
			// Trim is called on the configured key before the empty check at 254, so that check
			// sees the trimmed value.
			var licenceKey = this.module.config.Defaults.NewInstanceKey.Trim();
			// The defaults are written onto the incoming object before the limit and licence
			// checks, so it is changed even when the request is refused.
			Instance.ProvisionLicence = licenceKey;
			Instance.AutoConfigure = true;
			Instance.IP = this.module.config.Network.DefaultIPBinding;
			Instance.IsContainerInstance = this.module.config.Defaults.UseDocker;
			Instance.UseHostModeNetwork = this.module.config.Network.UseDockerHostNetwork;
			Instance.CustomMountBinds = this.module.config.Defaults.DefaultMountBindings;
			Instance.ApplicationIP = this.module.config.Network.DefaultAppIPBinding;
			if (!string.IsNullOrWhiteSpace(this.module.config.Network.BaseURL))
				Instance.DeploymentArgs["Core.AMP.DisplayBaseURI"] = this.module.config.Network.BaseURL;

			Instance.DeploymentArgs["Core.Login.MetricsServerPort"] = this.module.config.Network.MetricsServerPort.ToString();

			if (!this.module.config.Limits.CreateLocalInstances)
				return ActionResult.FailureReason("This ADS instance is configured to not create instances.");

			if (string.IsNullOrEmpty(licenceKey))
				return ActionResult.FailureReason("An AMP licence key must be specified in settings to create new instances. See Configuration > Instance Deployment > Deployment Defaults > Licence Key.", "https://licensing.example/AMP", "Purchase AMP");

			// A non-negative datastore id takes priority over tags. The lookup blocks on .Result,
			// and a null result falls back to GetBestDatastore(null). The path is the datastore
			// directory plus the instance name, e.g. /data with "Survival" gives /data/Survival.
			if (Instance.DatastoreId > -1)
			{
				InstanceDatastoreManager.InstanceDatastore datastore = datastoreManager.GetDatastore(Instance.DatastoreId).Result ?? datastoreManager.GetBestDatastore(null);
				if (datastore is null)
					return ActionResult.FailureReason("No such datastore with this Id and no fallback datastore available.");
				Instance.Path = Path.Combine(datastore.Directory, Instance.InstanceName);
			}
			else if (Instance.TagsUsedForConfiguration)
			{
				var d = datastoreManager.GetBestDatastore(Instance.Tags);
				if (!d.Status)
					return ActionResult<AMPInstanceBase>.FailureReason(d.Reason);
				Instance.Path = Path.Combine(d.Result.Directory, Instance.InstanceName);
			}

			// The startup mode is set last, once every refusal check has passed, and is logged for
			// tracing.
			Instance.DeploymentArgs["Core.AMP.AppStartupMode"] = GetStartupMode(PostCreate);
			log.Debug($"StartupMode: {Instance.DeploymentArgs["Core.AMP.AppStartupMode"]}");

			return tasks.CreateTask("Create instance", GetCreateTaskDescription(Instance)).RunAsync(async task =>
			{
				try
				{
					ActionResult result = await this.localInstanceManager.CreateInstance(Instance, PostCreate, task);
					if (!result.Status)
					{
						this.log.Warning($"Create Instance Failed: {result.Reason}");
						task.End(TaskState.Failed, result.Reason);
					}
					else
					{
						task.End(TaskState.Completed, "");
					}

					// The event is raised after success or failure but not when an exception is
					// thrown. Copying it to a local first avoids a race with handlers being
					// removed.
					EventHandler<EventArgs> ev = this.NodeCacheInvalidated;
					if (ev != null)
						ev(this, EventArgs.Empty);
				}
				catch (Exception e)
				{
					// Exceptions are logged and turned into a failed task, so they never escape
					// the task delegate.
					this.log.WriteException(e);
					task.End(TaskState.Failed, e.Message);
				}
			});
		}

		[JSONMethod, RequiresPermissions(InstanceManagementPermissions.CreateInstance), OptionalPermissions(InstanceManagementPermissions.SelfAssignInstance)]
		public async Task<ActionResult> CreateInstanceFromSpec(Guid SpecId, Guid TargetADSInstance, string FriendlyName, PostCreateAppActions PostCreate = PostCreateAppActions.None, bool StartOnBoot = false, int TargetDatastore = -1, string Group = null)
		{
			try
			{
				// Remote config stores and the app cache are refreshed first, so a spec added
				// since the last refresh can be found.
				await module.RefreshRemoteConfigStores(false, false);
				RefreshAppCache();
				var app = (await SupportedAppsCache.GetValueAsync()).SingleOrDefault(app => app.Id == SpecId);
				if (app is null) return ActionResult.FailureReason("No application exists with this ID.");
				// Each call creates the instance under a fresh Guid, with the app's module name,
				// settings and display image.
				return CreateInstance(TargetADSInstance, Guid.NewGuid(), app.ModuleName, string.Empty, FriendlyName, null, 0, null, null, app.Settings, true, PostCreate, StartOnBoot, app.DisplayImageSource, TargetDatastore, Group, app);
			}
			catch (InvalidOperationException)
			{
				/*
				 * InvalidOperationException is thrown by LINQ single or singleordefault when there is more than one element selected.
				 */
				return ActionResult.FailureReason($"There are multiple app definitions with Id {SpecId} - check the app configs and make sure there are no duplicate Ids.");
			}
			catch (Exception e) when (IsTargetUnreachable(e))
			{
				// Errors that IsTargetUnreachable recognises are reported with the target's
				// display name; any other exception propagates.
				return ActionResult.FailureReason($"Target '{TargetDisplayName(TargetADSInstance)}' could not be reached: {e.Message}");
			}
		}
	}
}
