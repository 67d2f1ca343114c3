/*
 * Plain data models for what the hosted service sends back: remote configuration, login tokens,
 * account and subscription details, API errors and update-check results. Most types only hold
 * values. HostedSubscription works out traffic use, expiry and whether a plan can still be used
 * from the raw numbers it holds. HostedApiException records how a request failed, and
 * IsUnauthorized treats only structured business replies as authorization failures.
 */
using System;
using System.Collections.Generic;

namespace Outline.Legacy.Models
{
    public sealed class RemoteConfiguration
    {
        /// <summary>
        /// The list and the nested objects start non-null, so a fresh instance can be read without
        /// checks. The setters are public, though, so any of them can later become null.
        /// </summary>
        public RemoteConfiguration()
        {
            Domains = new List<string>();
            Contact = new ContactConfiguration();
            Update = new RemoteUpdateConfiguration();
            NodeVisibility = new NodeVisibilityConfiguration();
        }
        public int ConfigVersion { get; set; }
        public IList<string> Domains { get; set; }
        public ContactConfiguration Contact { get; set; }
        public RemoteUpdateConfiguration Update { get; set; }
        public NodeVisibilityConfiguration NodeVisibility { get; set; }
        /// <summary>
        /// Returns null instead of throwing when Update has been set to null.
        /// </summary>
        public PlatformUpdate LegacyWindowsUpdate
        {
            get { return Update == null ? null : Update.LegacyWindows; }
        }
    }

    public sealed class NodeVisibilityConfiguration
    {
        /// <summary>
        /// All three flags default to true, so every group is shown until the configuration turns
        /// it off.
        /// </summary>
        public NodeVisibilityConfiguration()
        {
            ShowShadowsocksNodes = true;
            ShowAutoSelect = true;
            ShowFallback = true;
        }
        public bool ShowShadowsocksNodes { get; set; }
        public bool ShowAutoSelect { get; set; }
        public bool ShowFallback { get; set; }
    }

    public sealed class ContactConfiguration
    {
        public string Website { get; set; }
        public string CrispWebsiteId { get; set; }
    }

    public sealed class RemoteUpdateConfiguration
    {
        public string MinimumVersion { get; set; }
        public string Changelog { get; set; }
        public PlatformUpdate LegacyWindows { get; set; }
    }

    public sealed class PlatformUpdate
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public bool Force { get; set; }
    }

    public sealed class HostedAuthData
    {
        public string AuthData { get; set; }
        public string SubscriptionToken { get; set; }
        public bool IsAdmin { get; set; }
    }

    public sealed class HostedAccount
    {
        public string Email { get; set; }
        public long TransferEnable { get; set; }
        public long ExpiredAt { get; set; }
        public long Balance { get; set; }
        public int PlanId { get; set; }
        public bool Banned { get; set; }
        public string AvatarUrl { get; set; }
    }

    public sealed class HostedSubscription
    {
        public string Email { get; set; }
        public string SubscribeUrl { get; set; }
        public string PlanName { get; set; }
        public int PlanId { get; set; }
        public long Upload { get; set; }
        public long Download { get; set; }
        public long Total { get; set; }
        public long ExpiredAt { get; set; }
        public int ResetDay { get; set; }
        /// <summary>
        /// Negative counters are clamped to zero before they are added. For example, Upload -5 and
        /// Download 100 give Used 100.
        /// </summary>
        public long Used { get { return Math.Max(0, Upload) + Math.Max(0, Download); } }
        /// <summary>
        /// A Total of zero or less gives 0, not unlimited. Otherwise the result is clamped at zero.
        /// For example, Total 1000 and Used 1200 give 0.
        /// </summary>
        public long Remaining { get { return Total > 0 ? Math.Max(0, Total - Used) : 0; } }
        public bool IsExpired
        {
            // ExpiredAt is read as Unix seconds in UTC. A value of zero or less means no expiry is
            // set. The plan counts as expired from the exact second it reaches.
            get { return ExpiredAt > 0 && (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds >= ExpiredAt; }
        }
        /// <summary>
        /// Needs a positive plan id, no expiry and some traffic left. Because Remaining is 0
        /// whenever Total is 0 or less, a plan without a quota is never usable.
        /// </summary>
        public bool HasUsablePlan { get { return PlanId > 0 && !IsExpired && Remaining > 0; } }
    }

    public sealed class HostedApiException : Exception
    {
        /// <summary>
        /// Only the message is required. The status code and both flags stay null or false unless
        /// the caller supplies them.
        /// </summary>
        public HostedApiException(string message, int? statusCode = null, Exception inner = null, bool hasResponseBody = false, bool isStructuredBusinessResponse = false)
            : base(message, inner)
        {
            StatusCode = statusCode;
            HasResponseBody = hasResponseBody;
            IsStructuredBusinessResponse = isStructuredBusinessResponse;
        }
        public int? StatusCode { get; private set; }
        public bool HasResponseBody { get; private set; }
        public bool IsStructuredBusinessResponse { get; private set; }
        public bool IsUnauthorized
        {
            // A 401 or 403 counts only when the reply was flagged as a structured business
            // response. A bare HTTP status without that flag does not make this true.
            get { return IsStructuredBusinessResponse && (StatusCode == 401 || StatusCode == 403); }
        }
    }

    public sealed class UpdateCheckResult
    {
        public bool IsAvailable { get; set; }
        public bool IsForced { get; set; }
        public bool HasLegacyChannel { get; set; }
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string Changelog { get; set; }
        public string Message { get; set; }
    }
}
