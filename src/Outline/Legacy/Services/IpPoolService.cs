/*
 * Keeps a signed manifest that maps server names to IP candidates. It fetches the manifest over
 * HTTP, checks its Ed25519 signature with BouncyCastle, and caches the raw envelope as a JSON
 * file. Every read goes through LoadCached, which checks the file's signature again. When no
 * usable cache exists, LoadManifestAsync takes _refreshGate and fetches through
 * RefreshManifestCoreAsync. Otherwise it returns the cache and may start a throttled background
 * refresh. _refreshGate serializes every fetch and cache write, and _refreshGeneration counts
 * finished refreshes so ForceRefreshManifestAsync can tell whether one happened after a caller's
 * observation. Resolved candidates feed dial lists and YAML subscription rewrites, where each
 * matching proxy becomes per-IP copies inside a hidden fallback group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Outline.Legacy.Models;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Outline.Legacy.Services
{
    public sealed partial class IpPoolService : IDisposable
    {
        /// <summary>
        /// Caps both the downloaded envelope and the cache file at 524288 bytes. Larger input is
        /// rejected before any parsing.
        /// </summary>
        private const int MaximumEnvelopeBytes = 512 * 1024;
        /// <summary>
        /// Upper bound on entries in the payload's nodes map. ParseManifest throws FormatException
        /// above it, so the whole manifest is rejected.
        /// </summary>
        private const int MaximumNodeCount = 1000;
        /// <summary>
        /// Checked against the raw candidate list before dedup or address validation. A node with
        /// 33 entries rejects the whole manifest, even if most of them are duplicates or invalid.
        /// </summary>
        internal const int MaximumCandidatesPerNode = 32;
        /// <summary>
        /// Passed to IpPoolManifest.IsUsable when deciding whether a cached or fetched manifest may
        /// still serve candidates.
        /// </summary>
        private static readonly TimeSpan StaleGrace = TimeSpan.FromHours(6);
        /// <summary>
        /// How far generated_at may lie ahead of the local clock. At 12:00 UTC, a manifest
        /// generated at 12:04 passes HasAcceptableTime, while one generated at 12:06 fails it.
        /// </summary>
        private static readonly TimeSpan MaximumClockSkew = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Probe URL written into every generated fallback group, which the group tests every 60
        /// seconds.
        /// </summary>
        private const string FallbackTestUrl = "https://www.gstatic.com/generate_204";
        /// <summary>
        /// Minimum spacing between background refreshes. RefreshManifestCoreAsync moves
        /// _nextBackgroundRefreshTicks this far ahead at the start of every attempt.
        /// </summary>
        private static readonly TimeSpan CacheRefreshInterval = TimeSpan.FromMinutes(5);
        private readonly HttpClient _http;
        private readonly string _cachePath;
        private Task _backgroundRefresh;
        /// <summary>
        /// UTC ticks before which BeginBackgroundRefresh starts nothing. It is read and written
        /// with Interlocked because readers on different threads race on it.
        /// </summary>
        private long _nextBackgroundRefreshTicks;
        /// <summary>
        /// Incremented after each completed refresh: foreground, background or forced. Callers read
        /// it through RefreshGeneration and pass it back to ForceRefreshManifestAsync as proof of
        /// what they last saw.
        /// </summary>
        private long _refreshGeneration;
        /// <summary>
        /// Counts how many forced-refresh flight bodies actually ran. Self-tests read it to check
        /// that concurrent callers shared one flight.
        /// </summary>
        private int _forcedRefreshFlightCount;
        /// <summary>
        /// 0 while live and 1 after Dispose. The Exchange in Dispose makes disposal run once, and
        /// BeginBackgroundRefresh checks this flag before starting work.
        /// </summary>
        private int _disposed;
        // Serializes network refresh and cache publication. The JSON cache file may be replaced
        // only while holding this gate, but cached reads remain available without waiting.
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Concurrent ForceRefreshManifestAsync calls go through this single-flight wrapper, so
        /// callers waiting at the same time can receive the same ForcedRefreshResult. That result
        /// was built from whichever caller's observed generation started the flight.
        /// </summary>
        private readonly SingleFlightOperation<ForcedRefreshResult> _forcedRefresh =
            new SingleFlightOperation<ForcedRefreshResult>();

        public IpPoolService()
        {
            // This property is process-wide, so it affects every connection in the process made
            // through ServicePointManager, not only this client.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Fetch the manifest directly so disabling the app's own proxy cannot
            // ask the proxy it is supposed to disable for routing advice.
            _http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                         System.Net.DecompressionMethods.Deflate
            }) { Timeout = TimeSpan.FromSeconds(15) };
            // The file holds the raw signed envelope rather than the parsed manifest, so every
            // LoadCached call verifies the signature again.
            _cachePath = System.IO.Path.Combine(BrandConfig.DataDirectory,
                "hosted_ip_pool_manifest.json");
        }

        public async Task<IpPoolManifest> LoadManifestAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Fast path with no wait on the gate: a verified, usable cache is returned at once,
            // and a background refresh starts only if the retry window is open and the gate is
            // free.
            VerifiedManifest cached = LoadCached(DateTime.UtcNow);
            if (cached != null)
            {
                BeginBackgroundRefresh(cached);
                return cached.Manifest;
            }
            // Waiting here honours the caller's token. Cancellation before acquisition throws
            // without touching the gate.
            await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again under the gate because the previous holder may have just written a
                // fresh cache, which spares a second network fetch.
                cached = LoadCached(DateTime.UtcNow);
                if (cached != null) return cached.Manifest;
                IpPoolManifest result = await RefreshManifestCoreAsync(null, cancellationToken)
                    .ConfigureAwait(false);
                // Incremented even when the result is null, because a fetch attempt was completed
                // either way.
                Interlocked.Increment(ref _refreshGeneration);
                return result;
            }
            finally { _refreshGate.Release(); }
        }

        /// <summary>
        /// Never blocks. Wait(0) takes the gate only if it is free, and it is evaluated last so the
        /// gate is never taken when disposal or an unopened retry window would return early. Once
        /// taken, ownership of the gate passes to the background task, which releases it in its
        /// finally block.
        /// </summary>
        private void BeginBackgroundRefresh(VerifiedManifest cached)
        {
            if (Volatile.Read(ref _disposed) != 0 ||
                Interlocked.Read(ref _nextBackgroundRefreshTicks) > DateTime.UtcNow.Ticks ||
                !_refreshGate.Wait(0)) return;
            _backgroundRefresh = RefreshManifestInBackgroundAsync(cached);
        }

        /// <summary>
        /// Runs with no cancellation and swallows every failure, so an error leaves the current
        /// cache untouched. Passing the cache the caller saw lets RefreshManifestCoreAsync keep
        /// that snapshot if it is newer than the download.
        /// </summary>
        private async Task RefreshManifestInBackgroundAsync(VerifiedManifest cached)
        {
            try
            {
                await RefreshManifestCoreAsync(cached, CancellationToken.None)
                    .ConfigureAwait(false);
                Interlocked.Increment(ref _refreshGeneration);
            }
            catch { /* The live snapshot is already verified; never disturb connecting. */ }
            finally { _refreshGate.Release(); }
        }

        /// <summary>
        /// A caller captures this before trying its current candidates, then hands it to
        /// ForceRefreshManifestAsync so only refreshes completed after that moment count.
        /// </summary>
        internal long RefreshGeneration
        {
            get { return Interlocked.Read(ref _refreshGeneration); }
        }

        /// <summary>
        /// Returns a manifest only after the caller's observed generation has been superseded or a
        /// flight for that same generation has finished trying. Each pass runs a shared flight
        /// bounded by refreshTimeoutMilliseconds for both the gate wait and the fetch. If another
        /// refresh already advanced the generation, the flight returns the cache without fetching.
        /// A fetch or gate timeout falls back to the cache too, so the result may be null when no
        /// usable cache exists. Passes repeat until IsForcedRefreshBoundarySatisfied holds or the
        /// caller's token is canceled.
        /// </summary>
        public async Task<IpPoolManifest> ForceRefreshManifestAsync(
            long observedGeneration,
            CancellationToken cancellationToken = default(CancellationToken),
            int refreshTimeoutMilliseconds = 750)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The accepted range is 500 to 15000 ms inclusive. For example, 499 throws before any
            // flight starts.
            if (refreshTimeoutMilliseconds < 500 || refreshTimeoutMilliseconds > 15000)
                throw new ArgumentOutOfRangeException("refreshTimeoutMilliseconds");
            while (true)
            {
                ForcedRefreshResult result;
                try
                {
                    result = await _forcedRefresh.RunAsync(async () =>
                    {
                        // Counts only flight bodies that actually execute. Callers that join an
                        // existing flight do not increment it.
                        Interlocked.Increment(ref _forcedRefreshFlightCount);
                        bool gateHeld = false;
                        // This timeout source is not linked to the caller's token, so inside the
                        // flight the gate wait and the fetch are bounded only by
                        // refreshTimeoutMilliseconds.
                        using (CancellationTokenSource operationTimeout = new CancellationTokenSource())
                        {
                            try
                            {
                                // With the default of 750 ms, this single budget covers both
                                // waiting out a background refresh that holds the gate and the
                                // fetch itself.
                                operationTimeout.CancelAfter(refreshTimeoutMilliseconds);
                                await _refreshGate.WaitAsync(operationTimeout.Token)
                                    .ConfigureAwait(false);
                                gateHeld = true;
                                // Someone finished a refresh after this flight's starter observed
                                // the generation, so the cache is returned without fetching.
                                // Attempted is false and the generation differs from the captured
                                // one, which still satisfies the boundary for that starter.
                                if (Interlocked.Read(ref _refreshGeneration) != observedGeneration)
                                {
                                    VerifiedManifest afterClientRefreshed = LoadCached(DateTime.UtcNow);
                                    return new ForcedRefreshResult(
                                        afterClientRefreshed == null ? null :
                                            afterClientRefreshed.Manifest,
                                        false,
                                        Interlocked.Read(ref _refreshGeneration),
                                        observedGeneration);
                                }
                                IpPoolManifest refreshed;
                                try
                                {
                                    // Passing null means the fetch is compared only with the cache
                                    // file on disk, not with a snapshot this caller had read.
                                    refreshed = await RefreshManifestCoreAsync(null,
                                        operationTimeout.Token).ConfigureAwait(false);
                                }
                                catch (OperationCanceledException)
                                {
                                    // Reached when operationTimeout fires mid-fetch.
                                    // ShouldRethrowManifestCancellation rethrows because this
                                    // token is canceled, and catching it here lets the attempt
                                    // still count and serve the cache.
                                    VerifiedManifest usableCache = LoadCached(DateTime.UtcNow);
                                    refreshed = usableCache == null ? null : usableCache.Manifest;
                                }
                                // Counted as a completed attempt even after a timeout fallback, so
                                // other waiters see the generation move past what they observed.
                                long generation = Interlocked.Increment(ref _refreshGeneration);
                                return new ForcedRefreshResult(refreshed, true, generation,
                                    observedGeneration);
                            }
                            catch (OperationCanceledException)
                            {
                                // Reached mainly when waiting for the gate timed out. The result
                                // is marked Attempted with an unchanged generation, so the
                                // starting caller accepts the cached manifest instead of looping
                                // until its own token ends.
                                VerifiedManifest usable = LoadCached(DateTime.UtcNow);
                                return new ForcedRefreshResult(usable == null ? null : usable.Manifest,
                                    true, Interlocked.Read(ref _refreshGeneration), observedGeneration);
                            }
                            finally
                            {
                                // A WaitAsync that timed out never took the gate, so releasing
                                // without the flag would over-release the semaphore.
                                if (gateHeld) _refreshGate.Release();
                            }
                        }
                    }, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The shared forced-refresh flight may be canceled by its other caller.
                    // Retry unless this caller itself was canceled.
                    if (cancellationToken.IsCancellationRequested) throw;
                    // Starts a new flight for this caller because the shared one ended with a
                    // cancellation this caller did not request.
                    continue;
                }
                // Another forced flight, or any client refresh, may consume this attempt's result
                // before this waiter wakes. In that case restart rather than treating the newer
                // generation as an attempt for the caller's older observed generation.
                if (IsForcedRefreshBoundarySatisfied(result, observedGeneration)) return result.Manifest;
                // The boundary check failed, so another pass starts a new flight unless this
                // caller's token is canceled.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Self-test hook that holds the gate to simulate a refresh in progress. Each success must
        /// be paired with ReleaseRefreshGateForSelfTest, or later refreshes stay blocked and forced
        /// ones time out.
        /// </summary>
        internal bool TryHoldRefreshGateForSelfTest()
        {
            return _refreshGate.Wait(0);
        }

        internal void ReleaseRefreshGateForSelfTest()
        {
            _refreshGate.Release();
        }

        internal int ForcedRefreshFlightCountForSelfTest
        {
            get { return Volatile.Read(ref _forcedRefreshFlightCount); }
        }

        /// <summary>
        /// Example with a caller that observed 5. A result with generation 6 passes, because a
        /// refresh completed after the observation. A result with generation 5, Attempted and
        /// captured 5 passes, because a flight for this exact observation tried. A result with
        /// generation 5 and captured 4 from a non-attempting flight fails, so the caller retries.
        /// </summary>
        private static bool IsForcedRefreshBoundarySatisfied(
            ForcedRefreshResult result,
            long callerObservedGeneration)
        {
            return result.Generation != callerObservedGeneration ||
                (result.Attempted && result.CapturedObservedGeneration == callerObservedGeneration);
        }

        /// <summary>
        /// Wraps the boundary rule with a null manifest so self-tests can probe it through plain
        /// numbers.
        /// </summary>
        internal static bool IsForcedRefreshBoundarySatisfiedForSelfTest(
            bool attempted,
            long resultGeneration,
            long capturedObservedGeneration,
            long callerObservedGeneration)
        {
            return IsForcedRefreshBoundarySatisfied(new ForcedRefreshResult(
                null, attempted, resultGeneration, capturedObservedGeneration),
                callerObservedGeneration);
        }

        /// <summary>
        /// If the forced refresh yields no manifest, the list holds only the normalized original
        /// server, or nothing when that name is invalid.
        /// </summary>
        public async Task<IList<string>> ForceRefreshServerCandidatesAsync(
            string originalServer,
            long observedGeneration,
            IpPoolCarrierGroup localCarrier = IpPoolCarrierGroup.Default,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return ResolveServerCandidates(
                await ForceRefreshManifestAsync(observedGeneration, cancellationToken)
                    .ConfigureAwait(false),
                originalServer, localCarrier);
        }

        /// <summary>
        /// Synchronous and free of network access and the gate. It reads and verifies the cache
        /// file on each call.
        /// </summary>
        internal IList<string> ResolveCachedServerCandidates(
            string originalServer,
            IpPoolCarrierGroup localCarrier = IpPoolCarrierGroup.Default)
        {
            VerifiedManifest cached = LoadCached(DateTime.UtcNow);
            return ResolveServerCandidates(cached == null ? null : cached.Manifest,
                originalServer, localCarrier);
        }

        private async Task<IpPoolManifest> RefreshManifestCoreAsync(VerifiedManifest cached,
            CancellationToken cancellationToken)
        {
            // The caller holds _refreshGate. Each attempt, successful or not, opens the next
            // background retry window.
            Interlocked.Exchange(ref _nextBackgroundRefreshTicks, (DateTime.UtcNow + CacheRefreshInterval).Ticks);
            DateTime now = DateTime.UtcNow;
            VerifiedManifest remote = null;
            try
            {
                // Appends a tick-based cache-busting query parameter. It uses "&" when the
                // configured path already has a query string.
                string separator = WellKnownPath.IndexOf('?') >= 0 ? "&" : "?";
                using (CancellationTokenSource timeout =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get,
                    WellKnownPath + separator + "_=" + now.Ticks.ToString()))
                {
                    // A 15-second deadline linked to the caller's token, alongside
                    // HttpClient.Timeout. Either one ends the fetch with
                    // OperationCanceledException.
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    request.Headers.TryAddWithoutValidation("User-Agent", "Outline-lat-6.1.2-Windows-6.1.2");
                    request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache, no-store, max-age=0");
                    // ResponseHeadersRead leaves the body unread, so ReadBoundedContentAsync can
                    // stop at the size cap instead of buffering an oversized body.
                    using (HttpResponseMessage response = await _http.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        // A non-success status falls through with remote still null, and so does a
                        // declared length over the cap. Redirects count as non-success here
                        // because the handler does not follow them.
                        if (response.IsSuccessStatusCode &&
                            !(response.Content.Headers.ContentLength.HasValue &&
                              response.Content.Headers.ContentLength.Value > MaximumEnvelopeBytes))
                        {
                            byte[] bytes = await ReadBoundedContentAsync(response.Content,
                                MaximumEnvelopeBytes, timeout.Token).ConfigureAwait(false);
                            if (bytes.Length != 0 && bytes.Length <= MaximumEnvelopeBytes)
                            {
                                // VerifyEnvelope throws on any format or signature problem. The
                                // general catch below then leaves remote null, so the cache is
                                // used instead.
                                VerifiedManifest verified = VerifyEnvelope(Encoding.UTF8.GetString(bytes));
                                // An envelope issued too far in the future or already expired is not
                                // published as a live snapshot.
                                if (HasAcceptableTime(verified.Manifest, now) &&
                                    verified.Manifest.IsCurrent(now))
                                    remote = verified;
                            }
                        }
                    }
                }
            }
            // Shutdown or a caller's connection cancellation must not turn into a direct fallback.
            // A real HttpClient timeout remains OperationCanceledException too, so keep this check.
            catch (OperationCanceledException)
            {
                // Only the caller's own token causes a rethrow. Cancellation from this method's
                // 15-second deadline or the HttpClient timeout is treated as a failed fetch.
                if (ShouldRethrowManifestCancellation(cancellationToken)) throw;
                remote = null;
            }
            catch { remote = null; }
            if (remote != null)
            {
                // The clock is read again because the download can take up to 15 seconds.
                // Freshness is rechecked against the new time before anything is published.
                now = DateTime.UtcNow;
                VerifiedManifest currentCache = LoadCached(now);
                // Picks the higher-version snapshot out of the one the caller read earlier and the
                // one now on disk, considering each only if it is still usable.
                VerifiedManifest auxiliaryNewerCache = NewerUsableCache(cached, currentCache, now);
                if (!HasAcceptableTime(remote.Manifest, now) || !remote.Manifest.IsCurrent(now))
                    return auxiliaryNewerCache == null ? null : auxiliaryNewerCache.Manifest;
                // A caller may have read the cache before this just-verified rollout was written. An
                // auxiliary caller must not overwrite or discard that newer rollout.
                if (auxiliaryNewerCache != null && auxiliaryNewerCache.Manifest.Version > remote.Manifest.Version)
                    return auxiliaryNewerCache.Manifest;
                // The raw envelope is written rather than a re-serialized manifest, so the
                // signature still verifies when LoadCached reads it back.
                TryWriteCache(remote.RawEnvelope);
                return remote.Manifest;
            }
            now = DateTime.UtcNow;
            // The fetch failed or returned nothing acceptable, so the newer usable snapshot is
            // served. Null here means no manifest at all.
            VerifiedManifest usable = NewerUsableCache(cached, LoadCached(now), now);
            return usable == null ? null : usable.Manifest;
        }

        internal static async Task<byte[]> ReadBoundedContentAsync(HttpContent content,
            int maximumBytes, CancellationToken cancellationToken)
        {
            if (content == null) throw new ArgumentNullException("content");
            if (maximumBytes <= 0) throw new ArgumentOutOfRangeException("maximumBytes");
            // The declared length is checked first for an early exit. The loop below also counts
            // actual bytes, so a missing or understated Content-Length cannot exceed the cap.
            long? declaredLength = content.Headers.ContentLength;
            if (declaredLength.HasValue && declaredLength.Value > maximumBytes)
                throw new System.IO.InvalidDataException("响应内容过大。");
            using (System.IO.Stream response = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (System.IO.MemoryStream buffer = new System.IO.MemoryStream(
                declaredLength.HasValue ? (int)Math.Min(declaredLength.Value, maximumBytes) : 0))
            {
                byte[] chunk = new byte[16 * 1024];
                while (true)
                {
                    int count = await response.ReadAsync(chunk, 0, chunk.Length,
                        cancellationToken).ConfigureAwait(false);
                    if (count == 0) break;
                    // Checked before writing. With a limit of 524288, 32 full chunks of 16384
                    // bytes fit exactly, and one more byte throws InvalidDataException.
                    if (buffer.Length + count > maximumBytes)
                        throw new System.IO.InvalidDataException("响应内容过大。");
                    buffer.Write(chunk, 0, count);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Drops either input that is no longer usable, then returns the higher version. On a tie
        /// the first argument wins, so the caller's own snapshot is preferred.
        /// </summary>
        private static VerifiedManifest NewerUsableCache(VerifiedManifest first,
            VerifiedManifest second, DateTime now)
        {
            if (first != null && !IsCacheUsableForImmediateCandidateResolution(first.Manifest, now))
                first = null;
            if (second != null && !IsCacheUsableForImmediateCandidateResolution(second.Manifest, now))
                second = null;
            if (first == null) return second;
            if (second == null) return first;
            return first.Manifest.Version >= second.Manifest.Version ? first : second;
        }

        /// <summary>
        /// Only the caller's token decides. Cancellations that come only from internal timeouts
        /// fall back to the cache instead of propagating.
        /// </summary>
        internal static bool ShouldRethrowManifestCancellation(CancellationToken cancellationToken)
        {
            return cancellationToken.IsCancellationRequested;
        }

        public async Task<string> RewriteSubscriptionAsync(string sourceYaml,
            IpPoolCarrierGroup localCarrier = IpPoolCarrierGroup.Default,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Blank input, a missing manifest, an empty node map and any rewrite failure each
            // return the source unchanged. Cancellation from LoadManifestAsync is outside the try,
            // so it still propagates.
            if (string.IsNullOrWhiteSpace(sourceYaml)) return sourceYaml;
            IpPoolManifest manifest = await LoadManifestAsync(cancellationToken).ConfigureAwait(false);
            if (manifest == null || manifest.Nodes.Count == 0) return sourceYaml;
            try { return RewriteSubscription(sourceYaml, manifest, localCarrier); }
            catch { return sourceYaml; /* Fall back to the transparent path on a cache parse failure. */ }
        }

        public async Task<IList<string>> ResolveServerCandidatesAsync(string originalServer,
            IpPoolCarrierGroup localCarrier = IpPoolCarrierGroup.Default,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return ResolveServerCandidates(await LoadManifestAsync(cancellationToken).ConfigureAwait(false),
                originalServer, localCarrier);
        }

        /// <summary>
        /// The key is normalized first. For example, " A.B. " becomes "a.b", and a name longer than
        /// 253 characters or containing whitespace becomes null. Candidate IPs are deduplicated
        /// without regard to case, and blank or null ones are skipped.
        /// </summary>
        public static IList<string> ResolveServerCandidates(IpPoolManifest manifest, string originalServer,
            IpPoolCarrierGroup localCarrier = IpPoolCarrierGroup.Default)
        {
            string key = NormalizeServer(originalServer);
            var result = new List<string>();
            IpPoolNode node;
            if (!string.IsNullOrEmpty(key) && manifest != null && manifest.Nodes.TryGetValue(key, out node) &&
                node != null)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var candidate in OrderCandidates(node.Candidates, localCarrier))
                {
                    if (candidate != null && !string.IsNullOrWhiteSpace(candidate.Ip) && seen.Add(candidate.Ip))
                        result.Add(candidate.Ip);
                }
            }
            // The original SNI-bearing domain is retained behind verified addresses. This is a
            // deterministic domain fallback rather than a best-effort jump back to the hijacked IP.
            if (!string.IsNullOrEmpty(key)) result.Add(key);
            return result;
        }

        public static string RewriteSubscription(string sourceYaml, IpPoolManifest manifest,
            IpPoolCarrierGroup localCarrier = IpPoolCarrierGroup.Default)
        {
            if (manifest == null) return sourceYaml; // no snapshot available: keep this fetch unchanged
            // YamlDotNet's default deserializer, so YAML syntax errors surface as its own
            // exceptions. The async wrapper catches those and keeps the source.
            object rootObject = new DeserializerBuilder().Build().Deserialize<object>(sourceYaml);
            IDictionary<string, object> root = ToStringMap(rootObject);
            if (root == null) throw new System.FormatException("订阅根节点必须是 YAML 对象。");
            // A subscription without proxies needs no exact proxy rewrite; keep it unchanged.
            IList<object> proxies = AsObjectList(Get(root, "proxies"));
            if (proxies == null) return sourceYaml;
            IList<object> groups = AsObjectList(Get(root, "proxy-groups")) ?? new List<object>();

            // Holds every proxy and group name currently in use, with exact-case comparison.
            // UniqueInternalName adds to this set to claim each generated name.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in proxies.Concat(groups))
            {
                var map = item as IDictionary<string, object>;
                var name = map == null ? string.Empty : Text(Get(map, "name"));
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }

            var newProxies = new List<object>();
            var fallbackGroups = new List<object>();
            bool changed = false;
            foreach (var raw in proxies)
            {
                var proxy = raw as IDictionary<string, object>;
                // Non-map entries and proxies that KeepsOriginalCdnServer marks as CDN-fronted are
                // copied through untouched.
                if (proxy == null || KeepsOriginalCdnServer(proxy))
                {
                    newProxies.Add(raw);
                    continue;
                }
                var originalName = Text(Get(proxy, "name"));
                var originalServer = Text(Get(proxy, "server"));
                var normalizedServer = NormalizeServer(originalServer);
                // A group that already has this proxy's name would clash with the fallback group
                // that is about to take that name, so such proxies are left as they are.
                bool manualGroupLoops =
                    groups.Any(item =>
                    {
                        var group = item as IDictionary<string, object>;
                        return group != null && Text(Get(group, "name")) == originalName;
                    });
                if (string.IsNullOrEmpty(originalName) || string.IsNullOrEmpty(normalizedServer) ||
                    !manifest.Nodes.TryGetValue(normalizedServer, out IpPoolNode matched) ||
                    matched.Candidates.Count == 0 || manualGroupLoops)
                {
                    newProxies.Add(raw);
                    continue;
                }

                // Frees the proxy's name while its copies are named. It is taken back either when
                // nothing was generated or once the fallback group claims it.
                names.Remove(originalName);
                var candidateNames = new List<object>();
                var seenIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int index = 1;
                foreach (var candidate in OrderCandidates(matched.Candidates, localCarrier))
                {
                    if (!seenIps.Add(candidate.Ip)) continue;
                    // Example: for a proxy named "A", the candidates become
                    // "__galralin_ip_pool__1__A", "__galralin_ip_pool__2__A" and so on, in carrier
                    // and priority order.
                    var name = UniqueInternalName(names, index.ToString(), originalName);
                    // Each candidate gets its own nested maps, so the changes
                    // PreserveDomainTransport makes do not leak into the original or into sibling
                    // copies.
                    var copy = DeepCopyMap(proxy);
                    copy["name"] = name;
                    copy["server"] = candidate.Ip;
                    PreserveDomainTransport(copy, originalServer);
                    newProxies.Add(copy);
                    candidateNames.Add(name);
                    index++;
                }
                if (candidateNames.Count == 0)
                {
                    newProxies.Add(raw);
                    names.Add(originalName);
                    continue;
                }

                // The origin copy keeps the domain as its server and sits last in the fallback
                // list, after every IP candidate.
                var origin = UniqueInternalName(names, "origin", originalName);
                var originCopy = DeepCopyMap(proxy);
                originCopy["name"] = origin;
                newProxies.Add(originCopy);
                candidateNames.Add(origin);
                fallbackGroups.Add(new Dictionary<string, object>
                {
                    { "name", originalName },
                    { "type", "fallback" },
                    { "proxies", candidateNames },
                    { "url", FallbackTestUrl },
                    { "interval", 60 },
                    { "lazy", false },
                    { "hidden", true }
                });
                // Reserve the group's name before the next matching proxy, preventing a later echo
                // from reusing a visible group identifier and preventing a second fallback group.
                names.Add(originalName);
                changed = true;
            }

            if (!changed) return sourceYaml; // Preserve the remote YAML byte-for-byte when no proxy matched.
            root["proxies"] = newProxies;
            // Existing groups keep their positions, and the new fallback groups are appended after
            // them.
            root["proxy-groups"] = groups.Concat(fallbackGroups).ToList();
            // Re-serialized with YamlDotNet's default serializer, so the formatting and comments
            // of untouched parts are not kept once any proxy changes.
            return new SerializerBuilder().Build().Serialize(root);
        }

        /// <summary>
        /// Any I/O, size, parse, signature or freshness failure yields null, so callers treat a bad
        /// file the same as a missing one.
        /// </summary>
        private VerifiedManifest LoadCached(DateTime now)
        {
            try
            {
                if (!System.IO.File.Exists(_cachePath)) return null;
                var info = new System.IO.FileInfo(_cachePath);
                const int MaximumCacheBytes = MaximumEnvelopeBytes;
                // The size is checked before reading, so an empty or oversized file is never
                // loaded into memory.
                if (info.Length <= 0 || info.Length > MaximumCacheBytes) return null;
                VerifiedManifest verified = VerifyEnvelope(System.IO.File.ReadAllText(_cachePath, Encoding.UTF8));
                return IsCacheUsableForImmediateCandidateResolution(verified.Manifest, now) ? verified : null;
            }
            catch { return null; }
        }

        internal static bool IsCacheUsableForImmediateCandidateResolution(IpPoolManifest manifest,
            DateTime now)
        {
            // A newly distributed manifest may have been generated immediately before this client's
            // clock. Accept a bounded amount of that skew rather than falling back to the subscription's
            // old addresses.
            return manifest != null && HasAcceptableTime(manifest, now) && manifest.IsUsable(now, StaleGrace);
        }

        /// <summary>
        /// Writes to a ".new" sibling first, then swaps it in with Replace, or with Move when no
        /// cache exists yet, so readers see either the old or the new complete file. Callers hold
        /// _refreshGate, so only one writer runs at a time.
        /// </summary>
        private void TryWriteCache(string raw)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_cachePath));
                string temp = _cachePath + ".new";
                System.IO.File.WriteAllText(temp, raw, new UTF8Encoding(false));
                if (System.IO.File.Exists(_cachePath)) System.IO.File.Replace(temp, _cachePath, null);
                else System.IO.File.Move(temp, _cachePath);
            }
            catch { /* Cache is only an availability optimization. */ }
        }

        private static VerifiedManifest VerifyEnvelope(string raw)
        {
            // The envelope must be a JSON object with schema 1, algorithm "Ed25519" and the
            // expected key id. Any other value throws before decoding.
            if (string.IsNullOrEmpty(raw) || Encoding.UTF8.GetByteCount(raw) > MaximumEnvelopeBytes)
                throw new System.FormatException();
            var root = JsonHelper.ObjectMap(JsonHelper.Deserialize(raw));
            if (root == null || JsonHelper.IntValue(Get(root, "schema")) != 1 ||
                Text(Get(root, "algorithm")) != "Ed25519" || Text(Get(root, "key_id")) != "Outline-manifest-ed25519-k1")
                throw new System.FormatException();
            byte[] payload = DecodeBase64Url(Text(Get(root, "payload")));
            byte[] signature = DecodeBase64Url(Text(Get(root, "signature")));
            byte[] key = DecodeBase64Url(IpPoolPublicKey);
            // 64 and 32 bytes are the fixed Ed25519 signature and public key sizes, so a wrong
            // length is rejected before verification.
            if (signature.Length != 64 || key.Length != 32) throw new System.FormatException();
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            if (!verifier.VerifySignature(signature)) throw new System.FormatException();
            // The payload is parsed only after its signature has verified. The raw text is kept so
            // the same envelope can be cached exactly as received.
            return new VerifiedManifest(raw, ParseManifest(payload));
        }

        /// <summary>
        /// Pairs the exact envelope text with its parsed manifest. Cache writes need the text, and
        /// callers need the manifest.
        /// </summary>
        private sealed class VerifiedManifest
        {
            public VerifiedManifest(string rawEnvelope, IpPoolManifest manifest)
            {
                RawEnvelope = rawEnvelope;
                Manifest = manifest;
            }
            public string RawEnvelope { get; private set; }
            public IpPoolManifest Manifest { get; private set; }
        }

        /// <summary>
        /// Attempted is false only when the flight found the generation already advanced and
        /// skipped fetching. CapturedObservedGeneration is the generation seen by the caller that
        /// started the flight, which can differ from that of callers who joined it.
        /// </summary>
        private sealed class ForcedRefreshResult
        {
            public ForcedRefreshResult(IpPoolManifest manifest, bool attempted,
                long generation, long capturedObservedGeneration)
            {
                Manifest = manifest;
                Attempted = attempted;
                Generation = generation;
                CapturedObservedGeneration = capturedObservedGeneration;
            }

            public IpPoolManifest Manifest { get; private set; }
            public bool Attempted { get; private set; }
            public long Generation { get; private set; }
            public long CapturedObservedGeneration { get; private set; }
        }

        private static IpPoolManifest ParseManifest(byte[] payload)
        {
            // The UTF-8 decoder throws on invalid bytes instead of replacing them, so a malformed
            // payload fails as a whole.
            var root = JsonHelper.ObjectMap(JsonHelper.Deserialize(new UTF8Encoding(false, true).GetString(payload)));
            var nodes = root == null ? null : JsonHelper.ObjectMap(Get(root, "nodes"));
            if (root == null || JsonHelper.IntValue(Get(root, "schema")) != 1 || nodes == null || nodes.Count > MaximumNodeCount)
                throw new System.FormatException();
            // Reject manifests whose version or timestamps cannot be represented by the local .NET calendar.
            int version = JsonHelper.IntValue(Get(root, "version"));
            long generated = JsonHelper.LongValue(Get(root, "generated_at"));
            long expires = JsonHelper.LongValue(Get(root, "expires_at"));
            // Version 0 is allowed, but both timestamps must be positive. UnixTime applies the
            // upper bound.
            if (version < 0 || generated <= 0 || expires <= 0) throw new System.FormatException();
            var manifest = new IpPoolManifest { Version = version,
                GeneratedAtUtc = UnixTime(generated), ExpiresAtUtc = UnixTime(expires) };
            foreach (var item in nodes)
            {
                // Keys are normalized the same way as lookups. Two raw keys that normalize alike
                // leave only the later node, because the indexer overwrites.
                string server = NormalizeServer(item.Key);
                var nodeMap = JsonHelper.ObjectMap(item.Value);
                var rawCandidates = nodeMap == null ? null : JsonHelper.ObjectList(Get(nodeMap, "candidates"));
                var nodeId = nodeMap == null ? string.Empty : Text(Get(nodeMap, "node_id"));
                if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(nodeId) || nodeId.Length > 128 ||
                    rawCandidates == null || rawCandidates.Count > MaximumCandidatesPerNode)
                    throw new System.FormatException();
                var node = new IpPoolNode { NodeId = nodeId };
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in rawCandidates)
                {
                    var map = JsonHelper.ObjectMap(raw);
                    IPAddress address = map == null ? null : ParsePublicAddress(Text(Get(map, "ip")),
                        JsonHelper.IntValue(Get(map, "family")));
                    if (address == null || !seen.Add(address.ToString())) continue;
                    node.Candidates.Add(new IpPoolCandidate
                    {
                        Ip = address.ToString(),
                        Priority = JsonHelper.IntValue(Get(map, "priority")),
                        Family = JsonHelper.IntValue(Get(map, "family")),
                        HealthyAtUtc = UnixTime(JsonHelper.LongValue(Get(map, "healthy_at"))),
                        Group = ParseCarrier(Text(Get(map, "group")))
                    });
                }
                // Candidates that fail validation are skipped. No candidates means the original domain remains.
                manifest.Nodes[server] = node;
            }
            return manifest;
        }

        /// <summary>
        /// Sorts by carrier rank, then lower priority first, then family 4 before 6, then ordinal
        /// IP text. The order is deterministic for equal inputs.
        /// </summary>
        private static IEnumerable<IpPoolCandidate> OrderCandidates(
            IEnumerable<IpPoolCandidate> input, IpPoolCarrierGroup local)
        {
            return input.OrderBy(item => CarrierRank(item.Group, local))
                .ThenBy(item => item.Priority).ThenBy(item => item.Family).ThenBy(item => item.Ip, StringComparer.Ordinal);
        }

        /// <summary>
        /// Example with a local Unicom carrier: Unicom ranks 0, Default 1 and Telecom 2. With a
        /// local Default carrier, Default ranks 0 and every other group 1.
        /// </summary>
        private static int CarrierRank(IpPoolCarrierGroup candidate, IpPoolCarrierGroup local)
        {
            if (local == IpPoolCarrierGroup.Default) return candidate == IpPoolCarrierGroup.Default ? 0 : 1;
            if (candidate == local) return 0;
            if (candidate == IpPoolCarrierGroup.Default) return 1;
            return 2;
        }

        /// <summary>
        /// True means the proxy is left untouched. Any non-empty map under one of the listed option
        /// keys returns false so it gets rewritten. Otherwise only VLESS with TLS over ws, grpc or
        /// xhttp is kept, for example type vless, tls true, network ws.
        /// </summary>
        private static bool KeepsOriginalCdnServer(IDictionary<string, object> proxy)
        {
            foreach (var key in new[] { "reality-opts", "shadow-tls-opts", "restls-opts", "jls-opts", "tlsmirror-opts" })
            {
                var options = Get(proxy, key) as IDictionary<string, object>;
                if (options != null && options.Count > 0) return false;
            }
            var network = Text(Get(proxy, "network")).ToLowerInvariant();
            return Text(Get(proxy, "type")).Equals("vless", StringComparison.OrdinalIgnoreCase) &&
                JsonHelper.BoolValue(Get(proxy, "tls")) && (network == "ws" || network == "grpc" || network == "xhttp");
        }

        /// <summary>
        /// Changes the copy passed in. An SNI field is added only when none of servername,
        /// server-name or sni is present, and the transport host is set only when missing. Nested
        /// option maps are created when absent.
        /// </summary>
        private static void PreserveDomainTransport(IDictionary<string, object> proxy, string hostname)
        {
            // A rewritten candidate has no domain in its dial address. When the subscription did not state
            // a server name, carry the original host as the SNI.
            var type = Text(Get(proxy, "type")).ToLowerInvariant();
            var quicTransport = new[] { "trojan", "hysteria", "hysteria2", "tuic" };
            if ((JsonHelper.BoolValue(Get(proxy, "tls")) || Get(proxy, "reality-opts") != null ||
                quicTransport.Contains(type)) &&
                Get(proxy, "servername") == null && Get(proxy, "server-name") == null && Get(proxy, "sni") == null)
                proxy[quicTransport.Contains(type) ? "sni" : "servername"] = hostname;

            // Xray stores XHTTP routing details below xhttp-opts rather than ws-opts. Preserve it
            // for VLESS-over-CDN, while retaining Mihomo's long-standing WebSocket Host fallback.
            var network = Text(Get(proxy, "network")).ToLowerInvariant();
            if (network == "xhttp")
            {
                var options = Get(proxy, "xhttp-opts") as IDictionary<string, object> ??
                    new Dictionary<string, object>();
                // An existing non-blank host wins, so only a missing or blank xhttp host is filled
                // with the original domain.
                if (string.IsNullOrWhiteSpace(Text(Get(options, "host")))) options["host"] = hostname;
                proxy["xhttp-opts"] = options;
                return;
            }
            if (network != "ws") return;
            var ws = Get(proxy, "ws-opts") as IDictionary<string, object> ?? new Dictionary<string, object>();
            var headers = Get(ws, "headers") as IDictionary<string, object> ?? new Dictionary<string, object>();
            // The existing-header check ignores case, so a subscription's "host" header stops a
            // second "Host" from being added.
            if (!headers.Keys.Any(key => key.Equals("host", StringComparison.OrdinalIgnoreCase)))
                headers["Host"] = hostname;
            ws["headers"] = headers;
            proxy["ws-opts"] = ws;
        }

        private static string UniqueInternalName(ISet<string> reserved, string tag, string logicalName)
        {
            string candidate = "__galralin_ip_pool__" + tag + "__" + logicalName;
            int suffix = 2;
            // The suffix starts at 2. For example, a taken "__galralin_ip_pool__1__A" becomes
            // "__galralin_ip_pool__1_2__A", then "_3_", and so on until it is free.
            while (!reserved.Add(candidate))
                candidate = "__galralin_ip_pool__" + tag + "_" + (suffix++) + "__" + logicalName;
            return candidate;
        }

        /// <summary>
        /// Nested maps and lists are copied recursively. Other values are placed as they are.
        /// </summary>
        private static IDictionary<string, object> DeepCopyMap(IDictionary<string, object> source)
        {
            var output = new Dictionary<string, object>();
            foreach (var item in source) output[item.Key] = DeepCopy(item.Value);
            return output;
        }

        private static object DeepCopy(object value)
        {
            var map = value as IDictionary<string, object>;
            if (map != null) return DeepCopyMap(map);
            var list = value as IList<object>;
            // Every list comes back as a List<object>, whatever list type it was before.
            if (list != null) return list.Select(DeepCopy).ToList();
            return value;
        }

        /// <summary>
        /// Turns YamlDotNet's object-keyed maps into string-keyed ones, recursively. It returns
        /// null for non-maps and throws FormatException on a non-string key.
        /// </summary>
        private static IDictionary<string, object> ToStringMap(object raw)
        {
            var dictionary = raw as IDictionary<string, object>;
            if (dictionary != null)
                return dictionary.ToDictionary(item => item.Key, item => NormalizeYaml(item.Value));
            var objectDictionary = raw as IDictionary<object, object>;
            if (objectDictionary == null) return null;
            var output = new Dictionary<string, object>();
            foreach (var item in objectDictionary)
            {
                var key = item.Key as string;
                if (key == null) throw new System.FormatException("YAML 对象键必须是字符串。");
                output[key] = NormalizeYaml(item.Value);
            }
            return output;
        }

        private static object NormalizeYaml(object value)
        {
            var map = ToStringMap(value);
            if (map != null) return map;
            var enumerable = value as System.Collections.IEnumerable;
            // Strings are excluded because they are enumerable as characters and would otherwise
            // become lists.
            if (enumerable != null && !(value is string))
            {
                var list = new List<object>();
                foreach (var item in enumerable) list.Add(NormalizeYaml(item));
                return list;
            }
            return value;
        }

        /// <summary>
        /// A non-generic IList, such as one from the YAML layer, is copied into a
        /// List&lt;object&gt;. Anything else yields null.
        /// </summary>
        private static IList<object> AsObjectList(object value)
        {
            var list = value as IList<object>;
            if (list != null) return list;
            var raw = value as IList;
            return raw == null ? null : raw.Cast<object>().ToList();
        }

        private static IPAddress ParsePublicAddress(string text, int family)
        {
            IPAddress address;
            if (!IPAddress.TryParse(text, out address)) return null;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (!IsPublicInternetAddress(address) ||
                family != 4 && family != 6 ||
                family == 4 && address.AddressFamily != AddressFamily.InterNetwork ||
                family == 6 && address.AddressFamily != AddressFamily.InterNetworkV6) return null;
            return address;
        }

        internal static bool IsPublicAddressLiteral(string text)
        {
            IPAddress address;
            // Null is treated as empty and surrounding whitespace is trimmed before parsing.
            // Mapped IPv4 is judged as plain IPv4.
            if (!IPAddress.TryParse((text ?? string.Empty).Trim(), out address)) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            return IsPublicInternetAddress(address);
        }

        private static bool IsPublicInternetAddress(IPAddress address)
        {
            // Reject non-routable, documentation, and other special ranges as a last defense against a
            // compromised signing channel.
            if (address == null) return false;
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0) return false;
            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 ||
                    (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
                    (b[0] == 169 && b[1] == 254) ||
                    (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                    (b[0] == 192 && b[1] == 168) ||
                    (b[0] == 192 && b[1] == 0 && (b[2] == 0 || b[2] == 2)) ||
                    (b[0] == 192 && b[1] == 88 && b[2] == 99) ||
                    (b[0] == 198 && (b[1] == 18 || b[1] == 19 || (b[1] == 51 && b[2] == 100))) ||
                    (b[0] == 203 && b[1] == 0 && b[2] == 113)) return false;
                return true;
            }
            // Only IPv6 whose top three bits are 001 passes, so for example fe80:: fails. The
            // listed 2001 prefixes are rejected after that.
            if (address.AddressFamily != AddressFamily.InterNetworkV6 || (b[0] & 0xe0) != 0x20 ||
                (b[0] == 0x20 && b[1] == 0x01 &&
                 ((b[2] == 0x0d && b[3] == 0xb8) ||
                  (b[2] == 0 && b[3] == 0x02 && b[4] == 0 && b[5] == 0)))) return false;
            return true;
        }

        /// <summary>
        /// Example: generated at 10:00 and expiring at 09:00 fails even if IsUsable or IsCurrent
        /// would accept it, because expiry must come after generation.
        /// </summary>
        private static bool HasAcceptableTime(IpPoolManifest manifest, DateTime now)
        {
            // Do not let reversed dates make the freshness checks accidentally pass.
            return manifest.ExpiresAtUtc > manifest.GeneratedAtUtc &&
                manifest.GeneratedAtUtc <= now.Add(MaximumClockSkew);
        }

        private static DateTime UnixTime(long seconds)
        {
            // Keep Windows' DateTime constructor in its documented range; otherwise an absurdly
            // far-future signed timestamp could escape as a non-format exception.
            if (seconds < 0 || seconds > 253402300799L) throw new System.FormatException();
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        /// <summary>
        /// Trims whitespace, drops trailing dots and lowercases, so lookups are case-insensitive.
        /// Null, empty, over 253 characters or containing inner whitespace gives null.
        /// </summary>
        private static string NormalizeServer(string value)
        {
            var server = (value ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            return server.Length == 0 || server.Length > 253 || server.Any(char.IsWhiteSpace)
                ? null : server;
        }

        private static IpPoolCarrierGroup ParseCarrier(string value)
        {
            // Matching ignores case. Unknown, empty or null groups map to Default.
            switch ((value ?? string.Empty).ToLowerInvariant())
            {
                case "telecom": return IpPoolCarrierGroup.Telecom;
                case "unicom": return IpPoolCarrierGroup.Unicom;
                case "mobile": return IpPoolCarrierGroup.Mobile;
                default: return IpPoolCarrierGroup.Default;
            }
        }

        private static byte[] DecodeBase64Url(string value)
        {
            // "A==" would decode to one byte but is a non-canonical envelope; reject it before
            // treating signature/key properties as cryptographically meaningful.
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf('=') >= 0) throw new System.FormatException();
            string s = value.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length. A remainder of 2 gets "==" and 3 gets "=", and
            // a remainder of 1 can never be valid base64.
            if (s.Length % 4 == 2) s += "==";
            else if (s.Length % 4 == 3) s += "=";
            else if (s.Length % 4 == 1) throw new System.FormatException();
            return Convert.FromBase64String(s);
        }

        private static object Get(IDictionary<string, object> map, string key)
        {
            object value;
            // Returns null both for a missing key and for a null map, so chained lookups into
            // absent nested objects do not throw.
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        private static string Text(object value)
        {
            return JsonHelper.StringValue(value);
        }

        public void Dispose()
        {
            // Only the first call disposes the HttpClient. Later calls return at once, and
            // BeginBackgroundRefresh sees the flag and starts nothing.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _http.Dispose();
        }
    }
}
