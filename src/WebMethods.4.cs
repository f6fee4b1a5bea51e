/*
 * Exposes three web API operations. DeployADSTemplate validates a stored template, ranks the local
 * host and attached remote hosts by fitness, and provisions on the first viable target in a
 * background task, then posts a signed callback. CommunityPage renders a cached public HTML status
 * page for one instance from a template file. ReconfigureInstance applies a partial set of
 * settings to an instance and hands it to that instance's own manager. Of the nested permission
 * enums, ReconfigureInstance checks one member, SuspendInstances, against the current session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ADSModule.Controllers;
using ADSModule.Specs;
using InstanceManagerPlugin;
using Microsoft.AspNetCore.Http;
using ModuleShared;
using ModuleShared.Auditing;
using ModuleShared.Authentication;
using ModuleShared.Network.HTTP;
using Newtonsoft.Json;

namespace ADSModule
{

	public partial class WebMethods : WebMethodsBase, IPermissionNodesProvider, IInstanceAuthInfoProvider
	{
		#region Resource Management Permissions
		/// <summary>
		/// Management permission nodes. The members with EnumDisplayName carry their own display
		/// text, and SelfAssignInstance also requires the DeploymentManager licence feature.
		/// </summary>
		public enum InstanceManagementPermissions
		{
			RegisterToController,
			CreateInstance,
			SuspendInstances,
			UpgradeInstances,
			[EnumDisplayName("Stop any instance", "", "")]
			StopInstances,
			DeleteInstances,
			[EnumDisplayName("Start any instance", "", "")]
			StartInstances,
			AttachRemoteADSInstance,
			RemoveRemoteADSInstance,
			EditRemoteTargets,
			Reconfigure,
			[EnumDisplayName("Restart any instance", "", "")]
			RestartInstances,
			RefreshConfiguration,
			RefreshRemoteConfigStores,
			ManageSuspendedInstances,
			[EnumDisplayName("Manage created instances", "", "")]
			[RequiresFeatures(LicenceFeatures.DeploymentManager)]
			SelfAssignInstance
		}
		public enum InstancePermissions
		{
			Start,
			Stop,
			Restart,
			Update,
			Manage,
		}
		public enum DatastoreManagementPermissions
		{
			ManageDatastores,
		}
		public enum TemplateManagementPermissions
		{
			ManageTemplates,
		}
		#endregion
		private enum RepoType
		{
			AppTemplates,
			ServiceConfigs,
		}
		/// <summary>
		/// All request checks run before any await that starts work, so a rejected request gets its
		/// failure reason directly. An accepted one gets a RunningTask that is created before
		/// provisioning begins and finishes later in the background.
		/// </summary>
		[AMPAPI("Deploy a configuration template", AMPPermission.ConfigureInstances | AMPPermission.CreateNewInstances, ADSPermission.DeployTemplates)]
		[APIParameterDocumentation(RequestFields = [
			"Secret = Shared secret for callback security",
			"Tag = Optional routing tag to filter target hosts",
			"TemplateID = Template database ID to deploy",
			"FriendlyName = Friendly display name for the new instance",
			"NewUsername = Username for automatically created instance manager account",
			"NewPassword = Password for automatically created instance manager account",
			"NewEmail = Email address for automatically created instance manager account",
			"PostCreate = Post-creation actions (e.g., autostart instance)",
			"RequiredTags = List of tags that the target host must have",
			"ExtraProvisionSettings = Additional key-value configuration settings for provisioning"
		])]
		public async Task<RunningTask> DeployADSTemplate(
			[APIParameter("Shared secret for callback security")]
			string Secret,
			[APIParameter("Optional routing tag to filter target hosts")]
			string Tag,
			[APIParameter("Friendly display name for the new instance")]
			string FriendlyName,
			[APIParameter("Username for automatically created instance manager account")]
			string NewUsername,
			[APIParameter("Password for automatically created instance manager account")]
			string NewPassword,
			[APIParameter("Email address for automatically created instance manager account")]
			string NewEmail,
			[APIParameter("Post-creation actions (e.g., autostart instance)")]
			InstanceManagerPlugin.PostCreateAppActions PostCreate,
			[APIParameter("Additional key-value configuration settings for provisioning")]
			Dictionary<string, string> ExtraProvisionSettings,
			[APIParameter("Template database ID to deploy")]
			int TemplateID,
			[APIParameter("List of tags that the target host must have")]
			List<string> RequiredTags
		)
		{
			// Without a template manager no template can be looked up, so a fixed unavailability
			// result is returned before anything else runs.
			if(templateManager == null)
			{
				return taskNotAvailableReason;
			}

			// The template is fetched here but only checked for null further down, after the
			// request log is written, so a request for an unknown Id is still logged. Null tag and
			// setting collections become empty ones so the union and viability checks never see
			// null.
			DeploymentTemplate template = templateManager.GetTemplate(TemplateID);
			RequiredTags ??= [];
			ExtraProvisionSettings ??= [];

			// The log keeps the request shape but masks the password and secret with as many
			// asterisks as they have characters; for example, a password "abc" is stored as "***".
			// Write errors are logged and do not stop the deployment.
			if(module.config.ADS.LogAllTemplateDeployments)
			{
				try
				{
					Directory.CreateDirectory(DeployLogsDir);

					await File.WriteAllTextAsync(Path.Combine(DeployLogsDir, $"DeployTemplate-{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}.json"),
						JsonConvert.SerializeObject(
							new
							{
								TemplateId = TemplateID,
								NewUsername,
								NewPassword = new string('*', NewPassword?.Length ?? 0),
								NewEmail,
								RequiredTags,
								Tag,
								FriendlyName,
								Secret = new string('*', Secret?.Length ?? 0),
								PostCreate,
								ExtraProvisionSettings
							},
							Formatting.Indented
						)
					);
				}
				catch(Exception e)
				{
					log.Warning($"Unable to write deployment log: {e.Message}");
					log.WriteException(e);
				}
			}
			// Without the Commercial feature, a non-blank NewUsername is accepted only if that
			// user already exists; a name that would have to be created fails the request. A blank
			// username skips the check.
			if(!InstanceInfo.HasFeature(LicenceFeatures.Commercial)
			   && !string.IsNullOrWhiteSpace(NewUsername)
			   && await auth.GetUserInfo(NewUsername) == null)
			{
				return RunningTask.FailureReason("Deploying templates with auto-generated users requires the Commercial Usage licence feature.");
			}
			if(template == null)
			{
				return RunningTask.FailureReason($"No such template with Id {TemplateID}");
			}
			// A template must name a module or a base application; a base application is resolved
			// to its module further down.
			if(string.IsNullOrWhiteSpace(template.Module) && string.IsNullOrWhiteSpace(template.TemplateBaseApp))
			{
				return RunningTask.FailureReason("Template has no module or base template specified.");
			}
			// The HTTPS check applies to the template's callback URL, which receives the secret,
			// only when a secret is supplied, and development mode skips it.
			if(!string.IsNullOrWhiteSpace(Secret)
			   && Uri.TryCreate(template.CallbackURL, UriKind.Absolute, out Uri callbackUri) && callbackUri.Scheme != "https"
			   && !module.config.ADS.DevelopmentMode)
			{
				return RunningTask.FailureReason("Security Failure - Template callback URL isn't HTTPS");
			}

			// The local host's fitness is refreshed first because viable targets are later sorted
			// by Fitness.Score. The local host competes with the remotes only when it reports
			// CanCreate.
			local.Fitness = GetProvisionFitness();

			List<IADSInstance> remotes = this.remotes.Remotes.Cast<IADSInstance>().ToList();

			if(local.CanCreate)
			{
				remotes.Add(local);
			}
			// Zero means no remotes are attached and the local host can't create instances.
			if(remotes.Count == 0)
			{
				return RunningTask.FailureReason("There are zero deployment targets available.");
			}
			// With a base application, the platforms come from the application that lists that
			// base name; otherwise they come from the application whose module name matches
			// case-insensitively.
			SupportedOS supportedPlatforms;

			//Cache the module name and its platforms
			if(!string.IsNullOrWhiteSpace(template.TemplateBaseApp))
			{
				//Determine the module to which the base template refers
				ApplicationSpec factory = (await GetSupportedApplications())
					.FirstOrDefault(s => s.BaseTemplateNames.Contains(template.TemplateBaseApp, StringComparer.InvariantCultureIgnoreCase));

				if(factory == null)
				{
					return RunningTask.FailureReason("Couldn't find the matching base template application");
				}
				//Copy the coerced module name to the template (this will be serialized across the network)
				template.Module = factory.ModuleName;
				supportedPlatforms = factory.SupportedPlatforms;
			}
			else
			{
				// If no supported applications are reported at all, every platform is assumed. If
				// some are reported but none matches the module, the result is None and the
				// request fails below.
				IEnumerable<ApplicationSpec> apps = await GetSupportedApplications();
				supportedPlatforms = apps.Any()
					? (apps.FirstOrDefault(s => s.ModuleName.Equals(template.Module, StringComparison.InvariantCultureIgnoreCase))?.SupportedPlatforms ?? SupportedOS.None)
					: SupportedOS.All;
			}
			if(supportedPlatforms == SupportedOS.None)
			{
				return RunningTask.FailureReason($"Couldn't determine OS compatibility for {template.Module} - check GetSupportedApplications() for module names and required deployment flags.");
			}

			// Template tags and required tags are merged with duplicates removed and blanks
			// dropped; for example, template tags [eu, gpu] and required tags [gpu, ""] give [eu,
			// gpu].
			List<string> AllTags = ( template.Tags ?? Enumerable.Empty<string>() ).Union(RequiredTags).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
			//Figure out which targets can deploy the app
			List<(IADSInstance Remote, string Reason)> evaluations = remotes.Select(r => (Remote: r, Reason: ADSUtils.IsViableUnManagedDeployTarget(r, template.Module, supportedPlatforms, AllTags, ExtraProvisionSettings))).ToList();
			string targetReport = FormatTargetReport(evaluations, AllTags);
			log.Info(targetReport);

			// Viable targets are tried in descending Fitness.Score order, so the best-scored host
			// gets the first attempt.
			List<IADSInstance> viableRemotes = evaluations.Where(e => e.Reason == null).Select(e => e.Remote).OrderByDescending(r => r.Fitness.Score).ToList();
			if(viableRemotes.Count == 0)
			{
				return RunningTask.FailureReason($"No viable deployment target could be found.\n{targetReport}");
			}
			RunningTask task = tasks.CreateTask($"Deploying {template.Name}", "Searching for target...");

			// The end handler is attached before the background work starts, so the end of this
			// task is passed on through tasksHub.
			task.TaskEnded += (_, e) => { tasksHub.SendTaskEndedNotification(e); };

			// A target is abandoned for the next one only when ProvisionFromTemplate or the wait
			// on its sub-task throws. Once a sub-task finishes, the loop stops whether that
			// sub-task completed or failed, and its outcome decides the parent task's end state.
			async Task DeployTemplate()
			{
				Exception ex = null;
				bool succeeded = false;

				foreach(IADSInstance remote in viableRemotes)
				{
					task.SetProgressMessage($"Trying {remote.RemoteURL} ({remote.Moniker})");
					task.SetProgress();

					try
					{
						log.Info("Beginning template deployment to " + remote.Moniker);
						// The sub-task is linked to this task through ParentTask, and its state is
						// read only after its Finished task completes.
						RunningTask subTask = await ProvisionFromTemplate(remote, template, Secret, FriendlyName, NewUsername, NewPassword, NewEmail, PostCreate, ExtraProvisionSettings);

						subTask.ParentTask = task;
						await subTask.Finished.ConfigureAwait(false);

						if(subTask.State == TaskState.Completed)
						{
							// A successful deployment is counted before the callback is attempted,
							// so a failed callback doesn't undo the count.
							UpdateCount(moduleConfig, c => c.ADS.TemplateDeployments, "home");

							if(!string.IsNullOrWhiteSpace(template.CallbackURL))
							{
								try
								{
									// The body is built from the sub-task's state object, which
									// the as cast turns into null if it is another type. The
									// signature is computed from the JSON body and the
									// Unix-seconds timestamp and also produces the nonce sent in
									// the headers.
									CallbackPayload payload = new(subTask.StateObject as TemplateCallbackInfo, Secret);
									string timestamp = payload.Timestamp.ToUnixTimeSeconds().ToString();
									string jsonPayload = JsonConvert.SerializeObject(payload);
									string signature = template.CreateSecureRequestSignature(jsonPayload, timestamp, 0, out string nonce);
									Uri url = new(template.CallbackURL);

									// Up to ten attempts are made. A 425 response makes the code
									// compute a fresh signature and nonce with the same timestamp
									// and try again. Any other status either succeeds and ends the
									// loop or throws from EnsureSuccessStatusCode. After ten 425
									// responses the loop ends without an error.
									for(int retryCount = 0; retryCount < 10; retryCount++)
									{
										// The idempotency key joins the timestamp and the current
										// nonce; for example, timestamp T and nonce N give "T-N".
										// Each retry after a 425 therefore carries a new key.
										Dictionary<string, string> headers = new()
										{
											{ "X-Test-Only-Validate-Only", "false" },
											{ HTTPCommon.HEADER_SIGNATURE, signature },
											{ HTTPCommon.HEADER_TIMESTAMP, timestamp },
											{ HTTPCommon.HEADER_NONCE, nonce },
											{ "Idempotency-Key", $"{timestamp}-{nonce}" }
										};
										HttpResponseMessage sendCallbackResponse = await task.PerformHTTPRequestAsync(HttpMethod.Post, url, headers, jsonPayload, HTTPCommon.MimeJSON, "Trigger-TemplateCallback");

										if(sendCallbackResponse.StatusCode == (HttpStatusCode)425)
										{
											//Retry the request, it's not our fault
											signature = template.CreateSecureRequestSignature(jsonPayload, timestamp, 0, out nonce);
										}
										else
										{
											sendCallbackResponse.EnsureSuccessStatusCode();

											break;
										}
									}
								}
								catch(Exception except)
								{
									// Callback failures are logged and counted but leave the
									// deployment marked as successful.
									log.Error("Sending end-of-provisioning callback to {0} failed: {1}", template.CallbackURL, except.Message);
									counters.Increment(moduleConfig, c => c.ADS.TemplateDeploymentCallbacks, "home");
								}
							}
						}
						// The sub-task's Exception may be null here; the end message then falls
						// back to the fixed text below.
						ex = subTask.Exception;
						succeeded = subTask.State == TaskState.Completed;

						break;
					}
					catch(Exception except)
					{
						// An exception moves the loop on to the next target. If every target
						// throws, the last exception's message becomes the failure reason.
						log.Info("Failed Deploying template {0} to module {1} on {2}: {3}", template.Name, template.Module, remote.Moniker, except.Message);
						ex = except;
						log.WriteException(except);
					}
				}
				if(succeeded)
				{
					task.End(TaskState.Completed, "");
				}
				else
				{
					task.End(TaskState.Failed, ex?.Message ?? "There are no viable deployment targets.");
				}
			}
			// The background work is started without being awaited, so the caller receives the
			// task right away and follows progress through it.
			_ = Task.Run(DeployTemplate).ConfigureAwait(false);

			return task;
		}
		/// <summary>
		/// Disabled pages and unknown instances answer 404. Rendered HTML is cached per serverId
		/// for one minute, and any failure while rendering answers 500 without caching anything.
		/// </summary>
		[AMPAPI("Get community page dynamic content", AMPPermission.ConfigureInstances)]
		[APIParameterDocumentation(RequestFields = ["ServerId = instance id"], ResultFields = "HTML formatted as text")]
		public async Task CommunityPage(HttpContext context, string serverId)
		{
			if(!module.config.Community.EnableCommunityPages)
			{
				context.Response.StatusCode = (int)HttpStatusCode.NotFound;

				return;
			}
			string cacheKey = $"CommunityPage_{serverId}";

			// A cache hit skips the instance lookup and template read entirely, so state changes
			// show only after the one-minute entry expires.
			if(module.cache.TryGetValue(cacheKey, out object cachedVal))
			{
				context.Response.ContentType = "text/html";
				await context.Response.WriteAsync((string)cachedVal);

				return;
			}
			AMPInstanceBase targetInstance = FindInstance(serverId);

			if(targetInstance == null)
			{
				context.Response.StatusCode = (int)HttpStatusCode.NotFound;

				return;
			}
			try
			{
				// On each cache miss the template is read from a path relative to the process's
				// working directory.
				string contents = await File.ReadAllTextAsync("./Plugins/ADSModule/WebRoot/Community.html");
				// An instance whose process isn't running gets the offline colour whatever its
				// AppState. For a running one, ready and sleeping share one colour, transitional
				// states share another, stopped and failed get the offline colour, and any other
				// state gets a default.
				string csFormat = targetInstance.Running
					? targetInstance.AppState switch
					{
						ApplicationState.Ready => "#159922",
						ApplicationState.Sleeping => "#159922",
						ApplicationState.Restarting => "#C14D00",
						ApplicationState.Starting => "#C14D00",
						ApplicationState.Stopping => "#C14D00",
						ApplicationState.Stopped => "#B70000",
						ApplicationState.Failed => "#B70000",
						_ => "steelblue"
					}
					: "#B70000";
				// The icon is chosen the same way. AwaitingUserInput and Failed show the error
				// icon, and unlisted states show the pending icon.
				string fontIconFormat = targetInstance.Running
					? targetInstance.AppState switch
					{
						ApplicationState.Ready => "play_circle",
						ApplicationState.Sleeping => "play_circle",
						ApplicationState.Stopped => "stop_circle",
						ApplicationState.Stopping => "stop_circle",
						ApplicationState.AwaitingUserInput => "error",
						ApplicationState.Failed => "error",
						_ => "pending"
					}
					: "stop_circle";
				// The split happens on the first colon only, so the rest stays intact; for
				// example, "steam:440" gives the prefix "steam", and the slice [6..] yields "440".
				// Each slice start equals the prefix length plus the colon. A "url" source has no
				// background, and a source with no colon or an unknown prefix gets neither image
				// nor background.
				string[] imageSourceParts = targetInstance.DisplayImageSource.Split(':', 2);
				string imageUrl = imageSourceParts[0] switch
				{
					"url" => targetInstance.DisplayImageSource[4..],
					"steam" => $"https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/{targetInstance.DisplayImageSource[6..]}/header.jpg",
					"internal" => $"/Plugins/ADSModule/Images/{targetInstance.DisplayImageSource[9..]}.jpg",
					_ => string.Empty
				};
				string bgUrl = imageSourceParts[0] switch
				{
					"steam" => $"url(https://shared.cloudflare.steamstatic.com/store_item_assets/steam/apps/{targetInstance.DisplayImageSource[6..]}/library_hero.jpg)",
					"internal" => $"url(/Plugins/ADSModule/Images/{targetInstance.DisplayImageSource[9..]}.jpg)",
					_ => "none"
				};
				string hostName = targetInstance is RemoteAMPInstance
					? new Uri(targetInstance.URL).Host
					: module.config.Network.InstanceHostname;
				EndpointInfo instanceEndpoint = targetInstance.ApplicationEndpoints.FirstOrDefault();
				// The friendly name, description and welcome message are HTML-encoded. The
				// "d-none" values hide the sections whose source value is blank. The object's
				// members are merged into the template text by MergeMembersIntoFormat.
				string output = new
				{
					FriendlyName = WebUtility.HtmlEncode(targetInstance.FriendlyName),
					Description = WebUtility.HtmlEncode(targetInstance.Description),
					Status = targetInstance.Running ? targetInstance.AppState.ToString() : "Offline",
					Uptime = targetInstance.AppState == ApplicationState.Ready ? $"Running for {targetInstance.Uptime}" : "Not Running",
					Users = targetInstance.Metrics.TryGetValue("Active Users", out MetricInfo metric) ? metric.RawValue : 0,
					CsColour = csFormat,
					FontIcon = fontIconFormat,
					module.config.Community.GeographicLocation,
					IpPort = instanceEndpoint?.Endpoint?.Replace("0.0.0.0", hostName) ?? "",
					WebLink = instanceEndpoint?.Uri?.Replace("0.0.0.0", hostName) ?? "",
					DisplayLinkClass = string.IsNullOrWhiteSpace(instanceEndpoint?.Uri) ? "d-none" : "",
					WelcomeMessage = WebUtility.HtmlEncode(targetInstance.WelcomeMessage),
					DisplayMessageClass = string.IsNullOrWhiteSpace(targetInstance.WelcomeMessage) ? "d-none" : "",
					BackgroundImageUrl = imageUrl,
					HeaderImageUrl = bgUrl,
					CommunityName = module.config.Community.CommunityDisplayName,
					CommunityLink = module.config.Community.CommunityURL,
					CommunityLinkClass = string.IsNullOrWhiteSpace(module.config.Community.CommunityURL) ? "d-none" : "",
					DiscordLink = module.config.Community.DiscordURL,
					DiscordLinkClass = string.IsNullOrWhiteSpace(module.config.Community.DiscordURL) ? "d-none" : "",
					LightModeClass = targetInstance.Running && targetInstance.AppState == ApplicationState.Ready ? "Online" : "OfflineTemporarily",
					AppType = targetInstance.ModuleDisplayName,
					AnalyticsEnabled = InstanceInfo.AnalyticsEnabled.ToString().ToLowerInvariant()
				}.MergeMembersIntoFormat(contents);

				module.cache.Add(cacheKey,
					output,
					TimeSpan.FromMinutes(1) //Service stats are updated once a minute, and this content doesn't change otherwise.
				);
				context.Response.ContentType = "text/html";
				await context.Response.WriteAsync(output);
			}
			catch
			{
				context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
			}
		}
		/// <summary>
		/// Only non-null parameters are copied to the instance, so omitted settings keep their
		/// current values. The instance's own manager then applies the changes through the task
		/// this method returns.
		/// </summary>
		[AMPAPI("Modify an existing instance configuration", AMPPermission.ConfigureInstances)]
		[APIParameterDocumentation(RequestFields = [
			"InstanceId = Instance GUID",
			"FriendlyName = New friendly name for the instance",
			"StartOnBoot = Whether the instance starts automatically on daemon boot",
			"Description = Instance description text",
			"ExcludeFromFirewall = Whether to exclude the instance from firewall management",
			"RunInContainer = Whether to run the instance in a Docker container",
			"ContainerMemory = Memory limit in MB for the container",
			"ContainerSwap = Swap limit in MB for the container",
			"MemoryPolicy = Container memory allocation policy",
			"ContainerMaxCPU = Maximum CPU usage allowed for the container",
			"ContainerCPUSet = CPU set specification for the container",
			"ContainerImage = Custom Docker image to use",
			"WelcomeMessage = Welcome message displayed in community pages",
			"DisplayGroup = Visual grouping category for the web UI",
			"ExtraContainerPackages = Additional OS packages to install in container",
			"IsMultiIPAware = Whether the instance can bind to multiple IP addresses",
			"UseHostModeNetwork = Whether to use host network mode for the container",
			"Suspended = Whether the instance is suspended",
			"SaveOnly = Save configuration without applying changes"
		], ResultFields = "Task started")]
		public async Task<ActionResult> ReconfigureInstance(
			[APIParameter("Instance GUID")]
			string InstanceId,
			[APIParameter("New friendly name for the instance")]
			string FriendlyName,
			[APIParameter("Whether the instance starts automatically on daemon boot")]
			bool? StartOnBoot,
			[APIParameter("Instance description text")]
			string Description,
			[APIParameter("Whether to exclude the instance from firewall management")]
			bool? ExcludeFromFirewall,
			[APIParameter("Whether to run the instance in a Docker container")]
			bool? RunInContainer,
			[APIParameter("Memory limit in MB for the container")]
			int? ContainerMemory,
			[APIParameter("Swap limit in MB for the container")]
			int? ContainerSwap,
			[APIParameter("Container memory allocation policy")]
			ContainerMemoryPolicy? MemoryPolicy,
			[APIParameter("Maximum CPU usage allowed for the container")]
			float? ContainerMaxCPU,
			[APIParameter("CPU set specification for the container")]
			string ContainerCPUSet,
			[APIParameter("Custom Docker image to use")]
			string ContainerImage,
			[APIParameter("Welcome message displayed in community pages")]
			string WelcomeMessage,
			[APIParameter("Visual grouping category for the web UI")]
			string DisplayGroup,
			[APIParameter("Additional key-value mount bindings for the instance")]
			Dictionary<string, string> CustomMountBindings,
			[APIParameter("Additional OS packages to install in container")]
			List<string> ExtraContainerPackages,
			[APIParameter("Whether the instance can bind to multiple IP addresses")]
			bool? IsMultiIPAware,
			[APIParameter("Whether to use host network mode for the container")]
			bool? UseHostModeNetwork,
			[APIParameter("Whether the instance is suspended")]
			bool? Suspended,
			[APIParameter("Save configuration without applying changes")]
			bool SaveOnly)
		{
			AMPInstanceBase instance = FindInstance(InstanceId);

			if(instance == null)
			{
				return ActionResult.FailureReason("No such instance with this name");
			}
			if(CustomMountBindings != null)
			{
				//This is our only opportunity to detect invalid mount bind paths - the reconfigure process merely logs any warnings.
				InstanceManagerPlugin.LocalInstanceManager.ExpandMountBinds(instance, CustomMountBindings, out List<string> distinctTargets);
				// distinctTargets lists the host paths that more than one binding resolves to. It
				// can repeat a path, which is why the message applies Distinct. Because this check
				// runs before the task is created, a conflict changes nothing.
				if(distinctTargets.Count > 0)
				{
					return ActionResult.FailureReason($"More than one mount bind resolves to the host path {string.Join(", ", distinctTargets.Distinct())}. Each host path can only be bound once.");
				}
			}
			// The final argument is true only for instances owned by a remote instance manager.
			RunningTask task = tasks.CreateTask("Reconfiguring Instance",
				"",
				false,
				false,
				false,
				null,
				instance.SourceInstanceManager is RemoteInstanceManager
			);

			try
			{
				if(FriendlyName != null)
				{
					instance.FriendlyName = FriendlyName;
				}
				if(StartOnBoot.HasValue)
				{
					instance.DaemonAutostart = StartOnBoot.Value;
				}
				if(Description != null)
				{
					instance.Description = Description;
				}
				if(ExcludeFromFirewall.HasValue)
				{
					instance.ExcludeFromFirewall = ExcludeFromFirewall.Value;
				}
				if(RunInContainer.HasValue)
				{
					instance.IsContainerInstance = RunInContainer.Value;
				}
				if(ContainerMemory.HasValue)
				{
					instance.ContainerMemoryMB = ContainerMemory.Value;
				}
				if(ContainerSwap.HasValue)
				{
					instance.ContainerSwapMB = ContainerSwap.Value;
				}
				if(MemoryPolicy.HasValue)
				{
					instance.ContainerMemoryPolicy = MemoryPolicy.Value;
				}
				if(ContainerMaxCPU.HasValue)
				{
					instance.ContainerCPUs = ContainerMaxCPU.Value;
				}
				if(ContainerCPUSet != null)
				{
					instance.ContainerCPUSetCPUs = ContainerCPUSet;
				}
				if(ContainerImage != null)
				{
					instance.SpecificDockerImage = ContainerImage;
				}
				if(WelcomeMessage != null)
				{
					instance.WelcomeMessage = WelcomeMessage;
				}
				if(DisplayGroup != null)
				{
					instance.Group = DisplayGroup;
				}
				if(CustomMountBindings != null)
				{
					instance.CustomMountBinds = CustomMountBindings;
				}
				if(ExtraContainerPackages != null)
				{
					instance.ExtraContainerPackages = ExtraContainerPackages;
				}
				if(IsMultiIPAware.HasValue)
				{
					instance.IsMultiIPAware = IsMultiIPAware.Value;
				}
				if(UseHostModeNetwork.HasValue)
				{
					instance.UseHostModeNetwork = UseHostModeNetwork.Value;
				}
				// Suspension changes only when the current session holds SuspendInstances.
				// Otherwise, or with no session, the Suspended value is ignored.
				if((AmpSession.Current?.HasPermission(InstanceManagementPermissions.SuspendInstances) ?? false) && Suspended.HasValue)
				{
					instance.Suspended = Suspended.Value;
				}

				// Every property change above is made on the instance object before this call, and
				// SaveOnly is passed through to the manager.
				ActionResult result = await instance.SourceInstanceManager.ReconfigureInstance(instance, task, SaveOnly);

				// A false result ends the task as failed with the manager's reason; it is not
				// thrown.
				if(result.Status)
				{
					task.End(TaskState.Completed, "");
				}
				else
				{
					task.End(TaskState.Failed, result.Reason);
				}
				// The module reloads after the manager returns, whether it succeeded or failed,
				// but not when an exception was caught.
				module.Reload();
			}
			catch(Exception e)
			{
				// An exception from the setters or the manager ends the task as failed. The task
				// is still returned, so the caller sees the failure through it.
				task.End(TaskState.Failed, e.Message);
			}

			return task;
		}
	}
}
