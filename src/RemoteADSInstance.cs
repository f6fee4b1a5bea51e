/*
 * Stores a remote instance manager as a row in the RemoteADSInstances SQLite table. Only members
 * without [Ignore] become columns, and Tags is saved as text in TagsList. Platform, datastores,
 * container support and IPs are read from the attached RemoteIM when present, with fallbacks when
 * it is null. Two timestamps with throttle intervals decide whether pushed data counts as fresh
 * and whether a new poll may run. ApplyInstanceDelta folds one incoming summary into the Instances
 * list.
 */
using InstanceManagerPlugin;
using ModuleShared;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using static ADSModule.WebMethods;

namespace ADSModule
{
    [Serializable, Table("RemoteADSInstances")]
    public class RemoteADSInstance : IADSInstance
    {
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public Guid InstanceId { get; set; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }

        [JsonIgnore] public string Host { get; set; }
        [JsonIgnore] public int Port { get; set; }
        [JsonIgnore] public bool IsHTTPS { get; set; }

        public bool Disabled { get; set; }

        #region IADSInstance members

        [Ignore] public IPlatformInfo Platform =>
            RemoteIM?.Platform;

        [Ignore] public IEnumerable<DatastoreSummary> Datastores =>
            RemoteIM?.Datastores ?? Array.Empty<DatastoreSummary>();

        [Ignore]
        public bool CreatesInContainers =>
            RemoteIM?.DeploysInContainers ?? false;

        [Ignore] public RemoteInstanceState State { get; set; }
        public string StateReason { get; set; }
        public bool CanCreate { get; set; }

        public DateTime LastUpdated { get; set; }
        [Ignore] public DateTime LastPollUpdate { get; set; }
        [Ignore] public DateTime LastPushUpdate { get; set; }
        [Ignore] public TimeSpan PushUpdateThrottleInterval { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Compared with UtcNow, so LastPushUpdate is expected in UTC. Example: pushed 10 s ago
        /// with the 30 s interval gives true, and 40 s ago gives false.
        /// </summary>
        public bool PushIsCurrent => LastPushUpdate == DateTime.MinValue ?
            false :                         // Initial state, not "current"
            DateTime.UtcNow.Subtract(LastPushUpdate) < PushUpdateThrottleInterval;
        [Ignore] public TimeSpan PollUpdateThrottleInterval { get; set; } = TimeSpan.FromSeconds(60);
        /// <summary>
        /// With LastPollUpdate still at DateTime.MinValue the difference is huge, so the first
        /// check allows a poll. After that, a poll 59 s ago gives false and one 60 s ago gives
        /// true.
        /// </summary>
        public bool CanPollUpdate => DateTime.UtcNow.Subtract(LastPollUpdate) >= PollUpdateThrottleInterval;

        [Ignore] public IEnumerable<InstanceSummary> AvailableInstances =>
            Instances.Where(inst => inst.SessionHasPermissionTo(InstancePermissions.Manage, AmpSession.Current));

        [Ignore, JsonIgnore]
        internal string CurrentToken { get; set; }

        [NonSerialized, JsonIgnore]
        internal RemoteInstanceManager RemoteIM;
        [NonSerialized, JsonIgnore]
        internal RemoteTasksMonitor TasksMonitor;

        /// <summary>
        /// Matches on InstanceID and copies the delta's fields into the existing summary object, or
        /// into a new one that is appended. If several entries share the ID, only the first is
        /// updated. Instances is then replaced by a fresh array, which is also returned.
        /// </summary>
        public IEnumerable<InstanceSummary> ApplyInstanceDelta(InstanceSummary deltaInstance)
        {
            var instances = Instances.ToList();
            var existingInstance = instances.FirstOrDefault(i => i.InstanceID == deltaInstance.InstanceID);
            if (existingInstance != null)
            {
                InstanceSummary.UpdateFrom(deltaInstance, existingInstance);
            }
            else
            {
                var newInstance = new InstanceManagerPlugin.InstanceSummary();
                InstanceSummary.UpdateFrom(deltaInstance, newInstance);
                instances.Add(newInstance);
            }
            Instances = [.. instances];
            return Instances;
        }

        [Ignore, JsonIgnore] public IEnumerable<InstanceSummary> Instances { get; set; } = Array.Empty<InstanceSummary>();

        [JsonIgnore, Ignore]
        public IEnumerable<string> CustomIPList { get; set; }
        /// <summary>
        /// Live addresses from RemoteIM win, then CustomIPList, otherwise an empty sequence, so the
        /// result is never null.
        /// </summary>
        public IEnumerable<string> AvailableIPs =>
            RemoteIM?.AvailableIPAddresses ?? CustomIPList ?? Array.Empty<string>();

        /// <summary>
        /// The TextBlob attribute stores this list as text in the TagsList column, so TagsList must
        /// stay a persisted column.
        /// </summary>
        [TextBlob(nameof(TagsList))] public List<string> Tags { get; set; } = new List<string>();
        public string TagsList { get; set; }

        [Ignore]
        public Uri URL
        {
            get
            {
                Uri.TryCreate($"{(IsHTTPS ? "https" : "http")}://{(Host == "0.0.0.0" ? "127.0.0.1" : Host)}:{Port}"
                    , UriKind.Absolute
                    , out Uri result);
                return result;
            }
            set
            {
                // A null value clears the endpoint: Host null, Port 0 and IsHTTPS false. Any
                // scheme other than exactly "https" counts as plain HTTP.
                Host = value?.Host;
                Port = value?.Port ?? 0;
                IsHTTPS = value?.Scheme == "https";
            }
        }

        [Ignore]
        public ProvisionFitness Fitness { get; set; }

        public override string ToString() => $"{FriendlyName} : {URL}";
        #endregion IADSInstance members

        public bool IsRemote { get; set; } = true;
        
        [NonSerialized, JsonIgnore]
        internal bool WebsocketFailureLogged = false;
    }
}
