/*
 * Stores deployment templates as datastore records and turns a template into a new managed
 * instance on a local or remote target. Deployment builds one settings dictionary from config
 * defaults, the template's mappings, caller extras and the matched application spec, then derives
 * the instance's properties from it. Before the instance exists, it can create or reuse a user and
 * grant that user rights keyed on the instance's pre-generated ID. It then hands the instance to
 * either the local instance manager or the remote target's manager. For remote targets, it polls
 * until the remote reports the new instance.
 */
using System.Linq.Expressions;

using InstanceManagerPlugin;

using ModuleShared;

using Newtonsoft.Json.Linq;

namespace ADSModule
{
	/// <summary>
	/// The datastore holds the templates. The other injected services are used only during
	/// deployment.
	/// </summary>
	public class TemplateManager : ITemplateManager
	{
		public class DeployResult
		{
			//Did the process actually complete?
			public bool Success { get; set; }
			//Resultant instance, will be null if not successful
			public AMPInstanceBase NewInstance { get; set; }
			//Whether a new user was created, and should be password reset instead of
			//added into the configuration
			public bool NewUserCreated { get; set; }
		}

		private readonly IDataStoreProvider datastore;
		private readonly IInstanceManager localInstances;
		private readonly IAuthenticationProvider auth;
		private readonly ADSConfig config;
		private readonly ILogger log;
		private readonly WebMethods webMethods;
		/// <summary>
		/// Used only when deploying to a local target whose template selects datastores by tag.
		/// </summary>
		private readonly InstanceDatastoreManager datastoreMgr;

		public TemplateManager(IDataStoreProvider datastore, IInstanceManager instanceManager, IAuthenticationProvider auth,
			ADSConfig config, ILogger log, WebMethods webMethods, InstanceDatastoreManager datastoreMgr)
		{
			this.datastore = datastore;
			this.localInstances = instanceManager;
			this.auth = auth;
			this.config = config;
			this.log = log;
			this.webMethods = webMethods;
			this.datastoreMgr = datastoreMgr;

			// The record type is registered in the constructor, before any template method below
			// reads or writes DeploymentTemplate records.
			datastore.RegisterRecordType<DeploymentTemplate>();
		}

		/// <summary>
		/// Returns every stored template, with no filtering or ordering.
		/// </summary>
		public IEnumerable<DeploymentTemplate> GetTemplates()
			=> datastore.Get<DeploymentTemplate>();

		/// <summary>
		/// Uniqueness is checked with a plain, case-sensitive == against every stored name, so
		/// "Alpha" and "alpha" can both exist. The new record has only its Name set; all other
		/// fields keep their defaults.
		/// </summary>
		public ActionResult CreateTemplate(string Name)
		{
			if (datastore.Get<DeploymentTemplate>().Any(t => t.Name == Name))
			{
				return ActionResult.FailureReason(new RawString("A template with this name already exists."));
			}

			DeploymentTemplate newTemplate = new DeploymentTemplate
			{
				Name = Name
			};

			datastore.Add(newTemplate);

			return ActionResult.Success;
		}

		/// <summary>
		/// Only the Id is checked for existence. The passed object is then written as given,
		/// whatever its name or contents.
		/// </summary>
		public ActionResult UpdateTemplate(DeploymentTemplate toUpdate)
		{
			if (datastore.Find<DeploymentTemplate>(toUpdate.Id) == null)
				return ActionResult.FailureReason(new RawString("No such template."));

			datastore.Update(toUpdate);
			return ActionResult.Success;
		}

