/*
 * Runs the self-test and exits with its result. RunAndExitAsync first builds the main window to
 * check that its resources load. It then has RunChecksAsync run, in order, the checks that Checks
 * yields, and collects one PASS or FAIL line per check in a list. The list is written to the log
 * file in a single step, and the application shuts down with exit code 1 if anything failed. Most
 * checks are synchronous predicates over the services' ForSelfTest hooks, wrapped by Check into
 * completed tasks. Two checks are async methods that drive HostedFallbackService and IpPoolService
 * directly, and Response and Utf8 build their fake replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Outline.Legacy.Models;
using Outline.Legacy.Services;

namespace OutlineLegacy
{
    /// <summary>
    /// Runs the built-in checks for --self-test. They need no network and no core; each writes a
    /// PASS or FAIL line to self-test.log, and the exit code is 0 only when all pass.
    /// </summary>
    internal static class SelfTestRunner
    {
        /// <summary>
        /// async void, so no caller can await it or see its exceptions. Every failure is therefore
        /// caught in here, and the outcome is reported only through the log file and the exit code
        /// passed to app.Shutdown.
        /// </summary>
        public static async void RunAndExitAsync(App app)
        {
            var log = new List<string>();
            // Starts as true, so an exception thrown before RunChecksAsync returns still leaves
            // exit code 1.
            var failed = true;
            try
            {
                // The window is created only to load its XAML resources, then closed again.
                var window = new MainWindow(true);
                window.CloseAfterResourceValidation();
                log.Add("PASS window.resources");
                // ConfigureAwait(true) resumes on the captured context, so the file write and
                // app.Shutdown run back on the UI thread. Any failed check sets failed, because
                // RunChecksAsync returns the failed names.
                failed = (await RunChecksAsync(log).ConfigureAwait(true)).Count != 0;
            }
            catch (Exception e)
            {
                CrashLog.Write("self-test", e);
                // The log keeps only the exception's type name; the full exception goes to
                // CrashLog.
                log.Add("FAIL self-test: " + e.GetType().Name);
            }
            // The log is written even after a failure above, so it records every line gathered up
            // to that point.
            try
            {
                Directory.CreateDirectory(LegacyPaths.LogDirectory);
                // Overwrites the self-test.log of any earlier run. UTF8Encoding(false) writes the
                // file without a byte order mark.
                File.WriteAllLines(Path.Combine(LegacyPaths.LogDirectory, "self-test.log"), log, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                CrashLog.Write("self-test", e);
                // If the log cannot be written, the result cannot be recorded, so the run counts
                // as failed even when every check passed.
                failed = true;
            }
            app.Shutdown(failed ? 1 : 0);
        }

        /// <summary>
        /// Adds a PASS or FAIL line per check to log and returns the names of the failed checks. A
        /// check that throws counts as failed.
        /// </summary>
        internal static async Task<IList<string>> RunChecksAsync(IList<string> log)
        {
            // Checks run one after another, each awaited before the next is produced, so log and
            // failures keep the order in which Checks yields them.
            var failures = new List<string>();
            foreach (var check in Checks())
            {
                bool passed;
                try
                {
                    // Because check.Value() is called inside the try, a check from Check whose
                    // predicate throws synchronously is caught here too, as is one whose task
                    // faults.
                    passed = await check.Value().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // The exception goes to CrashLog under the check's name; the log line shows
                    // only FAIL.
                    CrashLog.Write("self-test " + check.Key, e);
                    passed = false;
                }
                log.Add((passed ? "PASS " : "FAIL ") + check.Key);
                if (!passed) failures.Add(check.Key);
            }
            return failures;
        }

        /// <summary>
        /// A deferred iterator. Each check is built only when RunChecksAsync asks for the next one,
        /// and its delegate runs only when invoked there.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Func<Task<bool>>>> Checks()
        {
            // Short local names for the HTTP methods passed to the endpoint checks below.
            var get = HttpMethod.Get;
            var post = HttpMethod.Post;
            // Expected values: with true, 2000 gives 2 s and 24000 gives 10 s; with false, 2000
            // also gives 10 s.
            yield return Check("core.frame-write-timeout", () =>
                CoreClient.FrameWriteTimeoutForSelfTest(true, 2000) == TimeSpan.FromSeconds(2) &&
                CoreClient.FrameWriteTimeoutForSelfTest(true, 24000) == TimeSpan.FromSeconds(10) &&
                CoreClient.FrameWriteTimeoutForSelfTest(false, 2000) == TimeSpan.FromSeconds(10));

            // The path match must ignore case, a missing leading slash and a trailing slash.
            // logout must not match, and neither must a POST to a path that matches on GET.
            yield return Check("api.read-only-race-endpoint", () =>
                V2BoardApiService.IsReadOnlyRaceEndpointForSelfTest("/API/v1/user/info/", get) &&
                V2BoardApiService.IsReadOnlyRaceEndpointForSelfTest("api/v1/user/getSubscribe", get) &&
                !V2BoardApiService.IsReadOnlyRaceEndpointForSelfTest("/api/v1/user/logout", get) &&
                !V2BoardApiService.IsReadOnlyRaceEndpointForSelfTest("/api/v1/user/info", post));
            // A base with a path and a trailing slash keeps that path, so the endpoint lands under
            // /panel/. An http base must throw HostedApiException.
            yield return Check("api.endpoint-uri", () =>
                V2BoardApiService.BuildEndpointUriForSelfTest("https://example.invalid/panel/", "/api/v1/user/info").AbsoluteUri
                    == "https://example.invalid/panel/api/v1/user/info" &&
                Throws<HostedApiException>(() => V2BoardApiService.BuildEndpointUriForSelfTest("http://example.invalid", "/api/v1/user/info")));
            // At status 200, user.info needs a non-empty data object and user.subscription rejects
            // HTML. The 502 case with an HTML body must still be accepted for user.info.
            yield return Check("api.direct-get-schema", () =>
                V2BoardApiService.AcceptsDirectApiGetForSelfTest(Utf8("{\"data\":{\"email\":\"a@example.invalid\"}}"), 200, "user.info") &&
                !V2BoardApiService.AcceptsDirectApiGetForSelfTest(Utf8("{\"data\":{}}"), 200, "user.info") &&
                !V2BoardApiService.AcceptsDirectApiGetForSelfTest(Utf8("<html></html>"), 200, "user.subscription") &&
                V2BoardApiService.AcceptsDirectApiGetForSelfTest(Utf8("<html></html>"), 502, "user.info"));
            // Only https on the default port passes. The trailing-dot localhost form and a private
            // IPv4 literal must both be rejected.
            yield return Check("api.safe-subscription-uri", () =>
                V2BoardApiService.IsSafeSubscriptionUriForSelfTest(new Uri("https://example.invalid/s?token=1")) &&
                !V2BoardApiService.IsSafeSubscriptionUriForSelfTest(new Uri("http://example.invalid/s")) &&
                !V2BoardApiService.IsSafeSubscriptionUriForSelfTest(new Uri("https://example.invalid:8443/s")) &&
                !V2BoardApiService.IsSafeSubscriptionUriForSelfTest(new Uri("https://localhost./s")) &&
                !V2BoardApiService.IsSafeSubscriptionUriForSelfTest(new Uri("https://192.168.1.1/s")));
            // Accepted bodies have a proxies list or a proxy-providers map; a scalar proxies value
            // or HTML must be rejected.
            yield return Check("api.subscription-yaml", () =>
                V2BoardApiService.IsExpectedSubscriptionYamlForSelfTest("proxies:\n  - name: a\n") &&
                V2BoardApiService.IsExpectedSubscriptionYamlForSelfTest("proxy-providers:\n  p: {}\n") &&
                !V2BoardApiService.IsExpectedSubscriptionYamlForSelfTest("proxies: none\n") &&
                !V2BoardApiService.IsExpectedSubscriptionYamlForSelfTest("<html></html>"));
            // For guest.config, only the first body with the exact values shown passes at 200. A
            // 422 body carrying a message passes for auth.login, and an empty object at 500 does
            // not.
            yield return Check("api.expected-response", () =>
                V2BoardApiService.IsExpectedApiResponseForSelfTest(Utf8("{\"data\":{\"is_email_verify\":0,\"app_url\":null}}"), 200, "guest.config") &&
                !V2BoardApiService.IsExpectedApiResponseForSelfTest(Utf8("{\"data\":{\"is_email_verify\":2}}"), 200, "guest.config") &&
                !V2BoardApiService.IsExpectedApiResponseForSelfTest(Utf8("{\"data\":{\"app_url\":\"x\"}}"), 200, "guest.config") &&
                V2BoardApiService.IsExpectedApiResponseForSelfTest(Utf8("{\"message\":\"x\"}"), 422, "auth.login") &&
                !V2BoardApiService.IsExpectedApiResponseForSelfTest(Utf8("{}"), 500, "auth.login"));
            // A missing response, an HTML 200 and an empty 502 must be Retry. A JSON 200 and a
            // JSON 403 must be Accept, so the 403 is taken as the server's answer rather than
            // retried.
            yield return Check("api.classify-candidate", () =>
                V2BoardApiService.ClassifyApiCandidateForSelfTest(null, "user.info") == HostedFallbackCandidateDecision.Retry &&
                V2BoardApiService.ClassifyApiCandidateForSelfTest(Response(200, "{\"data\":{\"plan_id\":1}}"), "user.info") == HostedFallbackCandidateDecision.Accept &&
                V2BoardApiService.ClassifyApiCandidateForSelfTest(Response(200, "<html></html>"), "user.info") == HostedFallbackCandidateDecision.Retry &&
                V2BoardApiService.ClassifyApiCandidateForSelfTest(Response(403, "{\"message\":\"banned\"}"), "user.info") == HostedFallbackCandidateDecision.Accept &&
                V2BoardApiService.ClassifyApiCandidateForSelfTest(Response(502, string.Empty), "user.info") == HostedFallbackCandidateDecision.Retry);
            // The relative Location is judged against current: it stays https on the same host and
            // is accepted, while a redirect to http is retried. A YAML 200 is accepted and an HTML
            // 200 retried.
            yield return Check("api.classify-subscription-candidate", () =>
            {
                var current = new Uri("https://example.invalid/s?token=1");
                var safeRedirect = Response(302, string.Empty);
                safeRedirect.Headers["Location"] = new List<string> { "/s2?token=1" };
                var unsafeRedirect = Response(302, string.Empty);
                unsafeRedirect.Headers["Location"] = new List<string> { "http://example.invalid/s" };
                return V2BoardApiService.ClassifySubscriptionCandidateForSelfTest(safeRedirect, current) == HostedFallbackCandidateDecision.Accept &&
                    V2BoardApiService.ClassifySubscriptionCandidateForSelfTest(unsafeRedirect, current) == HostedFallbackCandidateDecision.Retry &&
                    V2BoardApiService.ClassifySubscriptionCandidateForSelfTest(Response(200, "proxies:\n  - name: a\n"), current) == HostedFallbackCandidateDecision.Accept &&
                    V2BoardApiService.ClassifySubscriptionCandidateForSelfTest(Response(200, "<html></html>"), current) == HostedFallbackCandidateDecision.Retry;
            });
            yield return Check("api.response-exception", () =>
            {
                // Checks the message mapping: the known login error text maps to a
                // wrong-email-or-password message and 401 is unauthorized. A banned flag with 403
                // is also unauthorized.
                var wrongPassword = V2BoardApiService.CreateResponseExceptionForSelfTest(Utf8("{\"message\":\"Incorrect email or password\"}"), 401);
                var banned = V2BoardApiService.CreateResponseExceptionForSelfTest(Utf8("{\"banned\":true}"), 403);
                // An empty body at 500 must give the generic unavailable message, with
                // HasResponseBody and IsUnauthorized both false.
                var bare = V2BoardApiService.CreateResponseExceptionForSelfTest(new byte[0], 500);
                return wrongPassword.Message == "邮箱或密码错误" && wrongPassword.IsUnauthorized &&
                    banned.Message == "该账户已被停止使用" && banned.IsUnauthorized &&
                    bare.Message == "服务端暂时不可用，请稍后重试" && !bare.HasResponseBody && !bare.IsUnauthorized;
            });
            yield return Check("api.subscription-direct-after-builtin", () =>
            {
                var none = CancellationToken.None;
                // Expected: a 404 built with true must not go direct, while 404 with false and 503
                // with true must. Other exception types go direct unless the token is already
                // canceled; null never does.
                return !V2BoardApiService.ShouldUseDirectAfterSubscriptionBuiltinFailure(new HostedApiException("x", 404, null, true), none) &&
                    V2BoardApiService.ShouldUseDirectAfterSubscriptionBuiltinFailure(new HostedApiException("x", 404, null, false), none) &&
                    V2BoardApiService.ShouldUseDirectAfterSubscriptionBuiltinFailure(new HostedApiException("x", 503, null, true), none) &&
                    V2BoardApiService.ShouldUseDirectAfterSubscriptionBuiltinFailure(new InvalidOperationException(), none) &&
                    !V2BoardApiService.ShouldUseDirectAfterSubscriptionBuiltinFailure(new InvalidOperationException(), new CancellationToken(true)) &&
                    !V2BoardApiService.ShouldUseDirectAfterSubscriptionBuiltinFailure(null, none);
            });

            // Parsing must trim and ignore case. "response" maps to InvalidResponse,
            // "core_startup" to CoreStartup, and null to Unknown.
            yield return Check("fallback.failure-stage", () =>
                HostedFallbackService.ParseFailureStageForSelfTest(" TLS ") == HostedFallbackFailureStage.Tls &&
                HostedFallbackService.ParseFailureStageForSelfTest("response") == HostedFallbackFailureStage.InvalidResponse &&
                HostedFallbackService.ParseFailureStageForSelfTest("core_startup") == HostedFallbackFailureStage.CoreStartup &&
                HostedFallbackService.ParseFailureStageForSelfTest(null) == HostedFallbackFailureStage.Unknown);
            // Small limits keep the serialized frame within the serializer's own length limit.
            yield return Check("fallback.response-limit", () =>
                HostedFallbackService.RejectsResponseOverLimitForSelfTest(1025, 1024) &&
                !HostedFallbackService.RejectsResponseOverLimitForSelfTest(1024, 1024));
            // A body one byte over the default limit must pass under the subscription limit and
            // fail under the default one.
            yield return Check("fallback.large-response", () =>
                HostedFallbackService.AcceptsLargeResponseForSelfTest(HostedFallbackService.DefaultMaximumResponseBytes + 1, HostedFallbackService.SubscriptionMaximumResponseBytes) &&
                !HostedFallbackService.AcceptsLargeResponseForSelfTest(HostedFallbackService.DefaultMaximumResponseBytes + 1, HostedFallbackService.DefaultMaximumResponseBytes));
            // The two async checks are added as pairs directly, because Check only wraps
            // synchronous predicates.
            yield return new KeyValuePair<string, Func<Task<bool>>>("fallback.validated-get-plan", ValidatedGetPlanAsync);

            // Expected: 502 and 504 retry when the flag is false; 503 with the flag true does not;
            // 500 never does in these cases.
            yield return Check("policy.retry-status", () =>
                HostedRequestPolicy.ShouldRetryStatus(502, false) &&
                HostedRequestPolicy.ShouldRetryStatus(504, false) &&
                !HostedRequestPolicy.ShouldRetryStatus(503, true) &&
                !HostedRequestPolicy.ShouldRetryStatus(500, false));
            yield return Check("policy.retry-exception", () =>
            {
                var none = CancellationToken.None;
                // Connect failures, a socket error inside HttpRequestException and a
                // TaskCanceledException under an uncanceled token must retry. An authentication
                // inner error, TrustFailure, any exception under a canceled token and unrelated
                // exception types must not.
                return HostedRequestPolicy.ShouldRetryException(new WebException("x", WebExceptionStatus.ConnectFailure), none) &&
                    HostedRequestPolicy.ShouldRetryException(new HttpRequestException("x", new SocketException()), none) &&
                    HostedRequestPolicy.ShouldRetryException(new TaskCanceledException(), none) &&
                    !HostedRequestPolicy.ShouldRetryException(new WebException("x", new AuthenticationException(), WebExceptionStatus.ConnectFailure, null), none) &&
                    !HostedRequestPolicy.ShouldRetryException(new WebException("x", WebExceptionStatus.TrustFailure), none) &&
                    !HostedRequestPolicy.ShouldRetryException(new SocketException(), new CancellationToken(true)) &&
                    !HostedRequestPolicy.ShouldRetryException(new InvalidOperationException(), none);
            });
            // null, a plain HostedApiException and 502 built with false must keep the original
            // error; only 502 built with true must not.
            yield return Check("policy.preserve-original", () =>
                HostedRequestPolicy.ShouldPreserveOriginalAfterFallback(null) &&
                HostedRequestPolicy.ShouldPreserveOriginalAfterFallback(new HostedApiException("x")) &&
                HostedRequestPolicy.ShouldPreserveOriginalAfterFallback(new HostedApiException("x", 502, null, false)) &&
                !HostedRequestPolicy.ShouldPreserveOriginalAfterFallback(new HostedApiException("x", 502, null, true)));

            // Expected results for the four argument sets as given; the last set, with false and
            // 4, 4, 4, must fail.
            yield return Check("ip-pool.refresh-boundary", () =>
                IpPoolService.IsForcedRefreshBoundarySatisfiedForSelfTest(false, 5, 4, 4) &&
                IpPoolService.IsForcedRefreshBoundarySatisfiedForSelfTest(true, 4, 4, 4) &&
                !IpPoolService.IsForcedRefreshBoundarySatisfiedForSelfTest(true, 4, 3, 4) &&
                !IpPoolService.IsForcedRefreshBoundarySatisfiedForSelfTest(false, 4, 4, 4));
            yield return new KeyValuePair<string, Func<Task<bool>>>("ip-pool.shared-forced-refresh", SharedForcedRefreshAsync);
        }

        /// <summary>
        /// Pool candidates are tried one at a time, trimmed and without repeats, then the refreshed
        /// ones not yet tried, and the original server last.
        /// </summary>
        private static async Task<bool> ValidatedGetPlanAsync()
        {
            var tried = new List<string>();
            var response = await HostedFallbackService.ExecuteValidatedGetPlanAsync(
                new[] { " 1.1.1.1 ", "EXAMPLE.INVALID", "1.1.1.1" },
                token => Task.FromResult<IList<string>>(new[] { "1.1.1.1", "8.8.8.8" }),
                "example.invalid",
                (candidate, token) =>
                {
                    tried.Add(candidate);
                    // Only the original host answers 200, so each pool candidate is retried and
                    // the plan has to reach the end.
                    return Task.FromResult(Response(candidate == "example.invalid" ? 200 : 502, string.Empty));
                },
                candidate => candidate.StatusCode == 200 ? HostedFallbackCandidateDecision.Accept : HostedFallbackCandidateDecision.Retry,
                CancellationToken.None).ConfigureAwait(false);
            return response.StatusCode == 200 && tried.SequenceEqual(new[] { "1.1.1.1", "8.8.8.8", "example.invalid" });
        }

        /// <summary>
        /// While the refresh gate is held, two concurrent forced refreshes share one flight, which
        /// times out on the gate without any fetch and still satisfies both callers.
        /// </summary>
        private static async Task<bool> SharedForcedRefreshAsync()
        {
            using (var pool = new IpPoolService())
            {
                // If the gate cannot be taken first, the scenario cannot be set up, and the check
                // fails.
                if (!pool.TryHoldRefreshGateForSelfTest()) return false;
                try
                {
                    // The generation read before refreshing; it must be unchanged afterwards,
                    // because no fetch completes.
                    long generation = pool.RefreshGeneration;
                    // Both calls use the same generation and a 500 ms limit, so they time out on
                    // the held gate instead of fetching.
                    await Task.WhenAll(
                        pool.ForceRefreshManifestAsync(generation, CancellationToken.None, 500),
                        pool.ForceRefreshManifestAsync(generation, CancellationToken.None, 500)).ConfigureAwait(false);
                    // Exactly one shared flight must have started, and the generation must not
                    // have moved.
                    return pool.ForcedRefreshFlightCountForSelfTest == 1 && pool.RefreshGeneration == generation;
                }
                finally
                {
                    // Released in finally, so the gate is freed before the pool is disposed even
                    // when a call above throws.
                    pool.ReleaseRefreshGateForSelfTest();
                }
            }
        }

        private static KeyValuePair<string, Func<Task<bool>>> Check(string name, Func<bool> check)
        {
            // check() runs when the delegate is invoked, so its exception is thrown synchronously
            // before any task exists; RunChecksAsync catches it.
            return new KeyValuePair<string, Func<Task<bool>>>(name, () => Task.FromResult(check()));
        }

        private static bool Throws<T>(Action action) where T : Exception
        {
            // Only an exception of type T counts. Another exception type propagates and fails the
            // whole check through RunChecksAsync.
            try { action(); }
            catch (T) { return true; }
            return false;
        }

        private static HostedFallbackResponse Response(int statusCode, string body)
        {
            // A fake reply for the classification and plan checks; the body is the UTF-8 encoding
            // of the given text.
            return new HostedFallbackResponse { StatusCode = statusCode, Body = Utf8(body) };
        }

        private static byte[] Utf8(string text)
        {
            // Encoding.UTF8.GetBytes adds no byte order mark, so the bytes start directly with the
            // JSON or YAML text.
            return Encoding.UTF8.GetBytes(text);
        }
    }
}
