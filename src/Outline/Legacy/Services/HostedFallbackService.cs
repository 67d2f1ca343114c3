/*
 * Sends bounded HTTPS GET and POST requests through a separately started proxy core process,
 * taking server addresses from an IP pool. RequestAsync hands every resolved candidate to the core
 * in one call. RequestValidatedGetAsync races single candidates, the original server and an
 * optional direct request under a session budget, checks each response with a validator, and can
 * fall back to a forced pool refresh. RequestSelectedBuiltinRouteAsync then reuses the winning
 * candidate for a POST. All requests share one core client, started lazily behind a one-slot gate
 * and replaced once it reports itself disconnected. Core replies are JSON frames checked by
 * ParseResponse, failures become HostedFallbackUnavailableException with a stage, and the caller's
 * own cancellation is always rethrown as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Outline.Legacy.Services
{
    /// <summary>
    /// Bounded HTTPS control-plane exchange carried by the installed built-in proxy core. The caller
    /// supplies only an original HTTPS URI; candidate addresses come from the IP pool.
    /// </summary>
    public sealed class HostedFallbackService : IDisposable
    {
        /// <summary>
        /// Request bodies are capped at 512 KiB (524288 bytes), checked in ValidateRequest for GET
        /// and POST alike.
        /// </summary>
        private const int MaximumRequestBytes = 512 * 1024;
        /// <summary>
        /// ValidateRequest accepts only this value or SubscriptionMaximumResponseBytes for
        /// maximumResponseBytes, so any other limit, such as 1 MiB, is rejected.
        /// </summary>
        internal const int DefaultMaximumResponseBytes = 2 * 1024 * 1024;
        internal const int SubscriptionMaximumResponseBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Sent to the core whenever the caller asked for more than the default. ParseResponse
        /// still enforces the caller's own limit afterwards, so a 16 MiB request lets the core
        /// return up to 20 MiB but rejects anything over 16 MiB when parsed.
        /// </summary>
        private const int CoreLargeMaximumResponseBytes = 20 * 1024 * 1024;
        internal const int ValidatedGetPlanTimeoutMilliseconds = 45000;
        internal const int DirectReserveMilliseconds = 3000;
        internal const int RefreshReserveMilliseconds = 1000;
        internal const int CoreStartupReserveMilliseconds = 5000;
        internal const int MinimumExactAttemptMilliseconds = 500;
        internal const int MaximumExactAttemptMilliseconds = 24000;
        /// <summary>
        /// Added to each race attempt's timeout in CreateRaceAttemptCancellation, so the local
        /// token fires 25 ms after the timeout handed to the core: 8000 + 25 = 8025 ms.
        /// </summary>
        internal const int ExactAttemptIpcGraceMilliseconds = 25;
        /// <summary>
        /// Per-candidate timeout used for every pool candidate in RaceValidatedBatchAsync, both as
        /// the core's attempt timeout and as the base of the local deadline.
        /// </summary>
        internal const int ConcurrentReadAttemptMilliseconds = 8000;
        /// <summary>
        /// How long SettleRaceAttemptsAsync waits for cancelled losing attempts before leaving them
        /// to finish with their faults observed.
        /// </summary>
        private const int RaceCleanupMilliseconds = 1000;
        private readonly IpPoolService _ipPool;
        /// <summary>
        /// One-slot gate that serialises core startup in EnsureCoreAsync against other startups and
        /// against Dispose.
        /// </summary>
        private readonly SemaphoreSlim _startGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared core client; read without the gate on EnsureCoreAsync's fast path and replaced
        /// only under _startGate.
        /// </summary>
        private CoreClient _core;
        /// <summary>
        /// 0 while usable, 1 after Dispose; set with Interlocked.Exchange and read with
        /// Volatile.Read.
        /// </summary>
        private int _disposed;

        public HostedFallbackService(IpPoolService ipPool)
        {
            // Only the pool is stored here; the core process is not started until the first
            // request needs it.
            if (ipPool == null)
            {
                throw new ArgumentNullException("ipPool");
            }
            _ipPool = ipPool;
        }

        /// <summary>
        /// Resolves pool candidates, makes sure the core is running, and sends the request once
        /// with all candidates, letting the core pick among them (exactCandidates false, no
        /// per-attempt timeout). Cancellation by the caller surfaces as OperationCanceledException;
        /// every other failure becomes HostedFallbackUnavailableException whose stage tells where
        /// it happened.
        /// </summary>
        public async Task<HostedFallbackResponse> RequestAsync(
            Uri uri,
            System.Net.Http.HttpMethod method,
            IDictionary<string, string> headers,
            byte[] body,
            CancellationToken cancellationToken = default(CancellationToken),
            int maximumResponseBytes = DefaultMaximumResponseBytes)
        {
            ThrowIfDisposed();
            // Disposal and argument checks run before the try, so ObjectDisposedException and
            // ArgumentException reach the caller unwrapped.
            ValidateRequest(uri, method, body, maximumResponseBytes);
            try
            {
                IList<string> candidates;
                try
                {
                    candidates = await _ipPool.ResolveServerCandidatesAsync(
                        "example.invalid",
                        Models.IpPoolCarrierGroup.Default,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Only cancellation of the caller's own token passes through; a cancellation
                    // raised inside the pool lookup, such as an internal timeout, is reported as a
                    // Connect-stage failure.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    throw new HostedFallbackUnavailableException(
                        "内置网络通道候选地址暂时不可用。",
                        HostedFallbackFailureStage.Connect);
                }
                catch (Exception ex)
                {
                    throw new HostedFallbackUnavailableException(
                        "内置网络通道候选地址暂时不可用。",
                        HostedFallbackFailureStage.Connect,
                        ex);
                }

                CoreClient exactCore;
                try
                {
                    // The ThrowIfDisposed inside EnsureCoreAsync also lands in these catches, so
                    // disposal that races this call appears as a CoreStartup failure.
                    exactCore = await EnsureCoreAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    throw new HostedFallbackUnavailableException(
                        "内置网络通道暂时不可用。",
                        HostedFallbackFailureStage.CoreStartup,
                        ex);
                }
                catch (Exception ex)
                {
                    throw new HostedFallbackUnavailableException(
                        "内置网络通道暂时不可用。",
                        HostedFallbackFailureStage.CoreStartup,
                        ex);
                }
                // Only the default and the 16 MiB subscription limit can reach here; the default
                // stays 2 MiB at the core, 16 MiB becomes 20 MiB.
                int responseLimit = maximumResponseBytes > DefaultMaximumResponseBytes
                    ? CoreLargeMaximumResponseBytes
                    : DefaultMaximumResponseBytes;
                // The method name is upper-cased and headers go through SanitizeHeaders before the
                // core sees them; ParseResponse then checks the reply against the caller's limit,
                // not responseLimit.
                return ParseResponse(JsonHelper.StringValue(await exactCore.HostedFallbackRequestAsync(
                    uri.AbsoluteUri,
                    method.Method.ToUpperInvariant(),
                    SanitizeHeaders(headers),
                    body,
                    candidates,
                    cancellationToken,
                    responseLimit,
                    exactCandidates: false,
                    attemptTimeoutMilliseconds: 0,
                    singleRoute: false).ConfigureAwait(false)), maximumResponseBytes);
            }
            catch (OperationCanceledException ex)
            {
                // Same split as above for the exchange itself: caller cancellation is rethrown,
                // any other cancellation becomes an Unknown-stage failure.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                throw new HostedFallbackUnavailableException(
                    "内置网络通道暂时不可用。",
                    HostedFallbackFailureStage.Unknown,
                    ex);
            }
            catch (HostedFallbackUnavailableException)
            {
                // Rethrown unchanged so a stage set earlier, for example CoreStartup or one parsed
                // from the core's error_stage, is not overwritten with Unknown.
                throw;
            }
            catch (Exception ex)
            {
                throw new HostedFallbackUnavailableException(
                    "内置网络通道暂时不可用。",
                    HostedFallbackFailureStage.Unknown,
                    ex);
            }
        }

        /// <summary>
        /// The returned session is where RequestValidatedGetAsync and the plan and race helpers
        /// take their startup timeout, attempt deadlines, remaining total time and refresh and
        /// origin allowances from.
        /// </summary>
        internal HostedFallbackCandidateSession CreateCandidateSession()
        {
            ThrowIfDisposed();
            return new HostedFallbackCandidateSession();
        }

        /// <summary>
        /// Starts the core within a session-allotted timeout, reads cached pool candidates,
        /// optionally prepares a forced refresh, and runs ExecuteValidatedGetRaceAsync, where each
        /// candidate is requested alone through the core with exactCandidates true. The validator
        /// decides accept or retry, and every candidate failure, acceptance or retry is logged
        /// under endpointLabel.
        /// </summary>
        internal async Task<HostedFallbackResponse> RequestValidatedGetAsync(
            Uri uri,
            IDictionary<string, string> headers,
            Func<HostedFallbackResponse, HostedFallbackCandidateDecision> validator,
            HostedFallbackCandidateSession session,
            string endpointLabel,
            CancellationToken cancellationToken = default(CancellationToken),
            int maximumResponseBytes = DefaultMaximumResponseBytes,
            Func<CancellationToken, Task<HostedFallbackResponse>> directRequest = null)
        {
            ThrowIfDisposed();
            // An empty body is passed so the GET-without-body rule holds; the 443-only URI and the
            // response-limit checks still apply.
            ValidateRequest(uri, System.Net.Http.HttpMethod.Get, new byte[0], maximumResponseBytes);
            if (validator == null) throw new ArgumentNullException("validator");
            if (session == null) throw new ArgumentNullException("session");
            try
            {
                CoreClient exactCore;
                try
                {
                    // The same timeout drives both the cancellation source and the core's startup
                    // write timeout.
                    int coreStartupMilliseconds = session.AllocateCoreStartupTimeout();
                    using (CancellationTokenSource startupCancellation = session.CreateCoreStartupCancellationSource(
                        cancellationToken,
                        coreStartupMilliseconds))
                    {
                        exactCore = await EnsureCoreAsync(
                            startupCancellation.Token,
                            coreStartupMilliseconds).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // Caller cancellation is rethrown; the session's startup token firing is
                    // reported as a core startup timeout instead.
                    if (cancellationToken.IsCancellationRequested) throw;
                    throw new HostedFallbackUnavailableException("内置网络通道核心启动超时。", HostedFallbackFailureStage.CoreStartup, ex);
                }
                catch (Exception ex)
                {
                    throw new HostedFallbackUnavailableException("内置网络通道核心启动失败。", HostedFallbackFailureStage.CoreStartup, ex);
                }
                // The refresh generation is read before and after the cached lookup. If it moved,
                // a refresh finished in between, so the session is told a refresh is already
                // satisfied and the cache is read again to get the newer list.
                long refreshGeneration = _ipPool.RefreshGeneration;
                IList<string> initialCandidates = _ipPool.ResolveCachedServerCandidates(
                    "example.invalid", Models.IpPoolCarrierGroup.Default);
                long afterResolveGeneration = _ipPool.RefreshGeneration;
                if (afterResolveGeneration != refreshGeneration)
                {
                    session.MarkRefreshSatisfied();
                    initialCandidates = _ipPool.ResolveCachedServerCandidates(
                        "example.invalid", Models.IpPoolCarrierGroup.Default);
                }

                // startRefresh stays null when the session has no refresh available, which makes
                // the race skip its refresh stage entirely.
                Func<CancellationToken, Task<IList<string>>> startRefresh = null;
                if (session.IsRefreshAvailable)
                {
                    long observedGeneration = afterResolveGeneration;
                    // Each call first reserves the refresh with the session; a refused reservation
                    // yields an empty list without calling the pool. The generation passed is the
                    // one seen after the cached lookup.
                    startRefresh = token => session.TryReserveRefresh()
                        ? _ipPool.ForceRefreshServerCandidatesAsync(
                            "example.invalid", observedGeneration, Models.IpPoolCarrierGroup.Default, token)
                        : Task.FromResult<IList<string>>(new string[0]);
                }
                return await ExecuteValidatedGetRaceAsync(
                    initialCandidates,
                    startRefresh,
                    "example.invalid",
                    session,
                    async (candidate, attemptTimeoutMilliseconds, token) =>
                    {
                        try
                        {
                            // The attempt timeout comes from the race (8000 ms for pool
                            // candidates) and is forwarded to the core with this single candidate.
                            return await RequestExactCandidateAsync(
                                exactCore, uri, headers, candidate,
                                token, maximumResponseBytes, attemptTimeoutMilliseconds).ConfigureAwait(false);
                        }
                        catch
                        {
                            // Logged with no status code, then rethrown so the race records the
                            // exception as that attempt's failure.
                            HostedRequestDiagnostics.Write(endpointLabel, null, "builtin-candidate-failed");
                            throw;
                        }
                    },
                    response =>
                    {
                        // A null response is logged with a null status; any decision other than
                        // Accept is logged as a retry.
                        HostedFallbackCandidateDecision decision = validator(response);
                        HostedRequestDiagnostics.Write(
                            endpointLabel,
                            response == null ? (int?)null : response.StatusCode,
                            decision == HostedFallbackCandidateDecision.Accept
                                ? "builtin-candidate-accepted"
                                : "builtin-candidate-retry");
                        return decision;
                    },
                    directRequest,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                // Only cancellation is handled here; the stage-bearing exception from
                // CreateRaceFailure and argument errors pass out unchanged.
                if (cancellationToken.IsCancellationRequested) throw;
                throw new HostedFallbackUnavailableException("内置网络通道暂时不可用。", HostedFallbackFailureStage.Receive, ex);
            }
        }

        /// <summary>
        /// First batch: cached candidates not yet tried, then the original server, plus the direct
        /// request if one is given, all running at once. If none is accepted and a refresh is
        /// allowed, the refresh runs and only newly seen addresses are raced, without the direct
        /// request. If nothing is accepted, one exception summarising the recorded failures is
        /// thrown.
        /// </summary>
        internal static async Task<HostedFallbackResponse> ExecuteValidatedGetRaceAsync(
            IList<string> initialCandidates,
            Func<CancellationToken, Task<IList<string>>> refreshCandidates,
            string originalServer,
            HostedFallbackCandidateSession session,
            Func<string, int, CancellationToken, Task<HostedFallbackResponse>> requestCandidate,
            Func<HostedFallbackResponse, HostedFallbackCandidateDecision> validator,
            Func<CancellationToken, Task<HostedFallbackResponse>> requestDirect,
            CancellationToken cancellationToken)
        {
            if (requestCandidate == null) throw new ArgumentNullException("requestCandidate");
            if (validator == null) throw new ArgumentNullException("validator");
            if (session == null) throw new ArgumentNullException("session");
            if (string.IsNullOrWhiteSpace(originalServer))
            {
                throw new ArgumentException("原始服务器不能为空。", "originalServer");
            }
            // Case-insensitive and shared by both batches, so an address raced in the first batch
            // is not raced again after the refresh.
            HashSet<string> tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: initial ["a", "A", " b ", "origin"] with originalServer "origin" gives
            // ["a", "b"] (duplicate by case dropped, blanks trimmed, origin skipped), and the next
            // line appends "origin" so it races as the last entry.
            IList<string> initial = CandidateDelta(initialCandidates, tried, originalServer);
            if (tried.Add(originalServer)) initial.Add(originalServer);
            List<Exception> failures = new List<Exception>();
            HostedFallbackResponse accepted = await RaceValidatedBatchAsync(
                initial, requestCandidate, requestDirect, validator, session,
                failures, cancellationToken).ConfigureAwait(false);
            if (accepted != null) return accepted;

            // Refresh is skipped when no refresh function exists or the session no longer allows
            // it.
            if (refreshCandidates != null && session.CanAttemptRefresh)
            {
                IList<string> refreshed = null;
                try
                {
                    using (CancellationTokenSource refreshCancellation = session.CreateRefreshCancellationSource(cancellationToken))
                    {
                        refreshed = await refreshCandidates(refreshCancellation.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // An internal refresh timeout is recorded as a Connect failure. In either
                    // failure case refreshed stays null, CandidateDelta returns an empty list and
                    // the second batch returns null at once.
                    if (cancellationToken.IsCancellationRequested) throw;
                    failures.Add(new HostedFallbackUnavailableException(
                        "内置网络通道候选地址暂时不可用。",
                        HostedFallbackFailureStage.Connect));
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                }
                // The direct request is passed as null here, so it runs only in the first batch.
                accepted = await RaceValidatedBatchAsync(
                    CandidateDelta(refreshed, tried, originalServer), requestCandidate,
                    null, validator, session, failures, cancellationToken).ConfigureAwait(false);
                if (accepted != null) return accepted;
            }
            throw CreateRaceFailure(failures);
        }

        /// <summary>
        /// Starts every attempt at once, each with its own linked cancellation source, and takes
        /// results as they complete. The first accepted response wins and is tagged with its
        /// candidate or direct flag; the rest are cancelled, given up to 1 s to settle, and every
        /// source is disposed. Rejected or failed results append to failures. Returns null when
        /// nothing is accepted or there were no attempts.
        /// </summary>
        private static async Task<HostedFallbackResponse> RaceValidatedBatchAsync(
            IList<string> candidates,
            Func<string, int, CancellationToken, Task<HostedFallbackResponse>> requestCandidate,
            Func<CancellationToken, Task<HostedFallbackResponse>> requestDirect,
            Func<HostedFallbackResponse, HostedFallbackCandidateDecision> validator,
            HostedFallbackCandidateSession session,
            IList<Exception> failures,
            CancellationToken cancellationToken)
        {
            List<ConcurrentValidatedAttempt> attempts = new List<ConcurrentValidatedAttempt>();
            if (candidates != null)
            {
                foreach (string candidate in candidates)
                {
                    // Each pool candidate's deadline is min(session remaining, 8025) ms, at least
                    // 1 ms; see CreateRaceAttemptCancellation.
                    CancellationTokenSource source = CreateRaceAttemptCancellation(
                        session, cancellationToken, ConcurrentReadAttemptMilliseconds);
                    string captured = candidate;
                    attempts.Add(new ConcurrentValidatedAttempt(
                        source, captured, false,
                        ValidateRaceAttemptAsync(
                            () => requestCandidate(captured, ConcurrentReadAttemptMilliseconds, source.Token),
                            validator,
                            source.Token,
                            cancellationToken)));
                }
            }
            if (requestDirect != null)
            {
                CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The direct request gets no IPC grace: its deadline is min(20000, remaining) ms,
                // at least 1. With 5000 ms remaining it gets 5000 ms; with 0 or less it gets 1 ms.
                source.CancelAfter(Math.Max(1, Math.Min(20000, session.RemainingTotalMilliseconds)));
                attempts.Add(new ConcurrentValidatedAttempt(
                    source, null, true,
                    ValidateRaceAttemptAsync(() => requestDirect(source.Token), validator, source.Token, cancellationToken)));
            }
            // No candidates and no direct request means nothing to wait for; failures stay as they
            // were.
            if (attempts.Count == 0)
            {
                return null;
            }
            List<ConcurrentValidatedAttempt> pending = new List<ConcurrentValidatedAttempt>(attempts);
            try
            {
                while (pending.Count > 0)
                {
                    // Checked on every pass, so caller cancellation between completions ends the
                    // race through the catch block below.
                    cancellationToken.ThrowIfCancellationRequested();
                    Task<ValidatedCandidateAttempt> completedTask = await Task.WhenAny(
                        pending.Select(item => item.Task)).ConfigureAwait(false);
                    // The attempt is found by task reference because WhenAny returns only the
                    // task.
                    ConcurrentValidatedAttempt completed = pending.First(item => object.ReferenceEquals(item.Task, completedTask));
                    pending.Remove(completed);
                    // ValidateRaceAttemptAsync turns every outcome except caller cancellation into
                    // a result, so this await throws only when the caller cancelled.
                    ValidatedCandidateAttempt result = await completed.Task.ConfigureAwait(false);
                    if (result.Response != null)
                    {
                        // SelectedCandidate stays null for the direct winner;
                        // RequestSelectedBuiltinRouteAsync later rejects a route with
                        // SelectedDirect set or a blank candidate.
                        result.Response.SelectedCandidate = completed.Candidate;
                        result.Response.SelectedDirect = completed.IsDirect;
                        // Losers are cancelled before settling so SettleRaceAttemptsAsync usually
                        // finishes well inside its 1 s wait.
                        foreach (ConcurrentValidatedAttempt remaining in pending) remaining.Cancel();
                        await SettleRaceAttemptsAsync(pending).ConfigureAwait(false);
                        DisposeRaceAttempts(attempts);
                        return result.Response;
                    }
                    if (result.Failure != null) failures.Add(result.Failure);
                }
                DisposeRaceAttempts(attempts);
                return null;
            }
            catch
            {
                // Reached on caller cancellation: every pending attempt is cancelled and settled
                // and all sources disposed before the exception propagates.
                foreach (ConcurrentValidatedAttempt attempt in pending) attempt.Cancel();
                await SettleRaceAttemptsAsync(pending).ConfigureAwait(false);
                DisposeRaceAttempts(attempts);
                throw;
            }
        }

        /// <summary>
        /// Example: with 3000 ms of session time left the deadline is 3000 ms; with 20000 ms left
        /// it is 8000 + 25 = 8025 ms; zero or negative remaining time gives 1 ms.
        /// </summary>
        private static CancellationTokenSource CreateRaceAttemptCancellation(
            HostedFallbackCandidateSession session,
            CancellationToken cancellationToken,
            int attemptTimeoutMilliseconds)
        {
            CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            source.CancelAfter(Math.Max(1, Math.Min(
                session.RemainingTotalMilliseconds,
                attemptTimeoutMilliseconds + ExactAttemptIpcGraceMilliseconds)));
            return source;
        }

        /// <summary>
        /// Runs one race attempt and folds its outcome into a ValidatedCandidateAttempt, so the
        /// task faults only when the caller's own token was cancelled.
        /// </summary>
        private static async Task<ValidatedCandidateAttempt> ValidateRaceAttemptAsync(
            Func<Task<HostedFallbackResponse>> request,
            Func<HostedFallbackResponse, HostedFallbackCandidateDecision> validator,
            CancellationToken attemptCancellation,
            CancellationToken callerCancellation)
        {
            try
            {
                HostedFallbackResponse response = await request().ConfigureAwait(false);
                // A response that arrives after the attempt's own deadline, or after a winner
                // cancelled it, is thrown away and treated as a timeout.
                attemptCancellation.ThrowIfCancellationRequested();
                // A null response or any decision other than Accept counts as an InvalidResponse
                // failure.
                if (response != null && validator(response) == HostedFallbackCandidateDecision.Accept)
                {
                    return ValidatedCandidateAttempt.Accepted(response);
                }
                return ValidatedCandidateAttempt.Failed(new HostedFallbackUnavailableException(
                    "托管读取线路返回了无效数据。",
                    HostedFallbackFailureStage.InvalidResponse));
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation escapes; an attempt-level timeout or a cancellation by the
                // winner becomes a Receive-stage failure.
                if (callerCancellation.IsCancellationRequested) throw;
                return ValidatedCandidateAttempt.Failed(new HostedFallbackUnavailableException(
                    "托管读取线路响应超时。",
                    HostedFallbackFailureStage.Receive));
            }
            catch (Exception ex)
            {
                // Exceptions from the request or the validator are kept as the attempt's failure
                // instead of faulting the task.
                return ValidatedCandidateAttempt.Failed(ex);
            }
        }

        /// <summary>
        /// Waits up to RaceCleanupMilliseconds for all given attempts. If they finish, their
        /// outcome is awaited and any exception swallowed; otherwise a continuation is attached so
        /// a later fault is observed.
        /// </summary>
        private static async Task SettleRaceAttemptsAsync(IEnumerable<ConcurrentValidatedAttempt> attempts)
        {
            Task<ValidatedCandidateAttempt>[] tasks = attempts.Select(item => item.Task).ToArray();
            if (tasks.Length == 0) return;
            Task<ValidatedCandidateAttempt[]> all = Task.WhenAll(tasks);
            if (await Task.WhenAny(all, Task.Delay(RaceCleanupMilliseconds)).ConfigureAwait(false) == all)
            {
                try { await all.ConfigureAwait(false); } catch { }
                return;
            }
            ObserveFaults(all);
        }

        /// <summary>
        /// Reading Exception on a faulted task marks it observed, which keeps it from being
        /// reported as an unobserved task exception; the continuation runs only when the task
        /// faults.
        /// </summary>
        private static void ObserveFaults(Task task)
        {
            task.ContinueWith(
                completed => GC.KeepAlive(completed.Exception),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private static void DisposeRaceAttempts(IEnumerable<ConcurrentValidatedAttempt> attempts)
        {
            // Applies to every attempt of the batch, the winner and any still running alike.
            foreach (ConcurrentValidatedAttempt attempt in attempts) attempt.DisposeWhenSettled();
        }

        /// <summary>
        /// Maps every recorded failure to a stage, counting non-stage exceptions as Unknown, and
        /// reports the highest-priority stage with its standard message. Example: [Receive,
        /// Connect, an IOException] gives {Receive, Connect, Unknown}, so Receive is reported. The
        /// original exceptions are not attached as inner exceptions.
        /// </summary>
        private static HostedFallbackUnavailableException CreateRaceFailure(IEnumerable<Exception> failures)
        {
            HashSet<HostedFallbackFailureStage> stages = new HashSet<HostedFallbackFailureStage>();
            foreach (Exception failure in failures ?? Enumerable.Empty<Exception>())
            {
                HostedFallbackUnavailableException typed = failure as HostedFallbackUnavailableException;
                stages.Add(typed == null ? HostedFallbackFailureStage.Unknown : typed.Stage);
            }
            // InvalidResponse ranks first, so a server that answered with data the validator
            // refused outranks any transport error.
            HostedFallbackFailureStage[] priority = new[]
            {
                HostedFallbackFailureStage.InvalidResponse,
                HostedFallbackFailureStage.Tls,
                HostedFallbackFailureStage.Receive,
                HostedFallbackFailureStage.Send,
                HostedFallbackFailureStage.Connect,
                HostedFallbackFailureStage.CoreStartup,
                HostedFallbackFailureStage.Unknown
            };
            foreach (HostedFallbackFailureStage stage in priority)
            {
                if (stages.Contains(stage))
                {
                    return new HostedFallbackUnavailableException(FailureMessage(stage), stage);
                }
            }
            // Reached only with an empty failure list, for example when no attempt ran at all.
            return new HostedFallbackUnavailableException(
                "托管读取线路没有返回有效数据。",
                HostedFallbackFailureStage.InvalidResponse);
        }

        /// <summary>
        /// Sends a bodyless GET to exactly one candidate, with exactCandidates true and the given
        /// per-attempt timeout, using the same core-limit rule as RequestAsync.
        /// </summary>
        private async Task<HostedFallbackResponse> RequestExactCandidateAsync(
            CoreClient core,
            Uri uri,
            IDictionary<string, string> headers,
            string candidate,
            CancellationToken cancellationToken,
            int maximumResponseBytes,
            int attemptTimeoutMilliseconds)
        {
            if (core == null) throw new ArgumentNullException("core");
            int responseLimit = maximumResponseBytes > DefaultMaximumResponseBytes
                ? CoreLargeMaximumResponseBytes
                : DefaultMaximumResponseBytes;
            return ParseResponse(JsonHelper.StringValue(await core.HostedFallbackRequestAsync(
                uri.AbsoluteUri,
                System.Net.Http.HttpMethod.Get.Method,
                SanitizeHeaders(headers),
                new byte[0],
                new[] { candidate },
                cancellationToken,
                responseLimit,
                exactCandidates: true,
                attemptTimeoutMilliseconds: attemptTimeoutMilliseconds,
                singleRoute: false).ConfigureAwait(false)), maximumResponseBytes);
        }

        /// <summary>
        /// Replays a POST over the pool candidate that won an earlier validated GET, passing it as
        /// the only candidate with singleRoute true. Unlike RequestAsync, any cancellation is
        /// rethrown as is, and core startup failures here become Unknown-stage errors.
        /// </summary>
        internal async Task<HostedFallbackResponse> RequestSelectedBuiltinRouteAsync(
            Uri uri,
            System.Net.Http.HttpMethod method,
            IDictionary<string, string> headers,
            byte[] body,
            HostedFallbackResponse selectedRoute,
            CancellationToken cancellationToken,
            int maximumResponseBytes = DefaultMaximumResponseBytes)
        {
            ThrowIfDisposed();
            ValidateRequest(uri, method, body, maximumResponseBytes);
            // GET requests are rejected here even though ValidateRequest accepts them.
            if (method != System.Net.Http.HttpMethod.Post)
            {
                throw new ArgumentException("获胜线路写入只允许 POST。", "method");
            }
            // Requires the route to carry a pool candidate as set by RaceValidatedBatchAsync; a
            // direct winner or a missing candidate is refused.
            if (selectedRoute == null
                || selectedRoute.SelectedDirect
                || string.IsNullOrWhiteSpace(selectedRoute.SelectedCandidate))
            {
                throw new ArgumentException("获胜的内置线路无效。", "selectedRoute");
            }
            try
            {
                CoreClient core = await EnsureCoreAsync(cancellationToken).ConfigureAwait(false);
                int responseLimit = maximumResponseBytes > DefaultMaximumResponseBytes
                    ? CoreLargeMaximumResponseBytes
                    : DefaultMaximumResponseBytes;
                return ParseResponse(JsonHelper.StringValue(await core.HostedFallbackRequestAsync(
                    uri.AbsoluteUri,
                    method.Method.ToUpperInvariant(),
                    SanitizeHeaders(headers),
                    body,
                    serverCandidates: new[] { selectedRoute.SelectedCandidate },
                    cancellationToken: cancellationToken,
                    maximumResponseBytes: responseLimit,
                    exactCandidates: false,
                    attemptTimeoutMilliseconds: 0,
                    singleRoute: true).ConfigureAwait(false)), maximumResponseBytes);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (HostedFallbackUnavailableException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new HostedFallbackUnavailableException(
                    "获胜的内置网络通道暂时不可用。",
                    HostedFallbackFailureStage.Unknown,
                    ex);
            }
        }

        /// <summary>
        /// Adapter for request functions that take no attempt timeout: it creates a fresh session
        /// and drops the timeout argument before calling the full plan.
        /// </summary>
        internal static Task<HostedFallbackResponse> ExecuteValidatedGetPlanAsync(
            IList<string> initialCandidates,
            Func<CancellationToken, Task<IList<string>>> refreshCandidates,
            string originalServer,
            Func<string, CancellationToken, Task<HostedFallbackResponse>> requestCandidate,
            Func<HostedFallbackResponse, HostedFallbackCandidateDecision> validator,
            CancellationToken cancellationToken)
        {
            if (requestCandidate == null) throw new ArgumentNullException("requestCandidate");
            return ExecuteValidatedGetPlanAsync(
                initialCandidates,
                refreshCandidates,
                originalServer,
                new HostedFallbackCandidateSession(),
                (candidate, ignored, token) => requestCandidate(candidate, token),
                validator,
                cancellationToken);
        }

        /// <summary>
        /// Runs candidates one at a time rather than concurrently: first the cached delta, then, if
        /// allowed, a refresh and its new addresses, then the original server last. The session can
        /// stop each loop early and supplies every attempt's timeout. The first accepted response
        /// returns; otherwise the last failure is thrown, kept as is when it carries a stage.
        /// </summary>
        internal static async Task<HostedFallbackResponse> ExecuteValidatedGetPlanAsync(
            IList<string> initialCandidates,
            Func<CancellationToken, Task<IList<string>>> refreshCandidates,
            string originalServer,
            HostedFallbackCandidateSession session,
            Func<string, int, CancellationToken, Task<HostedFallbackResponse>> requestCandidate,
            Func<HostedFallbackResponse, HostedFallbackCandidateDecision> validator,
            CancellationToken cancellationToken)
        {
            if (requestCandidate == null) throw new ArgumentNullException("requestCandidate");
            if (validator == null) throw new ArgumentNullException("validator");
            if (string.IsNullOrWhiteSpace(originalServer))
            {
                throw new ArgumentException("原始服务器不能为空。", "originalServer");
            }
            if (session == null) throw new ArgumentNullException("session");
            HashSet<string> tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Exception lastFailure = null;
            // CandidateDelta never adds the original server, so tried cannot hold it until the
            // origin step below.
            IList<string> initial = CandidateDelta(initialCandidates, tried, originalServer);
            for (int index = 0; index < initial.Count; index++)
            {
                // The flag tells the session whether a refresh may still follow these pool
                // attempts.
                if (!session.CanAttemptPoolCandidate(
                    refreshCandidates != null && session.IsRefreshAvailable))
                {
                    break;
                }
                ValidatedCandidateAttempt attempt = await TryValidatedCandidateAsync(
                    initial[index],
                    session.AllocateExactAttemptTimeout(
                        initial.Count - index + 1,
                        refreshCandidates != null),
                    session,
                    requestCandidate,
                    validator,
                    cancellationToken).ConfigureAwait(false);
                if (attempt.Response != null) return attempt.Response;
                // The ?? keeps the previous failure when an attempt returns no exception.
                lastFailure = attempt.Failure ?? lastFailure;
            }

            // When the session forbids the refresh, refreshed stays null, the delta is empty and
            // the loop does nothing.
            if (refreshCandidates != null)
            {
                IList<string> refreshed = null;
                if (session.CanAttemptRefresh)
                {
                    try
                    {
                        using (CancellationTokenSource refreshCancellation = session.CreateRefreshCancellationSource(cancellationToken))
                        {
                            refreshed = await refreshCandidates(refreshCancellation.Token).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        if (cancellationToken.IsCancellationRequested) throw;
                        lastFailure = new HostedFallbackUnavailableException(
                            "内置网络通道候选地址暂时不可用。",
                            HostedFallbackFailureStage.Connect);
                    }
                    catch (Exception ex)
                    {
                        lastFailure = ex;
                    }
                }
                IList<string> delta = CandidateDelta(refreshed, tried, originalServer);
                for (int index = 0; index < delta.Count; index++)
                {
                    // False because no further refresh can follow at this point.
                    if (!session.CanAttemptPoolCandidate(false))
                    {
                        break;
                    }
                    ValidatedCandidateAttempt attempt = await TryValidatedCandidateAsync(
                        delta[index],
                        session.AllocateExactAttemptTimeout(delta.Count - index + 1, false),
                        session,
                        requestCandidate,
                        validator,
                        cancellationToken).ConfigureAwait(false);
                    if (attempt.Response != null) return attempt.Response;
                    lastFailure = attempt.Failure ?? lastFailure;
                }
            }

            // The session decides whether the origin may still be tried; tried.Add only records
            // it.
            if (session.CanAttemptOrigin && tried.Add(originalServer))
            {
                ValidatedCandidateAttempt attempt = await TryValidatedCandidateAsync(
                    originalServer,
                    session.AllocateExactAttemptTimeout(1, false),
                    session,
                    requestCandidate,
                    validator,
                    cancellationToken).ConfigureAwait(false);
                if (attempt.Response != null) return attempt.Response;
                lastFailure = attempt.Failure ?? lastFailure;
            }
            // When no attempt ran (lastFailure null), the result is an InvalidResponse exception
            // with no inner exception.
            HostedFallbackUnavailableException typed = lastFailure as HostedFallbackUnavailableException;
            if (typed != null) throw typed;
            throw new HostedFallbackUnavailableException(
                "内置网络通道没有返回有效数据。",
                HostedFallbackFailureStage.InvalidResponse,
                lastFailure);
        }

        /// <summary>
        /// Runs one candidate under a session-made attempt deadline, then validates the response.
        /// Timeouts become Receive failures and other request exceptions become the attempt's
        /// failure. The validator runs outside the try, so an exception it throws propagates to the
        /// caller.
        /// </summary>
        private static async Task<ValidatedCandidateAttempt> TryValidatedCandidateAsync(
            string candidate,
            int attemptTimeoutMilliseconds,
            HostedFallbackCandidateSession session,
            Func<string, int, CancellationToken, Task<HostedFallbackResponse>> requestCandidate,
            Func<HostedFallbackResponse, HostedFallbackCandidateDecision> validator,
            CancellationToken cancellationToken)
        {
            // Stops before starting a request when the caller has already cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            HostedFallbackResponse response;
            using (CancellationTokenSource attemptCancellation = session.CreateAttemptCancellationSource(
                cancellationToken, attemptTimeoutMilliseconds))
            {
                try
                {
                    response = await requestCandidate(
                        candidate,
                        attemptTimeoutMilliseconds,
                        attemptCancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    if (cancellationToken.IsCancellationRequested) throw;
                    return ValidatedCandidateAttempt.Failed(new HostedFallbackUnavailableException(
                        "内置网络通道暂时不可用。",
                        HostedFallbackFailureStage.Receive));
                }
                catch (Exception ex)
                {
                    return ValidatedCandidateAttempt.Failed(ex);
                }
            }
            if (response != null && validator(response) == HostedFallbackCandidateDecision.Accept)
            {
                return ValidatedCandidateAttempt.Accepted(response);
            }
            return ValidatedCandidateAttempt.Failed(new HostedFallbackUnavailableException(
                "内置网络通道返回了无效数据。",
                HostedFallbackFailureStage.InvalidResponse));
        }

        /// <summary>
        /// Trims each entry and drops blanks, the original server and addresses already in tried,
        /// case-insensitively. Kept entries are added to tried as a side effect, so later calls
        /// skip them. A null list gives a new empty list, which the caller may append to.
        /// </summary>
        private static IList<string> CandidateDelta(
            IEnumerable<string> candidates,
            ISet<string> tried,
            string originalServer)
        {
            List<string> result = new List<string>();
            if (candidates == null) return result;
            foreach (string candidate in candidates)
            {
                string normalized = (candidate ?? string.Empty).Trim();
                if (normalized.Length == 0
                    || string.Equals(normalized, originalServer, StringComparison.OrdinalIgnoreCase)
                    || !tried.Add(normalized)) continue;
                result.Add(normalized);
            }
            return result;
        }

        /// <summary>
        /// Double-checked startup: a connected core is returned without taking the gate. Under the
        /// gate the check repeats, a disconnected core is disposed and cleared, and a new client is
        /// started. A failed start disposes the new client and leaves _core null, so the next call
        /// tries again.
        /// </summary>
        private async Task<CoreClient> EnsureCoreAsync(
            CancellationToken cancellationToken,
            int startupWriteTimeoutMilliseconds = 0)
        {
            CoreClient existing = _core;
            if (existing != null && existing.IsConnected)
            {
                return existing;
            }
            // Waiting for the gate honours the token, so a caller can give up while another
            // startup is in progress.
            await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked under the gate so no core is started once Dispose has run.
                ThrowIfDisposed();
                existing = _core;
                if (existing != null && existing.IsConnected)
                {
                    return existing;
                }
                if (existing != null)
                {
                    try { existing.Dispose(); } catch { }
                    _core = null;
                }
                string corePath = CoreExecutablePath;
                string stateDirectory = System.IO.Path.Combine(BrandConfig.DataDirectory, "control-plane-core");
                CoreClient created = new CoreClient();
                try
                {
                    await created.StartAsync(
                        corePath,
                        stateDirectory,
                        configVersion: 1,
                        elevated: false,
                        cancellationToken: cancellationToken,
                        startupWriteTimeoutMilliseconds: startupWriteTimeoutMilliseconds).ConfigureAwait(false);
                    // Published only after StartAsync succeeds, so fast-path readers never see a
                    // half-started client.
                    _core = created;
                    return created;
                }
                catch
                {
                    try { created.Dispose(); } catch { }
                    throw;
                }
            }
            finally
            {
                _startGate.Release();
            }
        }

        /// <summary>
        /// The proxy core beside the program, for this process's bitness; the main window's
        /// connection starts the same executable.
        /// </summary>
        internal static string CoreExecutablePath
        {
            // In a 64-bit process this resolves to Runtime\x64 under the base directory, otherwise
            // to Runtime\x86.
            get
            {
                return System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Runtime",
                    Environment.Is64BitProcess ? "x64" : "x86",
                    "FlClashCore.exe");
            }
        }

        /// <summary>
        /// Decodes one core frame. It requires an "ok" field; ok false becomes a stage-bearing
        /// error from "error_stage". Otherwise it needs a status of 100 to 599, checks the base64
        /// body against the limit before and after decoding, and copies list-valued headers. Any
        /// other exception becomes InvalidResponse.
        /// </summary>
        private static HostedFallbackResponse ParseResponse(string json, int maximumResponseBytes)
        {
            try
            {
                IDictionary<string, object> map = JsonHelper.ObjectMap(
                    JsonHelper.DeserializeCoreFrame(json));
                object value;
                if (map == null || !map.TryGetValue("ok", out value))
                {
                    throw new FormatException();
                }
                if (!JsonHelper.BoolValue(value))
                {
                    object stageValue;
                    HostedFallbackFailureStage stage = map.TryGetValue("error_stage", out stageValue)
                        ? ParseFailureStage(JsonHelper.StringValue(stageValue))
                        : HostedFallbackFailureStage.Unknown;
                    throw new HostedFallbackUnavailableException(FailureMessage(stage), stage);
                }
                // A missing status_code reads as 0 and fails the range check below.
                int statusCode = map.TryGetValue("status_code", out value) ? JsonHelper.IntValue(value) : 0;
                if (statusCode < 100 || statusCode > 599)
                {
                    throw new FormatException();
                }
                string bodyValue = map.TryGetValue("body", out value) ? JsonHelper.StringValue(value) : string.Empty;
                // Rejects oversized bodies before decoding: base64 of n bytes takes 4*ceil(n/3)
                // characters, plus 4 of slack. For the 2 MiB limit: (2097152 + 2) / 3 = 699051,
                // times 4 is 2796204, plus 4 gives 2796208 characters.
                if (bodyValue.Length > ((maximumResponseBytes + 2) / 3) * 4 + 4)
                {
                    throw new FormatException();
                }
                byte[] body = Convert.FromBase64String(bodyValue);
                // The exact check after decoding: a 2097153-byte body encodes to 2796204
                // characters, passes the length check above, and is rejected here.
                if (body.Length > maximumResponseBytes)
                {
                    throw new FormatException();
                }
                HostedFallbackResponse response = new HostedFallbackResponse
                {
                    StatusCode = statusCode,
                    Body = body
                };
                IDictionary<string, object> headerMap = map.TryGetValue("headers", out value)
                    ? JsonHelper.ObjectMap(value)
                    : null;
                if (headerMap != null)
                {
                    // Header entries whose value is not a list are skipped; each element is
                    // converted with StringValue.
                    foreach (KeyValuePair<string, object> entry in headerMap)
                    {
                        System.Collections.IList values = JsonHelper.ObjectList(entry.Value);
                        if (values != null)
                        {
                            response.Headers[entry.Key] = values.Cast<object>()
                                .Select(JsonHelper.StringValue)
                                .ToList();
                        }
                    }
                }
                return response;
            }
            catch (HostedFallbackUnavailableException)
            {
                // Keeps the stage parsed from the core's error frame instead of reclassifying it
                // as InvalidResponse.
                throw;
            }
            catch (Exception ex)
            {
                throw new HostedFallbackUnavailableException(
                    "内置网络通道返回了无效数据。",
                    HostedFallbackFailureStage.InvalidResponse,
                    ex);
            }
        }

        private static HostedFallbackFailureStage ParseFailureStage(string value)
        {
            // Case and surrounding space are ignored; "response" and "invalid_response" both map
            // to InvalidResponse, and null or unrecognised text maps to Unknown.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "core_startup": return HostedFallbackFailureStage.CoreStartup;
                case "connect": return HostedFallbackFailureStage.Connect;
                case "tls": return HostedFallbackFailureStage.Tls;
                case "send": return HostedFallbackFailureStage.Send;
                case "receive": return HostedFallbackFailureStage.Receive;
                case "response":
                case "invalid_response": return HostedFallbackFailureStage.InvalidResponse;
                default: return HostedFallbackFailureStage.Unknown;
            }
        }

        internal static HostedFallbackFailureStage ParseFailureStageForSelfTest(string value)
        {
            return ParseFailureStage(value);
        }

        /// <summary>
        /// Only Tls and InvalidResponse get their own messages; every other stage shares the
        /// general unavailable message.
        /// </summary>
        private static string FailureMessage(HostedFallbackFailureStage stage)
        {
            if (stage == HostedFallbackFailureStage.Tls)
            {
                return "服务端证书验证失败，请联系管理员。";
            }
            if (stage == HostedFallbackFailureStage.InvalidResponse)
            {
                return "内置网络通道返回了无效数据。";
            }
            return "内置网络通道暂时不可用。";
        }

        /// <summary>
        /// Drops headers with a blank name, a name containing CR, LF or a colon, or a value
        /// containing CR or LF. Names are trimmed and compared case-insensitively, so names
        /// differing only in case or surrounding space collapse and the last one wins. A null value
        /// becomes empty; null input gives an empty dictionary.
        /// </summary>
        private static IDictionary<string, string> SanitizeHeaders(IDictionary<string, string> headers)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (headers == null)
            {
                return result;
            }
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (string.IsNullOrWhiteSpace(header.Key)
                    || header.Key.IndexOfAny(new[] { '\r', '\n', ':' }) >= 0
                    || (header.Value ?? string.Empty).IndexOfAny(new[] { '\r', '\n' }) >= 0)
                {
                    continue;
                }
                result[header.Key.Trim()] = header.Value ?? string.Empty;
            }
            return result;
        }

        private static void ValidateRequest(
            Uri uri,
            System.Net.Http.HttpMethod method,
            byte[] body,
            int maximumResponseBytes)
        {
            // The port must be exactly 443, explicit or implied by https; user info and a fragment
            // are both refused.
            if (uri == null
                || !uri.IsAbsoluteUri
                || uri.Scheme != Uri.UriSchemeHttps
                || string.IsNullOrWhiteSpace(uri.Host)
                || uri.Port != 443
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new ArgumentException("内置网络通道仅接受标准 HTTPS 地址。", "uri");
            }
            if (method != System.Net.Http.HttpMethod.Get && method != System.Net.Http.HttpMethod.Post)
            {
                throw new ArgumentException("内置网络通道仅接受 GET 或 POST 请求。", "method");
            }
            if (body != null && body.Length > MaximumRequestBytes)
            {
                throw new ArgumentException("请求内容过大。", "body");
            }
            // A null body is accepted for GET; only a non-empty body is refused.
            if (method == System.Net.Http.HttpMethod.Get && body != null && body.Length != 0)
            {
                throw new ArgumentException("GET 请求不能携带正文。", "body");
            }
            // Exactly the two constants are accepted; see the field comments.
            if (maximumResponseBytes != DefaultMaximumResponseBytes
                && maximumResponseBytes != SubscriptionMaximumResponseBytes)
            {
                throw new ArgumentOutOfRangeException("maximumResponseBytes");
            }
        }

        /// <summary>
        /// Builds a serialized success frame with a zero-filled body of the given size and returns
        /// true when ParseResponse rejects it under the given limit.
        /// </summary>
        internal static bool RejectsResponseOverLimitForSelfTest(int bodyBytes, int maximumResponseBytes)
        {
            byte[] body = new byte[Math.Max(0, bodyBytes)];
            string payload = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "ok", true },
                { "status_code", 200 },
                { "headers", new Dictionary<string, object>() },
                { "body", Convert.ToBase64String(body) }
            });
            try
            {
                ParseResponse(payload, maximumResponseBytes);
                return false;
            }
            catch (HostedFallbackUnavailableException)
            {
                return true;
            }
        }

        /// <summary>
        /// Same check with a hand-built JSON frame; returns true only when parsing succeeds and the
        /// decoded length matches the input size.
        /// </summary>
        internal static bool AcceptsLargeResponseForSelfTest(int bodyBytes, int maximumResponseBytes)
        {
            byte[] body = new byte[Math.Max(0, bodyBytes)];
            string payload = "{\"ok\":true,\"status_code\":200,\"headers\":{},\"body\":\""
                + Convert.ToBase64String(body) + "\"}";
            try
            {
                return ParseResponse(payload, maximumResponseBytes).Body.Length == body.Length;
            }
            catch (HostedFallbackUnavailableException)
            {
                return false;
            }
        }

        private void ThrowIfDisposed()
        {
            // Volatile read so a flag set by Dispose on another thread is seen here.
            if (System.Threading.Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException("HostedFallbackService");
            }
        }

        /// <summary>
        /// Only the first call does work. It waits on the gate synchronously, so an in-progress
        /// startup finishes first, then the shared core is disposed and cleared. Later
        /// EnsureCoreAsync calls stop at their ThrowIfDisposed under the gate.
        /// </summary>
        public void Dispose()
        {
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            _startGate.Wait();
            try
            {
                CoreClient core = _core;
                _core = null;
                if (core != null)
                {
                    try { core.Dispose(); }
                    catch { }
                }
            }
            finally
            {
                _startGate.Release();
            }
        }
    }
}
