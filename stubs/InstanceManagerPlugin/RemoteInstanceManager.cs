// Stand-in for the host program's client for another ADS host (InstanceManagerPlugin.RemoteInstanceManager
// and AMPAPI): real HTTP to the target host's API at its URL.
using System.Text;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AMPAPI
{
    /// <summary>
    /// RemoteInstance posts JSON to the target's API over one shared HttpClient with a 30-second
    /// timeout, and a blank reply becomes a JSON null. RemoteInstanceManager.Login stores the
    /// session id behind IsLoggedIn and the target id that UpdateInstances stamps on each instance.
    /// UpdateInstances rebuilds the list but reuses existing objects by id, so references to a
    /// RemoteAMPInstance stay valid across refreshes. Its IInstanceManager methods go through Act,
    /// which returns network, timeout and JSON errors as a failed ActionResult instead of throwing
    /// them.
    /// </summary>
    public class RemoteInstance(Uri baseUri)
    {
        private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public Uri BaseURI { get; } = baseUri;
        public string LoginToken { get; internal set; }
        public Func<Task<bool>> ReauthenticateCallback { get; set; }
        public CoreAPI Core => new(this);
        public ADSModuleAPI ADSModule => new(this);
        public Guid? TargetId { get; internal set; }

        /// <summary>POSTs the arguments to /API/{module}/{method} and returns the JSON answer.</summary>
        public async Task<JToken> CallAsync(string module, string method, object args)
        {
            var body = new StringContent(JsonConvert.SerializeObject(args ?? new { }, HostJson.Settings), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(new Uri(BaseURI, $"/API/{module}/{method}"), body);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync();
            return string.IsNullOrWhiteSpace(text) ? JValue.CreateNull() : JToken.Parse(text);
        }
    }

    public class CoreAPI(RemoteInstance remote)
    {
        public Task SetConfig(string node, string value) => remote.CallAsync("Core", "SetConfig", new { node, value });
    }

    public class ADSModuleAPI(RemoteInstance remote)
    {
        public Task RefreshRemoteConfigStores() => remote.CallAsync("ADSModule", "RefreshRemoteConfigStores", new { });

        public async Task<JToken> GetProvisionFitness()
        {
            var fitness = await remote.CallAsync("ADSModule", "GetProvisionFitness", new { });
            return fitness.Type == JTokenType.Null ? null : fitness;
        }
    }
}

namespace InstanceManagerPlugin
{
    public class RemoteInstanceManager(ILogger log, IRunningTasksManager tasks, string friendlyName, Uri url) : IInstanceManager, IDisposable
    {
        private List<AMPInstanceBase> instances = [];

        public string FriendlyName { get; } = friendlyName;
        public AMPAPI.RemoteInstance API { get; } = new(url);
        public IEnumerable<AMPInstanceBase> Instances => instances;
        public IPlatformInfo Platform { get; private set; }
        public IEnumerable<DatastoreSummary> Datastores { get; private set; } = [];
        public bool DeploysInContainers { get; private set; }
        public IEnumerable<string> AvailableIPAddresses { get; private set; }
        public bool IsLoggedIn => API.LoginToken != null;
        public Func<Guid, Task<ActionResult>> AwaitTargetTask { get; set; }
        public string HostIPAddress => API.BaseURI.Host;

        public event EventHandler<InstanceEventArgs> InstanceStateChanged;

        public async Task<ActionResult> Login(string username, string password, string token)
        {
            try
            {
                var answer = await API.CallAsync("Core", "Login", new { username, password, token });
                if (answer.Value<bool?>("success") != true)
                    return ActionResult.FailureReason(answer.Value<string>("resultReason") ?? "The target refused the login.");
                API.LoginToken = answer.Value<string>("sessionID");
                API.TargetId = answer.Value<string>("instanceId") is { } id ? Guid.Parse(id) : null;
                return ActionResult.Success;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                return ActionResult.FailureReason(e.Message);
            }
        }

        public void ClearLogin() => API.LoginToken = null;

        /// <summary>Reads the target's info and its instance list; the instances become RemoteAMPInstance.</summary>
        public async Task<ActionResult<InstanceUpdateResult>> UpdateInstances()
        {
            try
            {
                var info = (await API.CallAsync("ADSModule", "GetTargetInfo", new { })).ToObject<RemoteTargetInfo>();
                var summaries = (await API.CallAsync("ADSModule", "GetLocalInstances", new { })).ToObject<List<InstanceSummary>>();
                Platform = info.PlatformInfo;
                Datastores = info.Datastores ?? [];
                DeploysInContainers = info.DeploysInContainers;
                AvailableIPAddresses = info.IPAddressList;
                var old = instances;
                instances = summaries.Select(s =>
                {
                    var instance = old.FirstOrDefault(i => i.InstanceID == s.InstanceID) ?? new RemoteAMPInstance { SourceInstanceManager = this };
                    instance.InstanceID = s.InstanceID;
                    instance.InstanceName = s.InstanceName;
                    instance.FriendlyName = s.FriendlyName;
                    instance.Description = s.Description;
                    instance.Module = s.Module;
                    instance.DisplayImageSource = s.DisplayImageSource;
                    instance.Running = s.Running;
                    instance.AppState = s.AppState;
                    instance.Suspended = s.Suspended;
                    instance.AMPVersion = s.AMPVersion;
                    instance.Metrics = s.Metrics ?? [];
                    instance.TargetID = API.TargetId ?? Guid.Empty;
                    instance.URL = API.BaseURI.ToString();
                    return instance;
                }).ToList();
                return ActionResult<InstanceUpdateResult>.Success(new InstanceUpdateResult
                {
                    Added = instances.Count(i => !old.Any(o => o.InstanceID == i.InstanceID)),
                    Removed = old.Count(o => !instances.Any(i => i.InstanceID == o.InstanceID)),
                });
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                return ActionResult<InstanceUpdateResult>.FailureReason(e.Message);
            }
        }

        /// <summary>Reads the running states; each instance whose state changed raises InstanceStateChanged.</summary>
        public async Task<ActionResult<bool>> RefreshInstanceStatuses()
        {
            try
            {
                var statuses = (await API.CallAsync("ADSModule", "GetInstanceStatuses", new { })).ToObject<List<InstanceStatus>>();
                var changed = instances.Where(i => statuses.Any(s => s.InstanceID == i.InstanceID && s.Running != i.Running)).ToList();
                foreach (var instance in changed)
                {
                    instance.Running = !instance.Running;
                    InstanceStateChanged?.Invoke(this, new InstanceEventArgs { Instance = instance });
                }
                return ActionResult<bool>.Success(changed.Count > 0);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                return ActionResult<bool>.FailureReason(e.Message);
            }
        }

        /// <summary>The target host's file manager is not part of this stand-in; nothing is extracted, which is a failure.</summary>
        public Task<ActionResult> ExtractToAllInstances(string sourceArchive)
            => Task.FromResult(ActionResult.FailureReason($"Nothing was extracted to the instances on {FriendlyName}: the target's file manager is not part of this stand-in."));

        public Task<bool> Authenticate() => Task.FromResult(IsLoggedIn);

        public Task<ActionResult> CreateInstance(AMPInstanceBase instance, PostCreateAppActions postCreate, RunningTask withTask = null)
            => Act("CreateLocalInstance", new { Instance = instance, PostCreate = postCreate });

        public Task<ActionResult> DeleteInstance(Guid instanceId) => Act("DeleteInstance", new { InstanceId = instanceId });

        public Task<ActionResult> ReconfigureInstance(AMPInstanceBase instance, RunningTask task = null, bool saveOnly = false)
            => Act("ReconfigureInstance", new
            {
                InstanceId = instance.InstanceID.ToString(),
                instance.FriendlyName,
                StartOnBoot = instance.DaemonAutostart,
                instance.Description,
                instance.WelcomeMessage,
                DisplayGroup = instance.Group,
                instance.Suspended,
                SaveOnly = saveOnly,
            });

        public Task<ActionResult> ApplyInstanceConfiguration(Guid instanceId, Dictionary<string, string> args, RunningTask task, bool rebuildConfiguration)
            => Act("ApplyInstanceConfiguration", new { InstanceID = instanceId, Args = args, RebuildConfiguration = rebuildConfiguration });

        public Task<ActionResult> UpdateInstancePortMappings(Guid instanceId, Dictionary<string, int> portMappings, string applicationIP, bool mustStop, string advertisedAddress, bool advertisedAddressIncludesPort)
            => Act("SetInstanceNetworkInfo", new { InstanceId = instanceId, PortMappings = portMappings, ApplicationIP = applicationIP, mustStop, AdvertisedAddress = advertisedAddress, AdvertisedAddressIncludesPort = advertisedAddressIncludesPort });

        public Task<ActionResult> PerformAppInstanceActions(Guid instanceId, PostCreateAppActions postCreate, CancellationToken cancellationToken, RunningTask task)
            => postCreate.StartsInstance()
                ? Act("StartInstance", new { InstanceNameOrId = instanceId }) : Task.FromResult(ActionResult.Success);

        public Task<int> GetPortLeasePort(int port, bool useEthernet) => Task.FromResult(port);

        public Task ReleasePortLease(Guid leaseId) => Task.CompletedTask;

        public string KVPToTemplateUri(KeyValuePair<string, string> endpoint) => endpoint.Value;

        public void Dispose() => ClearLogin();

        /// <summary>Calls a web method of the target; a task it starts is awaited through AwaitTargetTask.</summary>
        private async Task<ActionResult> Act(string method, object args)
        {
            try
            {
                var answer = await API.CallAsync("ADSModule", method, args);
                var result = answer.ToObject<ActionResult>();
                if (result.Status && answer["Id"] != null && answer["State"] != null && AwaitTargetTask != null)
                    return await AwaitTargetTask(answer.Value<string>("Id") is { } id ? Guid.Parse(id) : Guid.Empty) ?? result;
                return result;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                log.Warning($"{method} on {FriendlyName} failed: {e.Message}");
                return ActionResult.FailureReason(e.Message);
            }
        }
    }
}
