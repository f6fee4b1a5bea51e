/*
 * Describes the instance manager in this process as an IADSInstance whose properties are mostly
 * plain settable values filled in by other code. AvailableInstances is computed on each read by
 * filtering Instances to those the current session may manage. Host, Port, IsHTTPS and Instances
 * are left out of JSON output.
 */
using InstanceManagerPlugin;
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static ADSModule.WebMethods;

namespace ADSModule
{
    public class LocalADSInstance : IADSInstance
    {
        #region IADSInstance members

        public List<string> Tags { get; set; } = new List<string>();
        public IEnumerable<string> AvailableIPs { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Re-evaluated on every read against AmpSession.Current, so two callers in different
        /// sessions can see different subsets of the same Instances.
        /// </summary>
        public IEnumerable<InstanceSummary> AvailableInstances => Instances.Where(inst => inst.SessionHasPermissionTo(InstancePermissions.Manage, AmpSession.Current));
        public bool CanCreate { get; set; }
        public bool CreatesInContainers { get; set; }
        public IEnumerable<DatastoreSummary> Datastores { get; set; } = Array.Empty<DatastoreSummary>();
        public string Description { get; set; }
        public bool Disabled { get; set; }
        public ProvisionFitness Fitness { get; set; }
        public string FriendlyName { get; set; }
        [JsonIgnore] public string Host { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Excluded from JSON, so serialized output exposes instances only through the
        /// permission-filtered AvailableInstances.
        /// </summary>
        [JsonIgnore] public IEnumerable<InstanceSummary> Instances { get; set; } = Array.Empty<InstanceSummary>();
        public Guid InstanceId { get; set; }
        [JsonIgnore] public bool IsHTTPS { get; set; }
        public bool IsRemote { get; set; }
        public DateTime LastUpdated { get; set; }
        public DateTime LastPollUpdate { get; set; }
        public DateTime LastPushUpdate { get; set; }
        public IPlatformInfo Platform { get; set; }
        [JsonIgnore] public int Port { get; set; }
        public RemoteInstanceState State { get; set; }
        public string StateReason { get; set; }
        public string TagsList { get; set; }
        public Uri URL { get; set; }

        #endregion IADSInstance members

        /// <summary>
        /// Fixed label, unlike the remote variant, which shows its name and URL.
        /// </summary>
        public override string ToString()
        {
            return "Local Instance Manager";
        }
    }
}
