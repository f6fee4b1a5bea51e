/*
 * Serves the instance manager's JSON web methods, most of which pass straight through to
 * datastoreManager, templateManager or remotes. ApplyTemplate and DeployTemplate return a
 * RunningTask that callers use to follow the work, and they post a result callback to the
 * configured TemplateCallbackURL when a Secret is supplied. DeployTemplate works through a fixed
 * sequence: lease a port, create or prepare a user, find a template source, create the remote
 * instance, run post-create actions, wait for controller feedback, then report. Once the deploy
 * task exists, each failure path runs the local PushFailure cleanup. The constructor builds the
 * local instance description, which RefreshValues keeps current, and sets up the app caches and
 * the callback HttpClient.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using InstanceManagerPlugin;
using ModuleShared;
using ModuleShared.Authentication;
using Microsoft.AspNetCore.Http;
using steamcmdplugin;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Net.WebSockets;
using JsonException = Newtonsoft.Json.JsonException;
using System.IO.Compression;
using System.Threading;

namespace ADSModule
{
    [DisplayName("AMP Instance Manager")]
    public partial class WebMethods : WebMethodsBase, IPermissionNodesProvider, IInstanceAuthInfoProvider
    {
        internal LocalInstanceManager localInstanceManager;
        internal Steamcmdhelper steamcmd;

        private readonly IRunningTasksManager tasks;
        private readonly IPlatformInfo platform;
        private readonly ILogger log;
        private readonly ITokenRequester tokens;
        private readonly ModuleMain module;
        private readonly RemoteADSController remotes;
        private readonly IAMPInstanceInfo InstanceInfo;
        private readonly IPluginMessagePusher messages;
        /// <summary>
        /// Pairing state shared with DeployTemplate. Both fields are cleared before the post-create
        /// wait and read afterwards for the success callback, and the cancellation registration
        /// clears them again.
        /// </summary>
        private DateTime? PairingCodeExpires;
        private string TargetPairingCode;
        /// <summary>
        /// Describes this host's own instance pool. It is built in the constructor and its
        /// config-driven fields are refreshed by RefreshValues.
        /// </summary>
        internal LocalADSInstance local;

        /// <summary>
        /// Filled by BuildAppsCache. AppSummaryCache is derived from its value, so the two are
        /// invalidated together.
        /// </summary>
        private readonly CachedValue<IEnumerable<ApplicationSpec>> SupportedAppsCache;

        private readonly CachedValue<IEnumerable<ApplicationSpecSummary>> AppSummaryCache;

        /// <summary>
        /// May be null. In that case each template method returns notAvailableReason or a
        /// placeholder, except DeployTemplate, which returns null.
        /// </summary>
        internal TemplateManager templateManager;

        private readonly IAuthenticationProvider auth;

        const string DeployLogsDir = "TemplateDeployLogs";

        private readonly InstanceDatastoreManager datastoreManager;
        private readonly string AppsFile = "Plugins/ADSModule/WebRoot/AppMappings.json";
        private readonly Version MinimumManageVersion = new Version(2, 5, 0, 0);

        /// <summary>
        /// Built by the factory in the constructor: an HttpClient with a 15-second timeout and
        /// fixed User-Agent and Accept headers.
        /// </summary>
        private readonly CachedValue<HttpClient> CallbackClient;
        private readonly InstanceLookupCache<AMPInstanceBase> InstanceSearchCache;

        /// <summary>
        /// Shared failure results returned when template support is not available.
        /// </summary>
        private static readonly ActionResult notAvailableReason = ActionResult.FailureReason("Unavailable in this edition");
        private static readonly RunningTask taskNotAvailableReason = RunningTask.FailureReason("Unavailable in this edition");

        /// <summary>
        /// The datastore endpoints from here down to GetDatastoreInstances forward directly to
        /// datastoreManager, and each requires ManageDatastores.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public async Task<ActionResult> AddDatastore(InstanceDatastoreManager.InstanceDatastore newDatastore) => await datastoreManager.AddDatastore(newDatastore);

        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public ActionResult DeleteDatastore(int id) => datastoreManager.DeleteDatastore(id);

        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public async Task<ActionResult> UpdateDatastore(InstanceDatastoreManager.InstanceDatastore updatedDatastore) => await datastoreManager.UpdateDatastore(updatedDatastore);

        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public IEnumerable<InstanceDatastoreManager.InstanceDatastore> GetDatastores() => datastoreManager.GetDatastores();

        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public RunningTask RequestDatastoreSizeCalculation(int datastoreId) => datastoreManager.RequestDatastoreSizeCalculation(datastoreId);

        /// <summary>
        /// The explicit cast turns the manager's result into the concrete datastore type. A null
        /// result stays null, which GetDatastoreInstances checks for.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public InstanceDatastoreManager.InstanceDatastore GetDatastore(int id) => (InstanceDatastoreManager.InstanceDatastore) datastoreManager.GetDatastore(id);

        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public RunningTask RepairDatastore(int id) => datastoreManager.RepairDatastore(id);

        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public IEnumerable<InstanceSummary> GetDatastoreInstances(int datastoreId)
        {
            // An unknown id yields an empty sequence rather than a failure result.
            var ds = GetDatastore(datastoreId);

            if (ds == null)
                return Array.Empty<InstanceSummary>();

            // Each instance in the datastore is mapped through InstanceSummary.CreateFrom as the
            // result is enumerated.
            return datastoreManager.GetInstancesForDatastore(ds).Select(InstanceSummary.CreateFrom);
        }

        [JSONMethod]
        [RequiresPermissions(DatastoreManagementPermissions.ManageDatastores)]
        public async Task<RunningTask> MoveInstanceDatastore(Guid instanceId, int datastoreId)
        {
            // The 'as' cast makes both an unknown id and an instance that is not a
            // LocalAMPInstance come out as null, so only local instances reach the move.
            LocalAMPInstance instance = FindInstance(instanceId) as LocalAMPInstance;

            if (instance == null)
                return RunningTask.FailureReason("No such instance with the supplied ID");

            // No null check here. The looked-up datastore, even if the id is unknown, is passed as
            // it is to MoveInstanceToDatastoreAsync.
            InstanceDatastoreManager.InstanceDatastore targetDatastore = GetDatastore(datastoreId);

            return await datastoreManager.MoveInstanceToDatastoreAsync(instance, targetDatastore);
        }

        [JSONMethod]
        [RequiresPermissions(TemplateManagementPermissions.ManageTemplates)]
        public IEnumerable<DeploymentTemplate> GetDeploymentTemplates() => (templateManager?.GetTemplates()) 
            ?? new DeploymentTemplate[] {
                new DeploymentTemplate {
                    Name = "FEATURE UNAVAILABLE",
                    Description = "FEATURE UNAVAILABLE"
                }
            };

        [JSONMethod]
        [RequiresPermissions(TemplateManagementPermissions.ManageTemplates)]
        public ActionResult CreateDeploymentTemplate(string Name) => templateManager?.CreateTemplate(Name) ?? notAvailableReason;

        [JSONMethod]
        [RequiresPermissions(TemplateManagementPermissions.ManageTemplates)]
        public ActionResult UpdateDeploymentTemplate(DeploymentTemplate templateToUpdate) => templateManager?.UpdateTemplate(templateToUpdate) ?? notAvailableReason;

        [JSONMethod]
        [RequiresPermissions(TemplateManagementPermissions.ManageTemplates)]
        public ActionResult DeleteDeploymentTemplate(int Id) => templateManager?.DeleteTemplate(Id) ?? notAvailableReason;

        [JSONMethod]
        [RequiresPermissions(TemplateManagementPermissions.ManageTemplates)]
        public ActionResult CloneTemplate(int Id, string NewName) => templateManager?.CloneTemplate(Id, NewName) ?? notAvailableReason;

        [JSONMethod(Description = "Overlays an existing template on an existing instance. Used to perform package reconfigurations. Do not use this to 'transform' an existing application into another. The instance should be deleted and re-created in that situation.")]
        [RequiresPermissions(InstanceManagementPermissions.Reconfigure)]
        public ActionResult ApplyTemplate(Guid InstanceID, int TemplateID, string NewFriendlyName = "", string Secret = null, bool RestartIfPreviouslyRunning = true)
        {
            if (templateManager == null)
                return notAvailableReason;

            DeploymentTemplate template = templateManager.GetTemplate(TemplateID);

            if (template == null)
                return ActionResult.FailureReason($"No such template with Id {TemplateID}");

            // A usable template must name at least one of Module or TemplateBaseApp.
            if (string.IsNullOrWhiteSpace(template.Module) && string.IsNullOrWhiteSpace(template.TemplateBaseApp))
                return ActionResult.FailureReason("Template has no module or base template specified.");

            // When a Secret is supplied, the callback URL must use https unless DevelopmentMode is
            // on.
            if (!string.IsNullOrWhiteSpace(Secret) && module.config.ADS.TemplateCallbackURL.Scheme != "https" && !module.config.ADS.DevelopmentMode)
                return ActionResult.FailureReason("Security Failure - Template callback URL isn't HTTPS");

            var instance = FindInstance(InstanceID);

            if (instance == null)
                return ActionResult.FailureReason("No such instance with this Id");

            var im = instance.SourceInstanceManager;

            // A blank template Module matches any instance. Otherwise the instance's module must
            // equal the template's exactly.
            if (instance.Module != template.Module && !string.IsNullOrWhiteSpace(template.Module))
                return ActionResult.FailureReason($"This template cannot be applied to this instance because the module type does not match. Instance is {instance.Module} but template is {template.Module}.");

            // Captured before reconfiguring so that only instances that were running when the call
            // arrived are started again afterwards.
            bool StartWhenDone = RestartIfPreviouslyRunning && instance.Running;

            // Assigned unconditionally, including when NewFriendlyName is left at its empty
            // default.
            instance.FriendlyName = NewFriendlyName;

            var ReconfigureTask = tasks.CreateTask(
                    "Reconfiguring " + instance.InstanceName,
                    "Applying " + template.Name + " configuration...");

            // Posts a failure callback when the task ends in any state other than Completed and a
            // Secret was given. A Completed end returns early here.
            ReconfigureTask.TaskEnded += async (sender, e) =>
            {
                if (e.NewState == TaskState.Completed || string.IsNullOrWhiteSpace(Secret))
                    return;

                // Only the first endpoint fills Endpoint and EndpointURI; the full list goes into
                // Endpoints. With no endpoints, both fields become empty strings.
                var ep = instance.ApplicationEndpoints.FirstOrDefault();

                var response = new DeploymentCallbackResponse()
                {
                    Action = "Modify",
                    Secret = Secret,
                    Success = false,
                    TargetId = instance.TargetID,
                    InstanceId = instance.InstanceID,
                    Endpoint = ep?.Endpoint ?? string.Empty,
                    EndpointURI = ep?.Uri ?? string.Empty,
                    Endpoints = instance.ApplicationEndpoints,
                    Tag = instance.Tag
                };

                await PostCallback(module.config.ADS.TemplateCallbackURL, response);
            };

            //Our ReconfigureTask needs to be sent to the client *NOW* - and not wait until we've finished performing the reconfiguration
            _ = Task.Run(async () =>
            {
                // The instance id, the template's setting mappings and ReconfigureTask go to the
                // owning instance manager. The result's Status chooses between the success and
                // failure branches.
                if ((await im.ApplyInstanceConfiguration(instance.InstanceID, template.SettingMappings, ReconfigureTask, true)).Status)
                {
                    // The description is pushed before End so that clients see the cleanup stage.
                    // End then carries the instance id as its detail.
                    ReconfigureTask.Description = "Reconfiguration complete. Cleaning up...";
                    ReconfigureTask.PushUpdates(false);
                    ReconfigureTask.End(TaskState.Completed, instance.InstanceID.ToString());

                    // The success callback needs both a Secret and a non-empty callback URL.
                    if (!string.IsNullOrWhiteSpace(Secret) && !string.IsNullOrWhiteSpace(module.config.ADS.TemplateCallbackURL.OriginalString))
                    {
                        var ep = instance.ApplicationEndpoints.FirstOrDefault();

                        var response = new DeploymentCallbackResponse()
                        {
                            Action = "Modify",
                            Secret = Secret,
                            Success = true,
                            TargetId = instance.TargetID,
                            InstanceId = instance.InstanceID,
                            Endpoint = ep?.Endpoint ?? string.Empty,
                            EndpointURI = ep?.Uri ?? string.Empty,
                            Endpoints = instance.ApplicationEndpoints,
                            Tag = instance.Tag
                        };

                        await PostCallback(module.config.ADS.TemplateCallbackURL, response);
                    }

                    // Starts the instance only after the callback has been posted, and only if it
                    // was running before and RestartIfPreviouslyRunning was true.
                    if (StartWhenDone) 
                        await instance.Start();
                }
                else
                {

                    // The failure response carries no endpoint fields, and this branch posts it
                    // without checking Secret or the URL.
                    var response = new DeploymentCallbackResponse()
                    {
                        Action = "Modify",
                        Secret = Secret,
                        Success = false,
                        TargetId = instance.TargetID,
                        InstanceId = instance.InstanceID,
                        Tag = instance.Tag
                    };

                    await PostCallback(module.config.ADS.TemplateCallbackURL, response);
                }
            });

            // Returned while the background reconfiguration may still be in progress.
            return ReconfigureTask;
        }

        [JSONMethod]
        [RequiresPermissions(InstanceManagementPermissions.CreateInstance)]
        public async Task<RunningTask> DeployTemplate(
            [ParameterDescriptionAttribute("The ID of the template to be deployed, as per the Template Management UI in AMP itself.")]
            int TemplateID,
            [ParameterDescriptionAttribute("If specified, AMP will create a new user with this name for this instance. Must be unique. If this user already exists, this will be ignored but the new instance will be assigned to this user.")]
            string NewUsername = null,
            [ParameterDescriptionAttribute("If 'NewUsername' is specified and the user doesn't already exist, the password that will be assigned to this user.")]
            string NewPassword = null,
            [ParameterDescriptionAttribute("If 'NewUsername' is specified and the user doesn't already exist, the email address that will be assigned to this user.")]
            string NewEmail = null,
            [ParameterDescriptionAttribute("If specified, AMP will only deploy this template to targets that have every single 'tag' specified in their target configuration. You can adjust this via the controller by clicking 'Edit' on the target settings.")]
            List<string> RequiredTags = null,
            [ParameterDescriptionAttribute("Unrelated to RequiredTags. This is to uniquely identify this instance to your own systems. It may be something like an order ID or service ID so you can find the associated instance again at a later time. If 'UseTagAsInstanceName' is enabled, then this will also be used as the instance name for the created instance - but it must be unique.")]
            string Tag = null,
            [ParameterDescriptionAttribute("A friendly name for this instance. If left blank, AMP will generate one for you.")]
            string FriendlyName = null,
            [ParameterDescriptionAttribute("Must be a non-empty strong in order to get a callback on deployment state change. This secret will be passed back to you in the callback so you can verify the request.")]
            string Secret = null,
            [ParameterDescriptionAttribute("0: Do Nothing, 1: Update Once, 2: Update Always, 3: Update and Start Once, 4: Update and Start Always, 5. Start Always")]
            PostCreateAppActions PostCreate = PostCreateAppActions.NoActionOnce,
            [ParameterDescriptionAttribute("A dictionary of setting nodes and values to create the new instance with. Identical in function to the provisioning arguments in the template itself.")]
            Dictionary<string, string> ExtraProvisionSettings = null,
            HttpRequest request = null
            )
        {
            // Returns null rather than a failure task when template support is missing.
            if (templateManager == null)
                return null;

            DateTime StartTime = DateTime.Now;

            // When only a FriendlyName is given, Tag takes the same value, and that value is later
            // written to instance.Tag.
            if (string.IsNullOrWhiteSpace(Tag) && !string.IsNullOrWhiteSpace(FriendlyName))
                Tag = FriendlyName;

            // Validate the callback URL early so we don't have to wait till the end for this to fail.

            if (!string.IsNullOrWhiteSpace(Secret) && module.config.ADS.TemplateCallbackURL.Scheme != "https" && !module.config.ADS.DevelopmentMode)
                return RunningTask.FailureReason("Security Failure - Template callback URL isn't HTTPS");

            bool UsePresetPort = false; // Track if we're using the target's port, so we don't end up with multiple instances running on the same port

            // RequiredTags is set only when the list has at least one entry, so null and an empty
            // list are treated the same.
            RemotePortRange remotePortRange = new RemotePortRange();

            if (RequiredTags?.Any() == true)
                remotePortRange.RequiredTags = RequiredTags;

            // This lease is taken first. Each early return before the deploy task exists releases
            // it explicitly; after that point, PushFailure handles the release.
            var portLease = remotes.GetPortLease(remotePortRange);
            ExtraProvisionSettings ??= new Dictionary<string, string>();
            // Always written, replacing any instance.Tag the caller put in ExtraProvisionSettings;
            // the value may be null.
            ExtraProvisionSettings["instance.Tag"] = Tag;

            // We have to call this first to allocate a port so things will work
            bool NewUserCreated = false;
            // NewUserCreated records whether this call created the user, so failure paths delete
            // only a user made here and never a pre-existing one.
            if (!string.IsNullOrWhiteSpace(NewUsername))
            {
                if (!(await InstanceInfo.DoesUserExist(NewUsername)).Status)
                {
                    var create = await InstanceInfo.CreateLocalUser(NewUsername, NewPassword, NewEmail);

                    if (!create.Status)
                    {
                        portLease.ReleaseLease();
                        return RunningTask.FailureReason($"Failed to create new user {NewUsername}: {create.StatusDetail}");
                    } 
                    
                    NewUserCreated = true;
                }

                (bool prepSuccess, ActionResult prepResult) = await InstanceInfo.PrepareLocalUser(NewUsername);

                if (!prepSuccess)
                {
                    portLease.ReleaseLease();
                    return RunningTask.FailureReason($"Failed to prepare user {NewUsername}: {prepResult.StatusDetail}");
                }
            }

            // A separate sub-task reports the template-source search; it is ended as Faulted or
            // Completed right after the search.
            var getTemplateTask = tasks.CreateTask("Selecting Template Source", $"Locating an instance manager with template {TemplateID}");

            ActionResult<(RemoteADSController.RemoteInstanceEntry Controller, IInstanceManager Target, ApplicationSpec App)> getTemplateResult =
                    await remotes.FindTemplateSource(RequiredTags, TemplateID);

            // Failure undoes everything done so far: ends the sub-task, releases the lease and
            // removes a user created by this call.
            if (!getTemplateResult.Status)
            {
                getTemplateTask.End(TaskState.Faulted, getTemplateResult.StatusDetail);
                portLease.ReleaseLease();
                if (NewUserCreated)
                    await InstanceInfo.DeleteInstanceUser(NewUsername);
                return RunningTask.FailureReason(getTemplateResult.StatusDetail);
            }

            getTemplateTask.End(TaskState.Completed, $"Found {getTemplateResult.Value.Controller.DisplayName}");

            // Controller is the remote controller entry, Target the instance manager that will
            // host the instance, and App the template's application spec.
            var (Controller, Target, App) = getTemplateResult.Value;

            // If authentication fails, this path cleans up the same way as a failed template
            // search, but no sub-task is left open.
            if (!await Target.Authenticate())
            {
                portLease.ReleaseLease();
                if (NewUserCreated)
                    await InstanceInfo.DeleteInstanceUser(NewUsername);
                return RunningTask.FailureReason($"Failed to connect to target {LocalInstanceManager.GetTargetDisplayName(Target)}");
            }

            var task = tasks.CreateTask("Deploy Template", $"Deploying template {TemplateID} to {LocalInstanceManager.GetTargetDisplayName(Target)}");

            bool InstanceCreated = false;

            // Cleanup for each failure after the deploy task exists. It posts a failure callback
            // with no instance details, then either deletes the created instance or releases the
            // lease on the target, and drops the expected-instance claim when a preset port was
            // used. It reads InstanceCreated, UsePresetPort and portLease when it is called, so
            // later reassignments change what it cleans up.
            void PushFailure(string status = "Deploy task ended unexpectedly")
            {
                if (!string.IsNullOrWhiteSpace(Secret) && !string.IsNullOrWhiteSpace(module.config.ADS.TemplateCallbackURL.OriginalString))
                {
                    var response = new DeploymentCallbackResponse() {
                        Action = "Created",
                        Secret = Secret,
                        Success = false,
                        TargetId = null,
                        InstanceId = null,
                        Endpoint = null,
                        EndpointURI = null,
                        Tag = null
                    };

                    // Fire-and-forget: the callback is not awaited, so cleanup continues at once.
                    _ = PostCallback(module.config.ADS.TemplateCallbackURL, response);
                }

                // The instance is deleted only when InstanceCreated is set and the task's
                // RelatedInstance is not Guid.Empty; otherwise the lease is released through the
                // target by LeaseID.
                if (InstanceCreated && task.RelatedInstance != Guid.Empty)
                    _ = Task.Run(async () => await Target.DeleteInstance(task.RelatedInstance));
                else
                    _ = Target.ReleasePortLease(portLease.LeaseID);

                if (UsePresetPort)
                    remotes.RemoveExpectedInstanceFromController(LocalInstanceManager.GetTargetController(Target), InstanceInfo.InstanceId);
            };

            // Ends the task as Cancelled. The checks of task.CancellationToken after each awaited
            // step then run PushFailure and return the task.
            var CancelCallback = new EventHandler<String>((object sender, String e) =>
            {
                task.End(TaskState.Cancelled, "Cancelled by user");
            });

            task.TaskCancelled += CancelCallback;

            // Read once so that the first create and the retry use the same setting.
            bool ApplyDefaults = module.config.Defaults.ApplyToNewInstances;

            // The task can already be cancelled at this point, so cleanup runs before any remote
            // work starts.
            if (task.CancellationToken.IsCancellationRequested)
            {
                PushFailure();
                return task;
            }

            bool NoPreset = false;

            // A parsed version whose fourth component is 1560 sets NoPreset, while 1561 or more
            // leaves it false. Missing metadata, or a value Version.TryParse rejects, also leaves
            // NoPreset false.
            if (Controller.PlatformInfo?.Metadata.TryGetValue("AmpioVersion", out var val) == true)
            {
                //Technically not a semver string, but .NET can parse it like one 
                if (Version.TryParse(val, out Version version))
                {
                    if (version.Revision < 1561)
                        NoPreset = true; // If the controller doesn't support re-leasing a port, just set it after provisioning
                }
            }

            // Port is filled only when an existing lease is found. The endpoint URLs below take
            // the port the target leased instead.
            if (remotes.TryGetExistingLease(Controller.RemoteInstance.TargetId.Value, portLease.LeaseData.Port, portLease.LeaseData.UseEthernet, out var Port))
            {
                // UsePresetPort stays false, so PushFailure will not try to remove an
                // expected-instance claim.
                if (NoPreset)
                {
                    // If the controller doesn't support re-leasing a port, just set it after provisioning
                    portLease.ReleaseLease();
                    UsePresetPort = false;
                }
                else
                {
                    // Claims the found port for this ADS instance's id on the controller. If that
                    // succeeds, UsePresetPort makes each later failure path undo the claim.
                    if (!remotes.SetExpectedInstanceIdOnController(Controller, InstanceInfo.InstanceId, Port))
                    {
                        // Unable to claim an existing lease for some reason, we'll just allocate a new one
                        portLease.ReleaseLease();

                        // Allocate a fallback Port
                        portLease = remotes.GetPortLease(remotePortRange);
                        UsePresetPort = false;
                    }
                    else
                        UsePresetPort = true;
                }
            }

            // The lease's port and network choice are passed on, the task name plus port becomes
            // the name argument, and containerised targets prefer ContainerHostIPAddress, falling
            // back to HostIPAddress.
            var createInstanceResult = await remotes.CreateRemoteInstance(
                portLease.LeaseData.Port,
                portLease.LeaseData.UseEthernet,
                Target,
                App,
                task.CancellationToken,
                $"{task.TaskName} - {portLease.LeaseData.Port}",
                /*When we put a template deployment in a container, we need to set environment variables to the host IP, not the container IP*/
                Target is ContainerisedInstanceManager cim ? (cim.ContainerHostIPAddress ?? cim.HostIPAddress) : Target.HostIPAddress,
                FriendlyName,
                ApplyDefaults,
                ExtraProvisionSettings
            );

            // Creation is awaited and may run long, so cancellation is checked again before its
            // result is used.
            if (task.CancellationToken.IsCancellationRequested)
            {
                PushFailure();
                return task;
            }

            if (!createInstanceResult.Status)
            {
                task.End(TaskState.Faulted, createInstanceResult.StatusDetail);
                PushFailure();
                if (UsePresetPort)
                    remotes.RemoveExpectedInstanceFromController(LocalInstanceManager.GetTargetController(Target), InstanceInfo.InstanceId);

                if (NewUserCreated)
                    await InstanceInfo.DeleteInstanceUser(NewUsername);

                return task;
            }

            // createInstanceResult.Value holds the new instance's id.
            var instanceId = createInstanceResult.Value;

            // From here, PushFailure deletes the instance instead of releasing the lease, as long
            // as the task's RelatedInstance is set.
            InstanceCreated = true;

            // If the lease cannot be tied to the new instance, that instance is deleted and
            // creation is repeated on a newly leased port. Controllers flagged NoPreset skip this
            // step.
            if (!NoPreset && !remotes.AssociateExistingLeaseWithInstance(instanceId, portLease.LeaseData.Port, portLease.LeaseData.UseEthernet))
            {
                await Target.DeleteInstance(instanceId);

                portLease = remotes.GetPortLease(remotePortRange);
                UsePresetPort = false;

                // Try again with a new instance ID
                createInstanceResult = await remotes.CreateRemoteInstance(
                    portLease.LeaseData.Port,
                    portLease.LeaseData.UseEthernet,
                    Target,
                    App,
                    task.CancellationToken,
                    $"{task.TaskName} - {portLease.LeaseData.Port}",
                    Target is ContainerisedInstanceManager retryCim ? (retryCim.ContainerHostIPAddress ?? retryCim.HostIPAddress) : Target.HostIPAddress,
                    FriendlyName,
                    ApplyDefaults,
                    ExtraProvisionSettings
                );

                if (task.CancellationToken.IsCancellationRequested)
                {
                    PushFailure();
                    return task;
                }

                if (!createInstanceResult.Status)
                {
                    task.End(TaskState.Faulted, createInstanceResult.StatusDetail);
                    PushFailure();
                    if (UsePresetPort)
                        remotes.RemoveExpectedInstanceFromController(LocalInstanceManager.GetTargetController(Target), InstanceInfo.InstanceId);

                    if (NewUserCreated)
                        await InstanceInfo.DeleteInstanceUser(NewUsername);

                    return task;
                }

                // From here on, the retried instance's id replaces the deleted one.
                instanceId = createInstanceResult.Value;
            }

            // The status text and the instance id string are attached to the still-running task
            // before the post-create actions.
            task.UpdateStatus(TaskState.Running, $"Created instance {instanceId}, performing post-create actions...", instanceId.ToString());

            // Runs the requested PostCreate actions on the target, reporting through the same task
            // and honouring its cancellation token.
            var postCreateResult = await Target.PerformAppInstanceActions(instanceId, PostCreate, task.CancellationToken, task);

            if (!postCreateResult.Status)
            {
                task.End(TaskState.Faulted, postCreateResult.StatusDetail);
                // A failed post-create action also goes through PushFailure, which deletes the
                // instance that was just created.
                PushFailure("Post-Create Actions Failed");
                return task;
            }

            // The target reports the lease's port, and that value is substituted into the endpoint
            // URLs below.
            var port = await Target.GetPortLeasePort(portLease.LeaseData.Port, portLease.LeaseData.UseEthernet);
            var remoteInstanceCreationIP = Target is ContainerisedInstanceManager container ? (container.ContainerHostIPAddress ?? container.HostIPAddress) : Target.HostIPAddress;

            // The pairing fields are reset right after subscribing, so only feedback that arrives
            // during the wait below can fill them.
            Controller.SummaryTask.TaskEnded += HandlePostCreationFeedback;

            TargetPairingCode = null;
            PairingCodeExpires = null;

            // If cancelled at any later point, this unsubscribes the handler and clears the
            // pairing fields.
            task.CancellationToken.Register(() =>
            {
                Controller.SummaryTask.TaskEnded -= HandlePostCreationFeedback;
                TargetPairingCode = null;
                PairingCodeExpires = null;
            });

            // Wait up to 5 seconds to get a response from the remote
            var limit = DateTime.Now.AddSeconds(5);

            // Polls every 100 ms, about 50 times. The loop has no early exit on feedback, so it
            // always waits the full five seconds unless cancelled.
            while (DateTime.Now < limit)
            {
                await Task.Delay(100);

                if (task.CancellationToken.IsCancellationRequested)
                {
                    Controller.SummaryTask.TaskEnded -= HandlePostCreationFeedback;
                    PushFailure();
                    return task;
                }
            }

            // Unsubscribes before building the result, so later controller events no longer touch
            // the pairing fields.
            Controller.SummaryTask.TaskEnded -= HandlePostCreationFeedback;

            var PositiveAction = PostCreate == PostCreateAppActions.StartOnce || PostCreate == PostCreateAppActions.StartAlways || PostCreate == PostCreateAppActions.UpdateAndStartOnce || PostCreate == PostCreateAppActions.AlwaysUpdateAndStart;

            var endpointInfo = new List<EndpointInfo>();

            // Each endpoint template has {PORT} replaced by the port, and both {IP} and {HOSTIP}
            // by the same host address. For example, '{IP}:{PORT}' with port 8081 and host H
            // becomes 'H:8081'.
            foreach (var ep in App.Endpoints)
            {
                var uiTemplate = Target.KVPToTemplateUri(ep);
                var fullUrl = uiTemplate.Replace("{PORT}", port.ToString()).Replace("{IP}", remoteInstanceCreationIP).Replace("{HOSTIP}", remoteInstanceCreationIP);
                endpointInfo.Add(new EndpointInfo() { Endpoint = ep.Key, Uri = fullUrl });
            }

            if (!string.IsNullOrWhiteSpace(Secret) && !string.IsNullOrWhiteSpace(module.config.ADS.TemplateCallbackURL.OriginalString))
            {
                // request is dereferenced here, so it must be supplied whenever a Secret and
                // callback URL are set. The requester's address is only the default.
                string sourceIp = request.HttpContext.Connection.RemoteIpAddress?.ToString();

                // For a controller with a target id, the host from its admin URL replaces the
                // requester's address when that lookup succeeds.
                if (Controller.RemoteInstance.TargetId != null)
                {
                    var info = await remotes.GetControllerAdminUrl(Controller);
                    
                    if (info.Status)
                        sourceIp = info.Value.EndpointHost;
                }

                // Pairing code and expiry go in as they stand after the wait, and may be null if
                // no feedback set them.
                var targetInfo = new DeploymentCallbackInstanceTargetInfo(Target);
                var response = new DeploymentCallbackResponse(
                    action: "Created",
                    secret: Secret,
                    success: true,
                    instanceId: instanceId,
                    endpoint: endpointInfo.FirstOrDefault()?.Endpoint,
                    endpointURI: endpointInfo.FirstOrDefault()?.Uri,
                    tag: Tag,
                    pairingCode: TargetPairingCode,
                    pairingCodeExpires: PairingCodeExpires,
                    endpoints: endpointInfo,
                    sourceIp: sourceIp,
                    instanceSourceTargetInfo: targetInfo
                    );

                _ = PostCallback(module.config.ADS.TemplateCallbackURL, response);
            }

            // A successful deploy ends with the instance id as the task's detail.
            task.End(TaskState.Completed, instanceId.ToString());

            return task;
        }

        [JSONMethod]
        [RequiresPermissions(InstanceManagementPermissions.CreateInstance)]
        public RemoteTargetInfo GetTargetInfo() => new RemoteTargetInfo()
        {
            IPAddressList = module.config.Network.IPAddressList.Where(l => !string.IsNullOrWhiteSpace(l)),
            PlatformInfo = RemotePlatformInfo.FromPlatformInfo(platform),
            Datastores = datastoreManager.GetDatastoreSummaries(),
            DeploysInContainers = module.config.Defaults.UseDocker
        };

        /// <summary>
        /// Stores the dependencies, then builds the local instance description and gives each cache
        /// its factory.
        /// </summary>
        public WebMethods(IRunningTasksManager tasks, IPlatformInfo platform, ILogger log, ModuleMain module, RemoteADSController remotes, ITokenRequester tokens, IAMPInstanceInfo InstanceInfo, IAuthenticationProvider auth, InstanceDatastoreManager datastoreManager, IPluginMessagePusher messages)
        {
            Func<HttpClient> ClientFactory = () =>
            {
                HttpClient client = new() { Timeout = TimeSpan.FromSeconds(15) };
                // The default headers are cleared before the fixed User-Agent and Accept values
                // are added, so each client starts with exactly these two.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("User-Agent", "CaldaNix/AMP_DLM");
                client.DefaultRequestHeaders.Add("Accept", "text/html");
                return client;
            };

            CallbackClient = new CachedValue<HttpClient>(ClientFactory, true);

            InstanceSearchCache = new InstanceLookupCache<AMPInstanceBase>();

            this.tasks = tasks;
            this.module = module;
            this.log = log;
            this.remotes = remotes;
            this.InstanceInfo = InstanceInfo;
            this.auth = auth;
            this.datastoreManager = datastoreManager;
            this.tokens = tokens;
            this.platform = platform;
            this.messages = messages;
            this.tasksHub = new Controllers.TasksHub(messages);

            // Describes this host as plain HTTP on localhost at InstanceInfo.Port, tagged only
            // Local and always Online.
            this.local = new LocalADSInstance() { 
                                    InstanceId = InstanceInfo.InstanceId,
                                    FriendlyName = "Local Instances", Description = "Instances that exist and are under the direct control of this ADS instance",
                                    Instances = module.Instances.OrderBy(i => i.Order),                    
                                    State = RemoteInstanceState.Online,
                                    CanCreate = module.config.Limits.CreateLocalInstances,
                                    LastUpdated = DateTime.UtcNow,
                                    Platform = platform,
                                    IsRemote = false,
                                    Host = "localhost",
                                    IsHTTPS = false,
                                    Port = InstanceInfo.Port,
                                    Tags = new List<string>(1) { "Local" },
                                    Datastores = datastoreManager.GetDatastoreSummaries(),
                                    CreatesInContainers = module.config.Defaults.UseDocker,
                                    URL = new Uri($"http://localhost:{InstanceInfo.Port}"),
                                    AvailableIPs = module.config.Network.IPAddressList.Where(l => !string.IsNullOrWhiteSpace(l)).ToList()
            };

            this.SupportedAppsCache = new CachedValue<IEnumerable<ApplicationSpec>>(BuildAppsCache);
            // Summaries are built from SupportedAppsCache's value through
            // ApplicationSpecSummary.FromSpec, so they follow whatever that cache holds when they
            // are built.
            this.AppSummaryCache = new CachedValue<IEnumerable<ApplicationSpecSummary>>(async () => (await this.SupportedAppsCache.GetValueAsync()).Select(ApplicationSpecSummary.FromSpec));
        }

        /// <summary>
        /// Re-reads the config-driven fields of the local description and recomputes Fitness
        /// through GetProvisionFitness. LastUpdated is stamped in UTC.
        /// </summary>
        internal void RefreshValues()
        {
            local.CanCreate = module.config.Limits.CreateLocalInstances;
            local.Fitness = GetProvisionFitness();
            local.Instances = module.Instances.OrderBy(i => i.Order);
            local.LastUpdated = DateTime.UtcNow;
            local.AvailableIPs = module.config.Network.IPAddressList.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            local.Datastores = datastoreManager.GetDatastoreSummaries();
            local.CreatesInContainers = module.config.Defaults.UseDocker;
        }


        [JSONMethod]
        public Task<IEnumerable<ApplicationSpec>> GetSupportedApplications() => SupportedAppsCache.GetValueAsync();

        [JSONMethod]
        public Task<IEnumerable<ApplicationSpecSummary>> GetSupportedAppSummaries() => AppSummaryCache.GetValueAsync();

        [JSONMethod]
        [RequiresPermissions(InstanceManagementPermissions.RefreshConfiguration)]
        public void RefreshAppCache()
        {
            // Both caches are invalidated because summaries derive from specs; clearing only the
            // specs would leave old summaries cached.
            SupportedAppsCache.Invalidate();
            AppSummaryCache.Invalidate();
        }

        [JSONMethod]
        [RequiresPermissions(InstanceManagementPermissions.RefreshRemoteConfigStores)]
        public void RefreshRemoteConfigStores(bool force = false)
        {
            // Fire-and-forget: the call returns before the refresh runs, and force is passed
            // through alongside a fixed true.
            _ = Task.Run(() => module.RefreshRemoteConfigStores(true, force));
        }


        /// <summary>
        /// Formatting.None strips whitespace; for example, { "a": 1 } becomes {"a":1}.
        /// </summary>
        public static string Minify(string json) => ReformatJson(json, Newtonsoft.Json.Formatting.None);

        public static string ReformatJson(string json, Newtonsoft.Json.Formatting formatting) {
            // The nested static helper streams tokens from the reader to the writer, and the
            // writer's formatting decides the layout.
            static void ReformatJson(TextReader textReader, TextWriter textWriter, Newtonsoft.Json.Formatting f) {
                using JsonReader jsonReader = new JsonTextReader(textReader);
                using JsonWriter jsonWriter = new JsonTextWriter(textWriter);
                
                jsonWriter.Formatting = f;
                // Copies the reader's JSON value, including everything nested in it, to the
                // writer.
                jsonWriter.WriteToken(jsonReader);
            }

            try {
                using StringReader textReader = new(json);
                using StringWriter textWriter = new();

                ReformatJson(textReader, textWriter, formatting);

                // The StringWriter holds the reformatted text once WriteToken returns.
                return textWriter.ToString();
            } catch (Exception ex) {
                // On any parse or write error, the error is logged and the input is returned
                // unchanged, so malformed JSON comes back exactly as it was passed in.
                Utilities.DefaultLogger.Error($"Error reformatting JSON: {ex.Message}");
                Utilities.DefaultLogger.WriteException(ex);

                return json;
            }
        }
    }
}
