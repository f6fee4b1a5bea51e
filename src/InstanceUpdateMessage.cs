/*
 * Immutable message pairing an instance summary with two identifiers; equality and hashing cover
 * all three values.
 */
using System;
using System.Collections.Generic;
using InstanceManagerPlugin;

namespace ADSModule {
    public class InstanceUpdateMessage {
        public InstanceUpdateMessage(Guid id, InstanceSummary instance, Guid target) {
            Id = id;
            Instance = instance;
            Target = target;
        }

        public Guid Id { get; }
        public InstanceSummary Instance { get; }
        public Guid Target { get; }

        public override bool Equals(object? obj) {
            // Summaries are compared through their default equality comparer, which also accepts a
            // null summary on either side.
            return obj is InstanceUpdateMessage message
                && Id.Equals(message.Id)
                && EqualityComparer<InstanceSummary>.Default.Equals(Instance, message.Instance)
                && Target.Equals(message.Target);
        }

        public override int GetHashCode() {
            // Hashes the same three values that Equals compares, so equal messages always produce
            // equal hashes.
            return HashCode.Combine(Id, Instance, Target);
        }
    }
}
