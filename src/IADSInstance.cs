/*
 * Describes a remote ADS instance through its address parts (Host, Port, IsHTTPS, URL), its
 * identity, connection state and reason, update timestamps, tags, and the instances and datastores
 * it reports. Two members have default bodies derived from other properties, so implementers need
 * not supply them.
 */
using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace ADSModule {
    /// <summary>
    /// Defines a remote ADS instance's HTTP endpoint, along with it's various properties suchs as connection state.
    /// </summary>
    public interface IADSInstance {
        IEnumerable<InstanceSummary> AvailableInstances { get; }
        IEnumerable<String> AvailableIPs { get; }
        bool CanCreate { get; set; }
        bool CreatesInContainers {
            get;
        }
        IEnumerable<DatastoreSummary> Datastores { get; }
        string Description { get; set; }
        bool Disabled { get; set; }
        WebMethods.ProvisionFitness Fitness { get; set; }
        string FriendlyName { get; set; }
        string Host { get; set; }
        int Id { get; set; }
        Guid InstanceId { get; set; }
        IEnumerable<InstanceSummary> Instances { get; set; }
        bool IsHTTPS { get; set; }
        bool IsRemote { get; set; }
        DateTime LastUpdated { get; set; }
        DateTime LastPollUpdate { get; set; }
        DateTime LastPushUpdate { get; set; }
        IPlatformInfo Platform { get; }
        int Port { get; set; }
        RemoteInstanceState State { get; set; }
        string StateReason { get; set; }
        List<string> Tags { get; set; }
        string TagsList { get; set; }
        Uri URL { get; set; }

        /// <summary>
        /// Default body returns FriendlyName, so Moniker follows any change to FriendlyName unless
        /// an implementer overrides it.
        /// </summary>
        string Moniker => FriendlyName;
        /// <summary>
        /// The null-conditional makes this null rather than throwing when URL has not been set.
        /// </summary>
        string RemoteURL => URL?.ToString();

        string ToString();
    }
}
