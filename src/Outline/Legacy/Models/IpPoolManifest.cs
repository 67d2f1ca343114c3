/*
 * Describes a cached pool of IP candidates for each node, along with a generation time and an
 * expiry. The manifest can be checked as current, or as still usable inside a stale grace period.
 */
using System;
using System.Collections.Generic;

namespace Outline.Legacy.Models
{
    public sealed class IpPoolCandidate
    {
        public string Ip { get; set; }
        public int Priority { get; set; }
        public int Family { get; set; }
        public DateTime HealthyAtUtc { get; set; }
        public IpPoolCarrierGroup Group { get; set; }
    }

    public sealed class IpPoolNode
    {
        public IpPoolNode() { Candidates = new List<IpPoolCandidate>(); }
        public string NodeId { get; set; }
        public IList<IpPoolCandidate> Candidates { get; set; }
    }

    public sealed class IpPoolManifest
    {
        /// <summary>
        /// Node ids are looked up without regard to case, so "NodeA" and "nodea" hit the same
        /// entry.
        /// </summary>
        public IpPoolManifest() { Nodes = new Dictionary<string, IpPoolNode>(StringComparer.OrdinalIgnoreCase); }
        public int Version { get; set; }
        public DateTime GeneratedAtUtc { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        public IDictionary<string, IpPoolNode> Nodes { get; set; }
        public bool IsCurrent(DateTime utcNow)
        {
            // Strict comparison, so the manifest stops being current at the exact expiry instant.
            return utcNow < ExpiresAtUtc;
        }
        public bool IsUsable(DateTime utcNow, TimeSpan staleGrace)
        {
            // Pushes the cutoff back by the grace period. For example, with expiry at 12:00 and 30
            // minutes of grace, it is usable until just before 12:30. A negative grace brings the
            // cutoff forward.
            return utcNow < ExpiresAtUtc.Add(staleGrace);
        }
    }
}