		/// <summary>
		/// The name check runs before the Id lookup, so a duplicate name is reported even when Id
		/// matches no template.
		/// </summary>
		public ActionResult CloneTemplate(int Id, string NewName)
		{
			if (datastore.Get<DeploymentTemplate>().Any(t => t.Name == NewName))
			{
				return ActionResult.FailureReason(new RawString("A template with this name already exists."));
			}

			DeploymentTemplate? originalTemplate = datastore.Find<DeploymentTemplate>(Id);

			if (originalTemplate == null)
			{
				return ActionResult.FailureReason(new RawString("No such template."));
			}

			// Every template field except Id is copied. SettingMappings and Tags get new
			// collections, so editing the clone's collections leaves the original's untouched, and
			// a null collection in the original becomes an empty one.
			DeploymentTemplate newTemplate = new DeploymentTemplate
			{
				Name = NewName,
				Description = originalTemplate.Description,
				Module = originalTemplate.Module,
				TemplateInstance = originalTemplate.TemplateInstance,
				TemplateRole = originalTemplate.TemplateRole,
				TemplateBaseApp = originalTemplate.TemplateBaseApp,
				CloneRoleIntoUser = originalTemplate.CloneRoleIntoUser,
				SettingMappings = new Dictionary<string, string>(originalTemplate.SettingMappings ?? new Dictionary<string, string>()),
				ZipOverlayPath = originalTemplate.ZipOverlayPath,
				StartOnBoot = originalTemplate.StartOnBoot,
				MatchDatastoreTags = originalTemplate.MatchDatastoreTags,
				Tags = new List<string>(originalTemplate.Tags ?? new List<string>())
			};

			datastore.Add(newTemplate);

			return ActionResult.Success;
		}

