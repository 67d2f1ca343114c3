/*
 * Supports the hosted fallback path for outgoing requests. A candidate session splits one deadline
 * among core startup, exact candidate attempts, a single refresh and a final direct attempt. It
 * hands out timeouts and linked cancellation sources, and each attempt wrapper disposes its source
 * once its task settles. Failures arrive as stage-tagged exceptions, and HostedRequestPolicy sorts
 * them into retry, direct fallback or give-up by HTTP method. Each request can also be logged as
 * one sanitized line. Every budget figure is recomputed from a clock on each read, so later
 * callers always see less time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OutlineLegacy;

namespace Outline.Legacy.Services
{
    /// <summary>
    /// Holds a status code, a body and multi-valued headers; the internal fields record which
    /// candidate, or the direct route, produced the response.
    /// </summary>
    public sealed class HostedFallbackResponse
    {
        public HostedFallbackResponse()
        {
            // The body starts as an empty array, so readers need no null check unless a caller
            // assigns null later.
            Body = new byte[0];
            // Header names compare ignoring case, so "Content-Type" and "content-type" reach the
            // same entry.
            Headers = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
        }

        public int StatusCode { get; set; }
        public byte[] Body { get; set; }
        public IDictionary<string, IList<string>> Headers { get; private set; }
        internal string SelectedCandidate { get; set; }
        internal bool SelectedDirect { get; set; }

        public string Header(string name)
        {
            IList<string> values;
            // Returns the first value, or null when the name is absent, its list is null, or its
            // list is empty.
            return Headers.TryGetValue(name, out values) && values != null ? values.FirstOrDefault() : null;
        }
    }

    /// <summary>
    /// Allocates a time budget measured by the supplied clock. The direct reserve is held back from
    /// built-in attempts, and the refresh reserve is held back while a refresh is still possible.
    /// </summary>
    internal sealed class HostedFallbackCandidateSession
    {
        private readonly Func<long> _elapsedMilliseconds;
        private readonly int _totalMilliseconds;
        private readonly int _directReserveMilliseconds;
        private readonly int _refreshReserveMilliseconds;
        /// <summary>
        /// Zero means the one refresh is still available and one means it is claimed or satisfied;
        /// it changes only through Interlocked calls, so concurrent attempts can race for it.
        /// </summary>
        private int _refreshReserved;

        /// <summary>
        /// Budget values come from HostedFallbackService, and the stopwatch starts here, so elapsed
        /// time counts from session creation.
        /// </summary>
        internal HostedFallbackCandidateSession()
            : this(
                CreateStopwatchClock(),
                HostedFallbackService.ValidatedGetPlanTimeoutMilliseconds,
                HostedFallbackService.DirectReserveMilliseconds,
                HostedFallbackService.RefreshReserveMilliseconds)
        {
        }

        internal HostedFallbackCandidateSession(
            Func<long> elapsedMilliseconds,
            int totalMilliseconds,
            int directReserveMilliseconds,
            int refreshReserveMilliseconds)
        {
            if (elapsedMilliseconds == null)
            {
                throw new ArgumentNullException("elapsedMilliseconds");
            }
            // The two reserves must be strictly less than the total; every bad argument is
            // reported under totalMilliseconds. With a total of 10000, a direct reserve of 3000
            // and a refresh reserve of 2000 pass, but 6000 plus 4000 throws.
            if (totalMilliseconds <= 0 ||
                directReserveMilliseconds < 0 ||
                refreshReserveMilliseconds < 0 ||
                directReserveMilliseconds + refreshReserveMilliseconds >= totalMilliseconds)
            {
                throw new ArgumentOutOfRangeException("totalMilliseconds");
            }

            _elapsedMilliseconds = elapsedMilliseconds;
            _totalMilliseconds = totalMilliseconds;
            _directReserveMilliseconds = directReserveMilliseconds;
            _refreshReserveMilliseconds = refreshReserveMilliseconds;
        }

        internal int RemainingTotalMilliseconds
        {
            get
            {
                // Negative clock readings count as zero, and the result is clamped to between zero
                // and int.MaxValue; a total of 10000 after 12500 elapsed gives 0.
                var elapsed = Math.Max(0L, _elapsedMilliseconds());
                var remaining = _totalMilliseconds - elapsed;
                return remaining <= 0 ? 0 : remaining > int.MaxValue ? int.MaxValue : (int)remaining;
            }
        }

        internal int RemainingDirectMilliseconds
        {
            // The direct attempt may use everything left, including its own reserve.
            get { return RemainingTotalMilliseconds; }
        }

        internal int RemainingBuiltInMilliseconds
        {
            // Built-in time is total remaining minus the direct reserve, floored at zero; 7000
            // remaining with a 3000 reserve gives 4000.
            get { return Math.Max(0, RemainingTotalMilliseconds - _directReserveMilliseconds); }
        }

        internal bool CanAttemptPoolCandidate(bool reserveRefresh)
        {
            // With a 2000 refresh reserve, keeping the refresh requires 3050 built-in milliseconds
            // and not keeping it requires 1050.
            var minimum = 1050 + (reserveRefresh ? _refreshReserveMilliseconds : 0);
            return RemainingBuiltInMilliseconds >= minimum;
        }

        internal bool CanAttemptRefresh
        {
            get
            {
                // A refresh is allowed only if one minimum exact attempt plus its IPC grace still
                // fits after the refresh reserve.
                return RemainingBuiltInMilliseconds >= _refreshReserveMilliseconds +
                    HostedFallbackService.MinimumExactAttemptMilliseconds + HostedFallbackService.ExactAttemptIpcGraceMilliseconds;
            }
        }

        internal bool CanAttemptOrigin
        {
            get { return RemainingBuiltInMilliseconds >= 525; }
        }

        internal bool IsRefreshAvailable
        {
            get { return Volatile.Read(ref _refreshReserved) == 0; }
        }

        /// <summary>
        /// Only the first caller flips zero to one and gets true; nothing in this class resets the
        /// flag.
        /// </summary>
        internal bool TryReserveRefresh()
        {
            return Interlocked.CompareExchange(ref _refreshReserved, 1, 0) == 0;
        }

        internal void MarkRefreshSatisfied()
        {
            // Sets the flag without a race check, so later TryReserveRefresh calls fail and the
            // startup allocation stops holding the refresh reserve.
            Interlocked.Exchange(ref _refreshReserved, 1);
        }

        internal int AllocateCoreStartupTimeout()
        {
            // The time held back covers one minimum exact attempt with grace, plus the refresh
            // reserve while the refresh is unclaimed.
            var reserve = HostedFallbackService.MinimumExactAttemptMilliseconds + HostedFallbackService.ExactAttemptIpcGraceMilliseconds +
                (IsRefreshAvailable ? _refreshReserveMilliseconds : 0);
            // The floor of one keeps a positive timeout even when the reserves exceed the
            // remaining time; the cap is CoreStartupReserveMilliseconds.
            var allocated = Math.Max(1, RemainingBuiltInMilliseconds - reserve);
            return Math.Min(HostedFallbackService.CoreStartupReserveMilliseconds, allocated);
        }

        internal CancellationTokenSource CreateCoreStartupCancellationSource(
            CancellationToken cancellationToken,
            int startupTimeoutMilliseconds)
        {
            // Accepts only the range that AllocateCoreStartupTimeout can return.
            if (startupTimeoutMilliseconds <= 0 || startupTimeoutMilliseconds > HostedFallbackService.CoreStartupReserveMilliseconds)
            {
                throw new ArgumentOutOfRangeException("startupTimeoutMilliseconds");
            }

            // The source fires on the caller's token or on the timeout; it is not disposed here.
            var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            source.CancelAfter(startupTimeoutMilliseconds);
            return source;
        }

        /// <summary>
        /// Shares the usable time evenly across the remaining slots after holding IPC grace for
        /// each slot. For example, with 5000 built-in, a 1000 refresh reserve kept, 2 slots and
        /// grace g, each slot gets (4000 − 2g) / 2 before clamping.
        /// </summary>
        internal int AllocateExactAttemptTimeout(int remainingExactSlots, bool reserveRefresh)
        {
            if (remainingExactSlots <= 0)
            {
                throw new ArgumentOutOfRangeException("remainingExactSlots");
            }

            var refreshReserve = reserveRefresh ? _refreshReserveMilliseconds : 0;
            var usableBudget = Math.Max(0, RemainingBuiltInMilliseconds - refreshReserve);
            var contextSwitchReserve = HostedFallbackService.ExactAttemptIpcGraceMilliseconds * remainingExactSlots;
            // This is floored at zero before dividing, so an exhausted budget yields the minimum
            // attempt time after the clamp below.
            var perCandidate = (int)(Math.Max(0L, usableBudget - contextSwitchReserve) / remainingExactSlots);
            return Math.Max(
                HostedFallbackService.MinimumExactAttemptMilliseconds,
                Math.Min(HostedFallbackService.MaximumExactAttemptMilliseconds, perCandidate));
        }

        internal CancellationTokenSource CreateRefreshCancellationSource(CancellationToken cancellationToken)
        {
            var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var remaining = RemainingBuiltInMilliseconds;
            // The refresh gets at most its reserve and leaves room for one minimum exact attempt;
            // the floor of one avoids CancelAfter(0), which cancels at once.
            var timeout = Math.Min(_refreshReserveMilliseconds, Math.Max(0, remaining - HostedFallbackService.MinimumExactAttemptMilliseconds));
            source.CancelAfter(Math.Max(1, timeout));
            return source;
        }

        internal CancellationTokenSource CreateAttemptCancellationSource(
            CancellationToken cancellationToken,
            int attemptTimeoutMilliseconds)
        {
            // Rejects values outside the range that AllocateExactAttemptTimeout returns.
            if (attemptTimeoutMilliseconds < HostedFallbackService.MinimumExactAttemptMilliseconds ||
                attemptTimeoutMilliseconds > HostedFallbackService.MaximumExactAttemptMilliseconds)
            {
                throw new ArgumentOutOfRangeException("attemptTimeoutMilliseconds");
            }

            var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The deadline is the attempt timeout plus grace but never beyond the remaining
            // built-in time, so the direct reserve stays intact; 3000 plus grace with 2000 left
            // gives 2000.
            var timeout = Math.Min(RemainingBuiltInMilliseconds, attemptTimeoutMilliseconds + HostedFallbackService.ExactAttemptIpcGraceMilliseconds);
            source.CancelAfter(Math.Max(1, timeout));
            return source;
        }

        internal CancellationTokenSource CreateDirectCancellationSource(CancellationToken cancellationToken)
        {
            var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Once the budget is gone this becomes 1 ms and the direct attempt is cancelled almost
            // immediately.
            source.CancelAfter(Math.Max(1, RemainingDirectMilliseconds));
            return source;
        }

        private static Func<long> CreateStopwatchClock()
        {
            // The closure captures the stopwatch, so each call reports milliseconds since the
            // session was built.
            var stopwatch = Stopwatch.StartNew();
            return delegate
            {
                return stopwatch.ElapsedMilliseconds;
            };
        }
    }

    /// <summary>
    /// The factories set either a response or a failure and leave the other null.
    /// </summary>
    internal sealed class ValidatedCandidateAttempt
    {
        private ValidatedCandidateAttempt(HostedFallbackResponse response, Exception failure)
        {
            Response = response;
            Failure = failure;
        }

        public HostedFallbackResponse Response { get; private set; }
        public Exception Failure { get; private set; }

        public static ValidatedCandidateAttempt Accepted(HostedFallbackResponse response)
        {
            return new ValidatedCandidateAttempt(response, null);
        }

        public static ValidatedCandidateAttempt Failed(Exception exception)
        {
            return new ValidatedCandidateAttempt(null, exception);
        }
    }

    /// <summary>
    /// Pairs a running attempt task with its candidate, its direct flag and the cancellation source
    /// that this object disposes once the task settles.
    /// </summary>
    internal sealed class ConcurrentValidatedAttempt
    {
        private readonly CancellationTokenSource _cancellation;
        private int _disposeScheduled;

        internal ConcurrentValidatedAttempt(
            CancellationTokenSource cancellation,
            string candidate,
            bool isDirect,
            Task<ValidatedCandidateAttempt> task)
        {
            if (cancellation == null)
            {
                throw new ArgumentNullException("cancellation");
            }
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            _cancellation = cancellation;
            Candidate = candidate;
            IsDirect = isDirect;
            Task = task;
        }

        internal Task<ValidatedCandidateAttempt> Task { get; private set; }
        internal string Candidate { get; private set; }
        internal bool IsDirect { get; private set; }

        internal void Cancel()
        {
            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        internal void DisposeWhenSettled()
        {
            // Only the first call schedules disposal, so the source is disposed at most once.
            if (Interlocked.Exchange(ref _disposeScheduled, 1) != 0)
            {
                return;
            }

            // Disposal waits for the task to finish in any state, so its linked token stays usable
            // while it runs.
            Task.ContinueWith(
                delegate(Task<ValidatedCandidateAttempt> completed)
                {
                    _cancellation.Dispose();
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Carries the HostedFallbackFailureStage at which the fallback failed; constructors without a
    /// stage use Unknown, and ShouldUseDirectAfterBuiltinFailure reads Stage.
    /// </summary>
    public sealed class HostedFallbackUnavailableException : Exception
    {
        public HostedFallbackUnavailableException(string message)
            : this(message, HostedFallbackFailureStage.Unknown, null)
        {
        }

        public HostedFallbackUnavailableException(string message, Exception innerException)
            : this(message, HostedFallbackFailureStage.Unknown, innerException)
        {
        }

        public HostedFallbackUnavailableException(string message, HostedFallbackFailureStage stage)
            : this(message, stage, null)
        {
        }

        public HostedFallbackUnavailableException(
            string message,
            HostedFallbackFailureStage stage,
            Exception innerException)
            : base(message, innerException)
        {
            Stage = stage;
        }

        public HostedFallbackFailureStage Stage { get; private set; }
    }

    /// <summary>
    /// Appends one line per hosted request to hosted-requests.log under LegacyPaths.LogDirectory.
    /// </summary>
    internal static class HostedRequestDiagnostics
    {
        /// <summary>
        /// The lock lets only one thread at a time create the directory and append a line.
        /// </summary>
        private static readonly object Gate = new object();

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Diagnostics must never disturb a user transaction.")]
        public static void Write(string endpointLabel, int? statusCode, string route)
        {
            try
            {
                var endpoint = SafeToken(endpointLabel, "api.other");
                var safeRoute = SafeToken(route, "unknown");
                // A missing status is written as "transport" to mark a failure without an HTTP
                // reply.
                var status = statusCode.HasValue
                    ? statusCode.Value.ToString(CultureInfo.InvariantCulture)
                    : "transport";
                // A line reads like "<round-trip local time> endpoint=api.other status=503
                // route=unknown".
                var line = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture) +
                    " endpoint=" + endpoint +
                    " status=" + status +
                    " route=" + safeRoute +
                    Environment.NewLine;
                lock (Gate)
                {
                    Directory.CreateDirectory(LegacyPaths.LogDirectory);
                    var path = Path.Combine(LegacyPaths.LogDirectory, "hosted-requests.log");
                    // Writes UTF-8 without a byte-order mark; any failure in this block falls into
                    // the empty catch below, so logging cannot break a request.
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims the value and returns the fallback if the result is empty, longer than 64
        /// characters, or contains anything but ASCII letters, digits, '.', '-' or '_';
        /// "orders/list" becomes the fallback.
        /// </summary>
        private static string SafeToken(string value, string fallback)
        {
            var result = (value ?? string.Empty).Trim();
            if (result.Length == 0 || result.Length > 64)
            {
                return fallback;
            }
            foreach (var character in result)
            {
                if ((character < 'a' || character > 'z') &&
                    (character < 'A' || character > 'Z') &&
                    (character < '0' || character > '9') &&
                    character != '.' &&
                    character != '-' &&
                    character != '_')
                {
                    return fallback;
                }
            }
            return result;
        }
    }

    internal static class HostedRequestPolicy
    {
        public static bool ShouldUseDirectAfterBuiltinFailure(
            System.Net.Http.HttpMethod method,
            Exception exception,
            CancellationToken cancellationToken)
        {
            // A missing exception or a cancelled caller token never switches to direct.
            if (exception == null || cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            var fallbackException = exception as HostedFallbackUnavailableException;
            if (fallbackException != null)
            {
                // POST switches only for CoreStartup or Connect failures, while GET also accepts
                // Send, Receive, Tls and InvalidResponse; any other method never switches.
                if (method == System.Net.Http.HttpMethod.Post)
                {
                    return fallbackException.Stage == HostedFallbackFailureStage.CoreStartup ||
                        fallbackException.Stage == HostedFallbackFailureStage.Connect;
                }
                return method == System.Net.Http.HttpMethod.Get && (
                    fallbackException.Stage == HostedFallbackFailureStage.CoreStartup ||
                    fallbackException.Stage == HostedFallbackFailureStage.Connect ||
                    fallbackException.Stage == HostedFallbackFailureStage.Send ||
                    fallbackException.Stage == HostedFallbackFailureStage.Receive ||
                    fallbackException.Stage == HostedFallbackFailureStage.Tls ||
                    fallbackException.Stage == HostedFallbackFailureStage.InvalidResponse);
            }
            // The caller's token is not cancelled here, so this cancellation came from another
            // token, such as an attempt deadline.
            return method == System.Net.Http.HttpMethod.Get && exception is OperationCanceledException;
        }

        /// <summary>
        /// Only 502, 503 and 504 are retried, and only when the body is blank.
        /// </summary>
        public static bool ShouldRetryStatus(int statusCode, bool hasResponseBody)
        {
            if (hasResponseBody)
            {
                return false;
            }

            return statusCode == 502 || statusCode == 503 || statusCode == 504;
        }

        public static bool HasResponseBody(byte[] body)
        {
            // Whitespace-only content counts as no body; a body of "\r\n" returns false.
            return body != null && body.Length > 0 && !string.IsNullOrWhiteSpace(Encoding.UTF8.GetString(body));
        }

        /// <summary>
        /// Keeps the original error unless the fallback produced an HTTP status with a non-blank
        /// body; a null or statusless fallback keeps the original.
        /// </summary>
        public static bool ShouldPreserveOriginalAfterFallback(Models.HostedApiException fallbackException)
        {
            if (fallbackException == null)
            {
                return true;
            }
            if (!fallbackException.StatusCode.HasValue)
            {
                return true;
            }

            return !fallbackException.HasResponseBody;
        }

        /// <summary>
        /// A top-level AuthenticationException is rejected and a top-level cancellation is retried
        /// before the inner-exception chain is scanned.
        /// </summary>
        public static bool ShouldRetryException(Exception exception, CancellationToken cancellationToken)
        {
            if (exception == null || cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            if (exception is AuthenticationException)
            {
                return false;
            }
            if (exception is OperationCanceledException)
            {
                return true;
            }

            // The first pass finishes before the second, so a WebException with ConnectFailure
            // that wraps an AuthenticationException is not retried.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is AuthenticationException || current is FormatException)
                {
                    return false;
                }
                var web = current as WebException;
                if (web != null &&
                    (web.Status == WebExceptionStatus.TrustFailure ||
                        web.Status == WebExceptionStatus.SecureChannelFailure ||
                        web.Status == WebExceptionStatus.ProtocolError))
                {
                    return false;
                }
            }

            for (var current = exception; current != null; current = current.InnerException)
            {
                var web = current as WebException;
                if (web != null)
                {
                    switch (web.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.RequestCanceled:
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.KeepAliveFailure:
                        case WebExceptionStatus.Timeout:
                            return true;
                    }
                }
                // Any SocketException anywhere in the chain counts as transient.
                var socket = current as SocketException;
                if (socket != null)
                {
                    return true;
                }
            }

            // Other exception types and other WebException statuses are not retried.
            return false;
        }
    }
}
