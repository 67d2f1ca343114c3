/*
 * Declares three outcome enums: whether a hosted fallback candidate is retried or accepted, the
 * stage at which a failed attempt stopped, and how an attempt to acquire the single-instance slot
 * ended.
 */
namespace Outline.Legacy.Services;

using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal enum HostedFallbackCandidateDecision
{
    Retry,
    Accept
}

public enum HostedFallbackFailureStage
{
    /// <summary>
    /// Unknown is the zero value, so an unassigned stage reads as Unknown.
    /// </summary>
    Unknown,
    CoreStartup,
    Connect,
    Tls,
    Send,
    Receive,
    InvalidResponse
}

internal enum SingleInstanceAcquireResult
{
    Primary,
    ActivatedExisting,
    ExistingNotActivated,
    Error
}