		/// <summary>
		/// Returns the instance object as reported by the remote when one is found. Otherwise it
		/// returns the locally built instance. Any failure from the version check, an auth step,
		/// datastore selection or creation is returned as a failed result.
		/// </summary>
		public async Task<ActionResult<AMPInstanceBase?>> DeployTemplate(DeploymentTemplate fromTemplate, IADSInstance remote, string? FriendlyName = null,
			string? Tag = null, string? NewUsername = null, string? NewPassword = null, string? NewEmail = null,
			PostCreateAppActions PostCreate = PostCreateAppActions.None, bool StartOnBoot = false, RunningTask? WithTask = null, 
			Dictionary<string, string>? ExtraProvisionSettings = null, IEnumerable<string>? RequiredTags = null)
		{
			ArgumentNullException.ThrowIfNull(fromTemplate, nameof(fromTemplate));
			ArgumentNullException.ThrowIfNull(remote, nameof(remote));
			// A blank tag is treated as no tag, so later "Tag ?? ..." fallbacks and the instance's
			// Tag property see null instead of whitespace.
			if (string.IsNullOrWhiteSpace(Tag)) Tag = null;

			log.Debug($"Preconfiguring template deployment for {fromTemplate.Name} to {remote}...");
			Dictionary<string, string> ProvisionSettings = new Dictionary<string, string>
			{
				["Core.Login.UseAuthServer"] = true.ToString(),
				["Core.Login.AuthServerURL"] = config.Defaults.DefaultAuthServerURL.ToString(),
				["Core.Login.MetricsServerPort"] = config.Network.MetricsServerPort.ToString(),
				["Core.AMP.DisplayBaseURI"] = config.Network.BaseURL
			};
			// The order of these calls sets the layering of sources: global default settings, then
			// the template's mappings, then caller-supplied extras.
			ProvisionSettings.UpdateRange(config.Defaults.DefaultSettings);
			ProvisionSettings.UpdateRange(fromTemplate.SettingMappings);
			ProvisionSettings.UpdateRange(ExtraProvisionSettings);

			string DisplayImageSource = "";

			IEnumerable<ApplicationSpec> supportedApps = await webMethods.GetSupportedApplications();

			// A base app matched by friendly name replaces the template's Module, on the caller's
			// own template object. Its settings are written with the indexer, so they override any
			// same key from every earlier layer. If no app matches, Module stays as stored and
			// DisplayImageSource stays "".
			if (!string.IsNullOrWhiteSpace(fromTemplate.TemplateBaseApp))
			{
				var baseApp = supportedApps.FirstOrDefault(app => app.FriendlyName == fromTemplate.TemplateBaseApp);
				if (baseApp != null)
				{
					fromTemplate.Module = baseApp.ModuleName;
					DisplayImageSource = baseApp.DisplayImageSource;

					foreach (var kv in baseApp.Settings)
					{
						ProvisionSettings[kv.Key] = kv.Value;
					}
				}
			}
			else
			{
				// Without a base app, the module name is used only to look up a display image.
				var app = supportedApps.FirstOrDefault(app => app.ModuleName == fromTemplate.Module);
				
				if (app != null)
				{
					DisplayImageSource = app.DisplayImageSource;
				}
			}

			// This is written after all layers, so it always replaces any startup mode a template
			// or caller supplied. UpdateOnly maps to the same mode as UpdateAndStop. None and any
			// unlisted value fall to Install_OR_Update_AND_Stop.
			ProvisionSettings["Core.AMP.AppStartupMode"] = PostCreate switch
			{
				PostCreateAppActions.UpdateAndStart => StartupMode.Update_Start.ToString(),
				PostCreateAppActions.UpdateAndStop => StartupMode.Update_Stop.ToString(),
				PostCreateAppActions.UpdateOnly => StartupMode.Update_Stop.ToString(),
				PostCreateAppActions.InstallAndStart => StartupMode.Install_Start.ToString(),
				PostCreateAppActions.InstallOnly => StartupMode.Install_OR_Update_AND_Stop.ToString(),
				_ => StartupMode.Install_OR_Update_AND_Stop.ToString()
			};
			log.Debug($"StartupMode: {ProvisionSettings["Core.AMP.AppStartupMode"]}");
			
			// The config default is overridden by a "$$UseDocker" setting that reads as a bool. An
			// app that declares DockerRequired forces a container regardless, because the two are
			// ORed below.
			bool ContainerInstance = config.Defaults.UseDocker;

			if (ProvisionSettings.TryGetValue<bool>("$$UseDocker", out var flag))
				ContainerInstance = flag;

			bool ContainerForcedByApp = ProvisionSettings.ValueOrDefault("GenericModule.Meta.DockerRequired").GetBool();

			LocalAMPInstance newInstance = new LocalAMPInstance
			{
				AutoConfigure = true,
				DeploymentArgs = ProvisionSettings,
				InstanceName = config.ADS.UseTagAsInstanceName ? Tag ?? "" : "",
				FriendlyName = FriendlyName ?? (config.ADS.UseTagAsInstanceName ? Tag : null) ?? "" ,
				InstanceID = Guid.NewGuid(),
				IP = config.Network.DefaultIPBinding,
				IsContainerInstance = ContainerInstance || ContainerForcedByApp,
				IsSharedInstance = config.Defaults.CreateAsShared,
				ManagementMode = ManagementModes.ManagedApp,
				Module = fromTemplate.Module,
				ReleaseStream = AMPReleaseStreams.Live,
				DaemonAutostart = StartOnBoot || fromTemplate.StartOnBoot,
				TargetID = remote.InstanceId,
				ProvisionLicence = config.Defaults.NewInstanceKey,
				Tag = Tag,
				MatchVersion = config.Defaults.MatchVersion,
				ExcludeFromFirewall = config.Defaults.ExcludeFromFirewall,
				DisplayImageSource = DisplayImageSource,
				SpecificDockerImage = ProvisionSettings.ValueOrDefault("GenericModule.Meta.SpecificDockerImage"),
				ExtraContainerPackages = ProvisionSettings.ValueOrDefault("GenericModule.Meta.ExtraContainerPackages", "[]").CoerceInto<List<string>>(),
				Tags = RequiredTags?.ToList() ?? new List<string>(),
				TagsUsedForConfiguration = fromTemplate.MatchDatastoreTags,
				OverlayPath = fromTemplate.ZipOverlayPath,
				CreatedBy = AmpSession.Current?.UserId ?? Guid.Empty,
				CustomMountBinds = config.Defaults.DefaultMountBindings,
				ApplicationIP = (string.IsNullOrWhiteSpace(config.Network.DefaultAppIPBinding) ? (!string.IsNullOrWhiteSpace(ProvisionSettings.ValueOrDefault("GenericModule.App.ApplicationIPBinding")) ? ProvisionSettings.ValueOrDefault("GenericModule.App.ApplicationIPBinding") : "0.0.0.0"): config.Network.DefaultAppIPBinding)!,
				IsMultiIPAware = string.Equals(fromTemplate.Module, nameof(Module.Minecraft), StringComparison.OrdinalIgnoreCase) || (ProvisionSettings.TryGetValue("GenericModule.Meta.AppIsMultiIPAware", out var mip) ? mip.GetBool() : false)
			};

			// The remote's version is taken from the first instance on it whose Module is "ADS".
			Version? remoteAdsVer = remote.Instances.FirstOrDefault(i => (i.Module == "ADS"))?.AMPVersion;

			// The minimum version check only applies to GenericModule deployments with
			// MatchVersion on. If the remote has no ADS instance, remoteAdsVer is null and
			// deployment goes ahead.
			if (newInstance.Module == nameof(Module.GenericModule) && newInstance.MatchVersion &&
				!string.IsNullOrWhiteSpace(ProvisionSettings.ValueOrDefault("GenericModule.Meta.MinAMPVersion")) &&
				remoteAdsVer != null && remoteAdsVer < Version.Parse(ProvisionSettings.ValueOrDefault("GenericModule.Meta.MinAMPVersion")!)
				)
			{
				// This check happens before any user is created, so a rejected deployment, for
				// example remote 2.4.0 against a minimum of 2.5.0, leaves nothing behind.
				return ActionResult<AMPInstanceBase>.FailureReason($"The instance version {remoteAdsVer} is lower than the minimum version of {ProvisionSettings["GenericModule.Meta.MinAMPVersion"]} for this template");
			}

			log.Debug($"New instance assigned ID {newInstance.InstanceID}.");

			// User steps run only for a non-blank username, and each returns at the first failed
			// auth call. Permissions use the pattern "Instances.<guid>.*", built from the ID
			// generated above, because the instance itself does not exist yet.
			if (!string.IsNullOrWhiteSpace(NewUsername))
			{
				UserInfo? existingUser = await auth.GetUserInfo(NewUsername);

				Guid UserId;

				if (existingUser != null)
				{
					log.Debug($"Specified user {NewUsername} already exists, using existing user ID {existingUser.ID} for deployment.");
					UserId = existingUser.ID;
					log.Debug($"Adding user permission to manage new instance...");
					var addUserRole = await auth.UpdateRolePermission(UserId, $"Instances.{newInstance.InstanceID}.*", true);
					if (!addUserRole.Status) return ActionResult<AMPInstanceBase?>.FromActionResult(addUserRole);
				}
				else
				{
					log.Debug($"Creating new user {NewUsername} for template deployment.");
					var createUserResult = await auth.CreateUser(NewUsername, NewPassword);
					if (!createUserResult.Status) return ActionResult<AMPInstanceBase?>.FromActionResult(createUserResult);
					UserId = createUserResult.Result;

					log.Debug($"Updating new user information and assigning to instance...");
					var updUserResult = await auth.UpdateUser(NewUsername, NewEmail, false, false, false, false);
					if (!updUserResult.Status) return ActionResult<AMPInstanceBase?>.FromActionResult(updUserResult);

					// With SingleUserInstance, a new user is bound to this instance instead of
					// being given the wildcard permission. Existing users always get the
					// permission.
					if (config.ADS.SingleUserInstance)
					{
						var instUserResult = await auth.SetUserInstance(UserId, newInstance.InstanceID);
						if (!instUserResult.Status) return ActionResult<AMPInstanceBase?>.FromActionResult(instUserResult);
					}
					else
					{
						log.Debug($"Adding user permission to manage new instance...");
						var addUserRole = await auth.UpdateRolePermission(UserId, $"Instances.{newInstance.InstanceID}.*", true, false);
						if (!addUserRole.Status) return ActionResult<AMPInstanceBase?>.FromActionResult(addUserRole);
					}
				}

				// With CloneRoleIntoUser, the role's permissions are copied into the user.
				// Otherwise the user is added as a member, unless an existing user already holds
				// that role. A newly created user is always added.
				if (fromTemplate.TemplateRole.HasValue)
				{
					if (fromTemplate.CloneRoleIntoUser)
					{
						var rolePermissionResult = await auth.CloneRolePermissions(fromTemplate.TemplateRole.Value, UserId);
						if (!rolePermissionResult.Status) return ActionResult<AMPInstanceBase?>.FromActionResult(rolePermissionResult);
					}
					else if (existingUser == null || !existingUser.Roles.Any(r => r == fromTemplate.TemplateRole))
					{
						var addRole = await auth.AddMember(fromTemplate.TemplateRole.Value, UserId);
						if (!addRole.Status) return ActionResult<AMPInstanceBase?>.FromActionResult(addRole);
					}
				}
			}

			log.Info("Creating remote instance and deploying...");

			// With an empty InstanceName, Path.Combine yields the datastore directory itself. If
			// no datastore fits the tags, deployment stops before the instance is created.
			if (remote is LocalADSInstance && newInstance.TagsUsedForConfiguration)
			{
				var best = datastoreMgr.GetBestDatastore(newInstance.Tags);
				if (!best.Status) return ActionResult<AMPInstanceBase?>.FailureReason(best.Reason);
			
				newInstance.Path = Path.Combine(best.Result!.Directory, newInstance.InstanceName);
			}

			// A RemoteADSInstance whose RemoteIM is null falls back to the local instance manager,
			// just like a local target.
			RemoteADSInstance? asRemote = remote as RemoteADSInstance;
			IInstanceManager? remoteTarget = asRemote?.RemoteIM;

			var createInstanceResult = await (remoteTarget ?? localInstances).CreateInstance(newInstance, PostCreate, WithTask);
			// A failure to delete the users is only logged. The caller receives the creation
			// failure.
			if (!createInstanceResult.Status)
			{
				// automatically destroy the auth entry
				if (!(await auth.DeleteInstanceUsers(newInstance.InstanceID)).Status)
					log.Warning($"Failed to delete instance-specific user(s) for {newInstance.InstanceID}");

				return ActionResult<AMPInstanceBase?>.FromActionResult(createInstanceResult);
			}

			// Polling makes at most 60 attempts and waits 5 seconds after each miss, including the
			// last, so the wait is about 60 × 5 = 300 seconds plus the refresh time before giving
			// up.
			if (asRemote?.RemoteIM != null)
			{

				log.Debug("Deployment complete, waiting for instance to be ready...");
				int retryAttempts = 1;
				RemoteAMPInstance? newRemoteInstance;
				do
				{
					log.Debug($"Querying remote instance, attempt {retryAttempts}/{60}...");
					await asRemote.RemoteIM.UpdateInstances();

					newRemoteInstance = asRemote.RemoteIM.Instances.OfType<RemoteAMPInstance>().FirstOrDefault(i => i.InstanceID == newInstance.InstanceID);

					if (newRemoteInstance == null)
					{
						log.Debug($"{remote} did not return new instance information, waiting 5 seconds...");
						await Task.Delay(5000);
						retryAttempts++;
					}
				} while (newRemoteInstance == null && retryAttempts <= 60);

				if (newRemoteInstance != null)
					return newRemoteInstance;

				log.Warning($"Remote target {remote.FriendlyName} at {remote} failed to provide information about a newly created instance ({newInstance.InstanceID} - {newInstance.FriendlyName}) in a timely manner. Some information is not available.");
			}

			// This is reached for local targets, for remote targets without a remote manager, and
			// after the poll times out, in which case the instance lacks the remote's details.
			return newInstance;
		}

		/// <summary>
		/// A missing Id fails with a message that includes the Id. Otherwise the fetched record is
		/// deleted.
		/// </summary>
		public ActionResult DeleteTemplate(int Id)
		{
			DeploymentTemplate? tocheck = datastore.Find<DeploymentTemplate>(Id);

			if (tocheck == null)
			{
				return ActionResult.FailureReason($"No such template with id {Id}");
			}

			datastore.Delete(tocheck);

			return ActionResult.Success;
		}

		/// <summary>
		/// Returns null when no template has this Id.
		/// </summary>
		public DeploymentTemplate? GetTemplate(int Id)
		{
			return datastore.Find<DeploymentTemplate>(Id);
		}
	}
}
