/*
 * Talks to a panel-style HTTP API to log in, read the account and its subscription, download the
 * subscription YAML and log out, turning every failure into a HostedApiException (or a fallback
 * exception) carrying a Chinese user message. SetDomains fixes an ordered list of HTTPS base URLs
 * and CurrentBaseUrl, both shared under _domainLock. Login goes through RequestAcrossDomainsAsync,
 * which makes the domain that answered current, and later account, subscription and logout calls
 * go to CurrentBaseUrl. When a HostedFallbackService is supplied and the port is 443, the two
 * read-only GETs go through a validated candidate race that includes a direct request, POSTs first
 * pick one route with a credential-free preflight and then send once, and other GETs go direct.
 * Every accepted body is checked against the JSON or YAML shape expected for its endpoint before
 * it is parsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Outline.Legacy.Models;
using YamlDotNet.Serialization;

namespace Outline.Legacy.Services
{
    public sealed class V2BoardApiService : IDisposable
    {
        /// <summary>
        /// Cap on an API JSON body (2 MiB = 2,097,152 bytes), enforced by ReadLimitedAsync and
        /// passed to the fallback service for raced calls.
        /// </summary>
        private const int MaximumApiBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Cap on a subscription body (16 MiB), used for both direct and fallback downloads and
        /// checked again in DecodeSubscription.
        /// </summary>
        private const int MaximumSubscriptionBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Client for API calls and the API preflight; like _downloadClient it is built by
        /// NewClient with automatic redirects off.
        /// </summary>
        private readonly HttpClient _apiClient;
        /// <summary>
        /// Separate client for subscription downloads, whose redirects are followed by hand so each
        /// hop can be checked by IsSafeSubscriptionUri.
        /// </summary>
        private readonly HttpClient _downloadClient;
        /// <summary>
        /// Optional; when null, every request goes straight through the HttpClients. It is supplied
        /// by the caller and is not disposed by Dispose.
        /// </summary>
        private readonly HostedFallbackService _fallback;
        /// <summary>
        /// Normalized base URLs in preference order. The list is replaced whole by SetDomains and
        /// never changed in place, and it always holds at least one entry.
        /// </summary>
        private List<string> _domains;
        private readonly object _domainLock = new object();

        /// <summary>
        /// Both arguments are optional. With null or unusable domains the list holds only an empty
        /// entry, so every request fails in BuildEndpointUri until SetDomains supplies a real one.
        /// </summary>
        public V2BoardApiService(IEnumerable<string> domains = null, HostedFallbackService fallback = null)
        {
            // This sets a process-wide setting, so it affects every ServicePointManager-based
            // connection in the process, not only this service.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            _apiClient = NewClient(false);
            _downloadClient = NewClient(false);
            _fallback = fallback;
            SetDomains(domains);
        }

        /// <summary>
        /// Base URL used by RequestCurrentDomainAsync. It is written under _domainLock by
        /// SetDomains and by RequestAcrossDomainsAsync after a successful reply.
        /// </summary>
        public string CurrentBaseUrl { get; private set; }

        /// <summary>
        /// Replaces the domain list. Entries are normalized and emptied or blank ones are dropped,
        /// and entries that normalize to the same URL ignoring case are kept once, in first-seen
        /// order.
        /// </summary>
        public void SetDomains(IEnumerable<string> domains)
        {
            var normalized = new List<string>();
            if (domains != null)
            {
                foreach (var domain in domains)
                {
                    var url = RemoteConfigService.NormalizeHttpsBaseUrl((domain ?? string.Empty).Trim());
                    if (!string.IsNullOrEmpty(url) && !normalized.Contains(url, StringComparer.OrdinalIgnoreCase))
                    {
                        normalized.Add(url);
                    }
                }
            }

            // Keeping one empty entry means the list is never empty and normalized[0] below always
            // exists. The empty entry is rejected later by BuildEndpointUri with an
            // invalid-address message.
            if (normalized.Count == 0)
            {
                normalized.Add(string.Empty);
            }

            lock (_domainLock)
            {
                _domains = normalized;
                // CurrentBaseUrl survives a reset when it is still in the new list, so a working
                // domain is not dropped. Otherwise it falls back to the first entry.
                if (string.IsNullOrEmpty(CurrentBaseUrl) || !normalized.Contains(CurrentBaseUrl, StringComparer.OrdinalIgnoreCase))
                {
                    CurrentBaseUrl = normalized[0];
                }
            }
        }

        /// <summary>
        /// Blank email or empty password fail before any network call. The email is trimmed and the
        /// password is sent unchanged.
        /// </summary>
        public async Task<HostedAuthData> LoginAsync(string email, string password, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            {
                throw new HostedApiException("请输入邮箱和密码。", null, null, false, false);
            }

            var values = new Dictionary<string, string>
            {
                { "email", email.Trim() },
                { "password", password }
            };
            // Login is a POST, so MayTryAnotherDomainAfterFailure refuses every retry and any
            // failure on the first domain is rethrown. The data payload must be a JSON object.
            var root = RequireMap(await RequestAcrossDomainsAsync(
                "/api/v1/passport/auth/login", HttpMethod.Post, values, null, cancellationToken)
                .ConfigureAwait(false));
            var authData = JsonHelper.StringValue(Get(root, "auth_data"));
            // A reply without auth_data counts as a failed login even with a 2xx status, because
            // auth_data is the session value later sent as the Authorization header.
            if (string.IsNullOrWhiteSpace(authData))
            {
                throw new HostedApiException("登录失败，服务端未返回有效会话。", null, null, false, false);
            }

            return new HostedAuthData
            {
                AuthData = authData,
                SubscriptionToken = JsonHelper.StringValue(Get(root, "token")),
                IsAdmin = JsonHelper.BoolValue(Get(root, "is_admin"))
            };
        }

        /// <summary>
        /// Reads the current domain only. banned counts only as a JSON boolean true, so 1 or "true"
        /// leave the account usable.
        /// </summary>
        public async Task<HostedAccount> GetAccountAsync(string authData, CancellationToken cancellationToken = default(CancellationToken))
        {
            var root = RequireMap(await RequestCurrentDomainAsync(
                "/api/v1/user/info", HttpMethod.Get, null, authData, cancellationToken).ConfigureAwait(false));
            var account = new HostedAccount
            {
                Email = JsonHelper.StringValue(Get(root, "email")),
                TransferEnable = JsonHelper.LongValue(Get(root, "transfer_enable")),
                ExpiredAt = JsonHelper.LongValue(Get(root, "expired_at")),
                Balance = JsonHelper.LongValue(Get(root, "balance")),
                PlanId = JsonHelper.IntValue(Get(root, "plan_id")),
                Banned = IsExplicitTrue(Get(root, "banned")),
                AvatarUrl = JsonHelper.StringValue(Get(root, "avatar_url"))
            };
            if (account.Banned)
            {
                // The ban becomes an exception marked as carrying a body and a business error, the
                // same flags ParseApiResponse sets for an explicit error reply, so
                // MayTryAnotherDomainAfterFailure would not retry it.
                throw new HostedApiException("该账户已被停止使用", 403, null, true, true);
            }

            return account;
        }

        /// <summary>
        /// Maps the getSubscribe payload. u and d are the upload and download counters, and
        /// transfer_enable is the quota.
        /// </summary>
        public async Task<HostedSubscription> GetSubscriptionAsync(string authData, CancellationToken cancellationToken = default(CancellationToken))
        {
            var root = RequireMap(await RequestCurrentDomainAsync(
                "/api/v1/user/getSubscribe", HttpMethod.Get, null, authData, cancellationToken).ConfigureAwait(false));
            var plan = JsonHelper.ObjectMap(Get(root, "plan"));
            var planName = plan == null ? string.Empty : JsonHelper.StringValue(Get(plan, "name"));
            // The plan name comes from plan.name, or from plan.title when name is missing or
            // empty. It stays empty when plan is absent or not an object.
            if (string.IsNullOrEmpty(planName) && plan != null)
            {
                planName = JsonHelper.StringValue(Get(plan, "title"));
            }

            return new HostedSubscription
            {
                Email = JsonHelper.StringValue(Get(root, "email")),
                SubscribeUrl = JsonHelper.StringValue(Get(root, "subscribe_url")),
                PlanName = planName,
                PlanId = JsonHelper.IntValue(Get(root, "plan_id")),
                Upload = JsonHelper.LongValue(Get(root, "u")),
                Download = JsonHelper.LongValue(Get(root, "d")),
                Total = JsonHelper.LongValue(Get(root, "transfer_enable")),
                ExpiredAt = JsonHelper.LongValue(Get(root, "expired_at")),
                ResetDay = JsonHelper.IntValue(Get(root, "reset_day"))
            };
        }

        /// <summary>
        /// The URL is trimmed and must pass IsSafeSubscriptionUri before any request is made, so
        /// every download, including the fallback path, starts from an https URL on port 443.
        /// </summary>
        public async Task<string> DownloadSubscriptionAsync(string subscribeUrl, CancellationToken cancellationToken = default(CancellationToken))
        {
            Uri uri;
            if (!Uri.TryCreate((subscribeUrl ?? string.Empty).Trim(), UriKind.Absolute, out uri) || !IsSafeSubscriptionUri(uri))
            {
                throw new HostedApiException("订阅地址无效，请重新登录后再试。", null, null, false, false);
            }
            var builder = new UriBuilder(uri);
            var query = builder.Query.TrimStart('?');
            // flag=meta is added only when no "flag=" text appears anywhere in the query. An empty
            // query becomes "flag=meta" and "a=1" becomes "a=1&flag=meta", while any parameter
            // name ending in "flag" also counts as present.
            if (query.IndexOf("flag=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                builder.Query = string.IsNullOrEmpty(query) ? "flag=meta" : query + "&flag=meta";
            }
            // IsSafeSubscriptionUri already requires port 443, so whenever a fallback is
            // configured the download goes through DownloadSubscriptionViaFallbackAsync, and its
            // failures propagate without a direct retry here.
            if (_fallback != null && builder.Uri.Port == 443)
            {
                HostedRequestDiagnostics.Write("subscription.download", null, "builtin-attempt");
                return await DownloadSubscriptionViaFallbackAsync(builder.Uri, _fallback.CreateCandidateSession(), cancellationToken).ConfigureAwait(false);
            }
            return await DownloadSubscriptionDirectAsync(builder.Uri, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Decides whether a direct try may follow a failed built-in subscription attempt. It
        /// returns false for a null exception or a cancelled caller, and for a 4xx
        /// HostedApiException it returns true only when no body came back. Examples: 404 with a
        /// body gives false, 404 without a body gives true, and 500 or a non-API exception gives
        /// true.
        /// </summary>
        internal static bool ShouldUseDirectAfterSubscriptionBuiltinFailure(Exception exception, CancellationToken cancellationToken)
        {
            if (exception == null || cancellationToken.IsCancellationRequested) return false;
            var api = exception as HostedApiException;
            if (api != null && api.StatusCode.HasValue)
            {
                var status = api.StatusCode.Value;
                if (status >= 400 && status < 500) return !api.HasResponseBody;
            }
            return true;
        }

        /// <summary>
        /// Direct download with manual redirects. One 20-second linked timeout covers all hops, and
        /// at most four requests are made (the first plus three redirects).
        /// </summary>
        private async Task<string> DownloadSubscriptionDirectAsync(Uri uri, CancellationToken cancellationToken)
        {
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(20));
                    var current = uri;
                    for (var redirect = 0; redirect <= 3; redirect++)
                    {
                        var result = await DownloadSubscriptionDirectResponseAsync(current, timeout.Token).ConfigureAwait(false);
                        Uri next;
                        if (IsRedirect(result.StatusCode))
                        {
                            // A redirect on the fourth response, or one whose Location is missing
                            // or fails IsSafeSubscriptionUri, stops the download.
                            if (redirect == 3 || !TryResolveSafeRedirect(current, result, out next))
                            {
                                throw new HostedApiException("订阅地址返回了不安全或过多的重定向。", null, null, false, false);
                            }
                            current = next;
                            continue;
                        }
                        // A non-redirect response is final: 4xx becomes an API error, other
                        // non-2xx a fallback exception, and 2xx must decode as the expected YAML.
                        return DecodeAcceptedSubscriptionResponse(result);
                    }
                    throw new HostedApiException("订阅地址重定向次数过多。", null, null, false, false);
                }
            }
            catch (HostedApiException)
            {
                // Messages already built below, such as redirect errors, reach the caller
                // unchanged instead of being rewrapped by the generic catch.
                throw;
            }
            catch (OperationCanceledException ex)
            {
                // Only the caller's own cancellation surfaces as cancellation. The 20-second
                // timeout fires only on the linked source, so it is reported as a network error.
                if (cancellationToken.IsCancellationRequested) throw;
                throw new HostedApiException("网络不通畅，请稍后重试", null, ex, false, false);
            }
            catch (FormatException ex)
            {
                throw new HostedApiException("服务端返回的节点配置格式不正确。", null, ex, false, false);
            }
            catch (DecoderFallbackException ex)
            {
                throw new HostedApiException("服务端返回的节点配置格式不正确。", null, ex, false, false);
            }
            catch (Exception ex)
            {
                // Every remaining exception, such as a transport failure or a fallback exception
                // from DecodeAcceptedSubscriptionResponse, is reported as a network problem.
                throw new HostedApiException("网络不通畅，请稍后重试", null, ex, false, false);
            }
        }

        /// <summary>
        /// Logout is best effort: a blank session does nothing, and API errors are swallowed so the
        /// caller can drop its local session anyway. Caller cancellation still propagates.
        /// </summary>
        public async Task LogoutAsync(string authData, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(authData))
            {
                return;
            }

            try
            {
                await RequestCurrentDomainAsync("/api/v1/user/logout", HttpMethod.Get, null, authData, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HostedApiException)
            {
            }
        }

        /// <summary>
        /// Tries the domains in order over a snapshot taken under the lock, so SetDomains calls
        /// during the awaits do not change the iteration.
        /// </summary>
        private async Task<object> RequestAcrossDomainsAsync(string path, HttpMethod method, IDictionary<string, string> form, string authData, CancellationToken cancellationToken)
        {
            var domains = new List<string>();
            lock (_domainLock)
            {
                domains.AddRange(_domains);
            }

            HostedApiException lastNetworkError = null;
            foreach (var domain in domains)
            {
                try
                {
                    var result = await RequestAsync(domain, path, method, form, authData, cancellationToken).ConfigureAwait(false);
                    // The domain that answered becomes current, so later calls through
                    // RequestCurrentDomainAsync stick to it, unless SetDomains has removed it
                    // meanwhile.
                    lock (_domainLock)
                    {
                        if (_domains.Contains(domain, StringComparer.OrdinalIgnoreCase))
                        {
                            CurrentBaseUrl = domain;
                        }
                    }
                    return result;
                }
                catch (HostedApiException exception)
                {
                    // The last failure is kept so that, when every domain fails with a retryable
                    // error, the caller sees the final domain's reason rather than a generic one.
                    lastNetworkError = exception;
                    if (!MayTryAnotherDomainAfterFailure(method, exception))
                    {
                        throw;
                    }
                }
            }

            // The generic message is used only if no domain was tried at all.
            throw lastNetworkError ?? new HostedApiException("网络不通畅，请稍后重试", null, null, false, false);
        }

        /// <summary>
        /// A POST is never moved to another domain, so a write is never sent twice. Other methods
        /// move only when no body came back and the status is absent, below 400 or at least 500.
        /// Examples: timeout or empty 502 gives true, empty 401 gives false, and any reply with a
        /// body gives false.
        /// </summary>
        internal static bool MayTryAnotherDomainAfterFailure(HttpMethod method, HostedApiException exception)
        {
            if (method == HttpMethod.Post || exception == null)
            {
                return false;
            }
            if (!exception.HasResponseBody)
            {
                var status = exception.StatusCode;
                return !status.HasValue || status.Value < 400 || status.Value >= 500;
            }
            return false;
        }

        /// <summary>
        /// A null CurrentBaseUrl becomes empty, which BuildEndpointUri rejects with the
        /// invalid-address message.
        /// </summary>
        private Task<object> RequestCurrentDomainAsync(string path, HttpMethod method, IDictionary<string, string> form, string authData, CancellationToken cancellationToken)
        {
            return RequestAsync(CurrentBaseUrl ?? string.Empty, path, method, form, authData, cancellationToken);
        }

        /// <summary>
        /// Picks the route for one call. With a fallback and port 443, a POST goes to the
        /// single-route write path, a GET outside the two read-only endpoints (logout, for example)
        /// goes direct, and a read-only GET is raced through a new candidate session. Without a
        /// fallback, or on another port, the call goes direct.
        /// </summary>
        private async Task<object> RequestAsync(string domain, string path, HttpMethod method, IDictionary<string, string> form, string authData, CancellationToken cancellationToken)
        {
            var requestUri = BuildEndpointUri(domain, path);
            var endpointLabel = EndpointLabel(path);
            var isReadOnlyGet = IsReadOnlyRaceEndpoint(path, method);
            HostedFallbackCandidateSession session = null;
            if (_fallback != null && requestUri.Port == 443)
            {
                if (method == HttpMethod.Post)
                {
                    return await RequestWriteOnRacedRouteAsync(domain, requestUri, form, authData, endpointLabel, cancellationToken).ConfigureAwait(false);
                }
                if (method == HttpMethod.Get && !isReadOnlyGet)
                {
                    return await RequestDirectAsync(requestUri, method, form, authData, endpointLabel, cancellationToken).ConfigureAwait(false);
                }

                if (isReadOnlyGet)
                {
                    session = _fallback.CreateCandidateSession();
                }

                try
                {
                    HostedRequestDiagnostics.Write(endpointLabel, null, "builtin-attempt");
                    return await RequestViaFallbackAsync(requestUri, method, form, authData, endpointLabel, session, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // A failed raced GET is rethrown as is; the race already received a factory
                    // for the direct request, so no second direct attempt follows.
                    if (method == HttpMethod.Get)
                    {
                        throw;
                    }
                    // Reached only for methods other than GET and POST. Whether to fall back to
                    // direct is left to HostedRequestPolicy.
                    if (!HostedRequestPolicy.ShouldUseDirectAfterBuiltinFailure(method, exception, cancellationToken))
                    {
                        throw;
                    }
                    HostedRequestDiagnostics.Write(endpointLabel, null, "builtin-failed-direct");
                }
            }
            if (session != null)
            {
                try
                {
                    // The direct request runs under a cancellation source created from the session
                    // and linked to the caller's token.
                    using (var direct = session.CreateDirectCancellationSource(cancellationToken))
                    {
                        return await RequestDirectAsync(requestUri, method, form, authData, endpointLabel, direct.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException exception)
                {
                    // A cancellation the caller did not ask for is reported as a network error
                    // rather than as cancellation.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    throw new HostedApiException("网络不通畅，请稍后重试", null, exception, false, false);
                }
            }
            return await RequestDirectAsync(requestUri, method, form, authData, endpointLabel, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A write is sent on exactly one route. A GET preflight to the guest config endpoint, made
        /// without the Authorization header, runs through the candidate race, and the form is then
        /// sent once on the winning route. This keeps credentials and the write off losing
        /// candidates.
        /// </summary>
        private async Task<object> RequestWriteOnRacedRouteAsync(string domain, Uri requestUri, IDictionary<string, string> form, string authData, string endpointLabel, CancellationToken cancellationToken)
        {
            var preflightUri = BuildEndpointUri(domain, "/api/v1/guest/comm/config");
            var selected = await _fallback
                .RequestValidatedGetAsync(
                    preflightUri,
                    RequestHeaders(null),
                    ClassifyWritePreflightCandidate,
                    _fallback.CreateCandidateSession(),
                    "guest.config",
                    cancellationToken,
                    MaximumApiBytes,
                    token => RequestDirectResponseAsync(preflightUri, HttpMethod.Get, null, null, "guest.config", token))
                .ConfigureAwait(false);
            HostedRequestDiagnostics.Write(endpointLabel, null, "selected-single-send");

            // When the direct candidate won, the POST uses the normal direct path with its own
            // timeout and validation.
            if (selected.SelectedDirect)
            {
                return await RequestDirectAsync(requestUri, HttpMethod.Post, form, authData, endpointLabel, cancellationToken).ConfigureAwait(false);
            }

            var headers = RequestHeaders(authData);
            // The form is encoded to the same url-encoded bytes FormUrlEncodedContent would send,
            // because the built-in route takes a raw body plus headers.
            var body = new byte[0];
            if (form != null)
            {
                using (var content = new FormUrlEncodedContent(form))
                {
                    body = await content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    headers["Content-Type"] = "application/x-www-form-urlencoded";
                }
            }
            var response = await _fallback
                .RequestSelectedBuiltinRouteAsync(requestUri, HttpMethod.Post, headers, body, selected, cancellationToken, MaximumApiBytes)
                .ConfigureAwait(false);
            HostedRequestDiagnostics.Write(endpointLabel, response.StatusCode, "selected-single-response");
            // Responses are read in three ways. An expected shape is parsed normally. An
            // unexpected shape with status 400 or more, or with an explicit error body, becomes a
            // thrown HostedApiException. Anything else, such as a 2xx page of unrelated content,
            // is reported as an invalid built-in response.
            if (!IsExpectedApiResponse(response.Body, response.StatusCode, endpointLabel))
            {
                if (response.StatusCode >= 400 || IsExplicitApiError(response.Body))
                {
                    return ParseApiResponse(response.Body, response.StatusCode, false);
                }
                throw new HostedFallbackUnavailableException("获胜线路返回了无效的服务响应。", HostedFallbackFailureStage.InvalidResponse);
            }
            return ParseApiResponse(response.Body, response.StatusCode, response.StatusCode >= 200 && response.StatusCode < 300);
        }

        /// <summary>
        /// Normalizes the base URL and joins it to the path with exactly one slash, whether the
        /// base ends in a slash and the path starts with one or not. An empty or unusable base
        /// throws the invalid-address message.
        /// </summary>
        private static Uri BuildEndpointUri(string domain, string path)
        {
            var baseUrl = RemoteConfigService.NormalizeHttpsBaseUrl(domain);
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new HostedApiException("服务地址无效，请联系管理员。", null, null, false, false);
            }
            return new Uri(baseUrl.TrimEnd('/') + "/" + (path ?? string.Empty).TrimStart('/'));
        }

        /// <summary>
        /// Only GET user/info and GET getSubscribe are raced. The match trims spaces and slashes
        /// and ignores case, so "/API/v1/user/info/" matches too.
        /// </summary>
        private static bool IsReadOnlyRaceEndpoint(string path, HttpMethod method)
        {
            if (method != HttpMethod.Get) return false;
            var normalized = (path ?? string.Empty).Trim().Trim('/');
            return normalized.Equals("api/v1/user/info", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("api/v1/user/getSubscribe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exposes private helpers to internal self-tests without changing their behaviour; the
        /// wrappers below do the same.
        /// </summary>
        internal static bool IsReadOnlyRaceEndpointForSelfTest(string path, HttpMethod method)
        {
            return IsReadOnlyRaceEndpoint(path, method);
        }

        internal static Uri BuildEndpointUriForSelfTest(string domain, string path)
        {
            return BuildEndpointUri(domain, path);
        }

        /// <summary>
        /// Direct request with result handling. Only the caller's cancellation surfaces as such,
        /// and every other failure becomes a HostedApiException with the network message.
        /// </summary>
        private async Task<object> RequestDirectAsync(Uri uri, HttpMethod method, IDictionary<string, string> form, string authData, string endpointLabel, CancellationToken cancellationToken)
        {
            try
            {
                var result = await RequestDirectResponseAsync(uri, method, form, authData, endpointLabel, cancellationToken).ConfigureAwait(false);
                // Login is the one endpoint where a 2xx carrying an explicit error (message,
                // error, errors or a ban flag) is still treated as a failure, so such a reply
                // becomes a thrown error rather than a session.
                if (endpointLabel == "auth.login" && result.StatusCode >= 200 && result.StatusCode < 300 && IsExplicitApiError(result.Body))
                {
                    return ParseApiResponse(result.Body, result.StatusCode, false);
                }
                // A 2xx GET must match the endpoint's expected shape before parsing. A non-2xx is
                // left to ParseApiResponse, which throws with a mapped message.
                ValidateDirectGetResponse(method, result.Body, result.StatusCode, endpointLabel);
                return ParseApiResponse(
                    result.Body,
                    result.StatusCode,
                    result.StatusCode >= 200 && result.StatusCode < 300);
            }
            catch (HostedApiException)
            {
                throw;
            }
            catch (OperationCanceledException exception)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                throw new HostedApiException("网络不通畅，请稍后重试", null, exception, false, false);
            }
            catch (Exception exception)
            {
                throw new HostedApiException("网络不通畅，请稍后重试", null, exception, false, false);
            }
        }

        /// <summary>
        /// Sends one request under a 20-second linked timeout and reads the body with the 2 MiB
        /// cap. Only status and body are kept; the API client does not follow redirects, so a 3xx
        /// arrives here as a plain status.
        /// </summary>
        private async Task<HostedFallbackResponse> RequestDirectResponseAsync(Uri uri, HttpMethod method, IDictionary<string, string> form, string authData, string endpointLabel, CancellationToken cancellationToken)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var request = NewRequest(method, uri, authData))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                if (form != null)
                {
                    request.Content = new FormUrlEncodedContent(form);
                }
                using (var response = await _apiClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                {
                    var result = new HostedFallbackResponse
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = await ReadLimitedAsync(response.Content, MaximumApiBytes, timeout.Token).ConfigureAwait(false)
                    };
                    HostedRequestDiagnostics.Write(endpointLabel, result.StatusCode, "direct-response");
                    return result;
                }
            }
        }

        /// <summary>
        /// Checks only GET responses with a 2xx status; other methods and statuses return without a
        /// check. A mismatch is thrown with a FormatException inside and without the business-error
        /// flag.
        /// </summary>
        private static void ValidateDirectGetResponse(HttpMethod method, byte[] bytes, int statusCode, string endpointLabel)
        {
            if (method != HttpMethod.Get || statusCode < 200 || statusCode >= 300) return;
            if (!IsExpectedApiResponse(bytes, statusCode, endpointLabel))
            {
                throw new HostedApiException(
                    "服务端返回了无效数据，请稍后重试。",
                    null,
                    new FormatException("DIRECT API GET schema mismatch."),
                    HostedRequestPolicy.HasResponseBody(bytes),
                    false);
            }
        }

        internal static bool AcceptsDirectApiGetForSelfTest(byte[] bytes, int statusCode, string endpointLabel)
        {
            try
            {
                ValidateDirectGetResponse(HttpMethod.Get, bytes, statusCode, endpointLabel);
                return true;
            }
            catch (HostedApiException)
            {
                return false;
            }
        }

        /// <summary>
        /// Raced path for read-only GETs. Each candidate answer is judged by ClassifyApiCandidate,
        /// and the direct request is supplied as a factory carrying the session's Authorization
        /// value.
        /// </summary>
        private async Task<object> RequestViaFallbackAsync(Uri uri, HttpMethod method, IDictionary<string, string> form, string authData, string endpointLabel, HostedFallbackCandidateSession session, CancellationToken cancellationToken)
        {
            var headers = RequestHeaders(authData);
            if (form != null)
            {
                using (var content = new FormUrlEncodedContent(form))
                {
                    await content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    headers["Content-Type"] = "application/x-www-form-urlencoded";
                }
            }

            HostedFallbackResponse response;
            if (method == HttpMethod.Get)
            {
                // A GET cannot race without a candidate session; RequestAsync always creates one
                // for read-only GETs.
                if (session == null) throw new ArgumentNullException("session");
                response = await _fallback.RequestValidatedGetAsync(uri, headers, candidate => ClassifyApiCandidate(candidate, endpointLabel), session, endpointLabel, cancellationToken, MaximumApiBytes, token => RequestDirectResponseAsync(uri, HttpMethod.Get, null, authData, endpointLabel, token)).ConfigureAwait(false);
            }
            else
            {
                // Writes must go through RequestWriteOnRacedRouteAsync, which picks a single route
                // without credentials first; reaching here with a POST is treated as a programming
                // error.
                throw new InvalidOperationException("写请求必须先通过无凭据竞速选择单一线路。");
            }
            HostedRequestDiagnostics.Write(endpointLabel, response.StatusCode, "builtin-response");
            // Same three-way handling as in RequestWriteOnRacedRouteAsync: an expected shape is
            // parsed, an error status or explicit error body is thrown as an API error, and
            // anything else is an invalid built-in response.
            if (!IsExpectedApiResponse(response.Body, response.StatusCode, endpointLabel))
            {
                if (response.StatusCode >= 400 || IsExplicitApiError(response.Body))
                {
                    return ParseApiResponse(response.Body, response.StatusCode, false);
                }
                throw new HostedFallbackUnavailableException("内置网络通道返回了无效的服务响应。", HostedFallbackFailureStage.InvalidResponse);
            }
            return ParseApiResponse(response.Body, response.StatusCode, response.StatusCode >= 200 && response.StatusCode < 300);
        }

        /// <summary>
        /// Follows subscription redirects through the fallback service, one validated race per hop
        /// within one candidate session. At most three redirects are followed.
        /// </summary>
        private async Task<string> DownloadSubscriptionViaFallbackAsync(Uri initialUri, HostedFallbackCandidateSession session, CancellationToken cancellationToken)
        {
            var current = initialUri;
            for (var redirect = 0; redirect <= 3; redirect++)
            {
                // The hop's URI is copied to a per-iteration local so the classifier and direct
                // factory lambdas keep this hop's address after current moves to the next one.
                var requestUri = current;
                var response = await _fallback.RequestValidatedGetAsync(requestUri, RequestHeaders(null), candidate => ClassifySubscriptionCandidate(candidate, requestUri), session, "subscription.download", cancellationToken, MaximumSubscriptionBytes, token => DownloadSubscriptionDirectResponseAsync(requestUri, token)).ConfigureAwait(false);
                HostedRequestDiagnostics.Write("subscription.download", response.StatusCode, "builtin-response");
                if (IsRedirect(response.StatusCode))
                {
                    Uri next;
                    // A candidate redirect is accepted only when its target resolves to a URL that
                    // passes IsSafeSubscriptionUri, so this mostly catches the fourth redirect.
                    if (redirect == 3 || !TryResolveSafeRedirect(current, response, out next))
                    {
                        throw new HostedFallbackUnavailableException("内置网络通道返回了无效的订阅重定向。", HostedFallbackFailureStage.InvalidResponse);
                    }
                    current = next;
                    continue;
                }
                return DecodeAcceptedSubscriptionResponse(response);
            }
            throw new HostedFallbackUnavailableException("内置网络通道返回的订阅重定向次数过多。", HostedFallbackFailureStage.InvalidResponse);
        }

        /// <summary>
        /// Has no timeout of its own; DownloadSubscriptionDirectAsync passes a 20-second linked
        /// token, and the fallback race passes its own. Headers are copied so
        /// TryResolveSafeRedirect can read Location.
        /// </summary>
        private async Task<HostedFallbackResponse> DownloadSubscriptionDirectResponseAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var request = NewRequest(HttpMethod.Get, uri, null))
            using (var response = await _downloadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                    var result = new HostedFallbackResponse
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = await ReadLimitedAsync(response.Content, MaximumSubscriptionBytes, cancellationToken).ConfigureAwait(false)
                    };
                foreach (var h in response.Headers) { result.Headers[h.Key] = h.Value.ToList(); }
                // Content headers are copied after response headers, so a name present in both
                // keeps the content value.
                foreach (var h in response.Content.Headers) { result.Headers[h.Key] = h.Value.ToList(); }
                HostedRequestDiagnostics.Write("subscription.download", result.StatusCode, "direct-response");
                return result;
            }
        }

        /// <summary>
        /// Turns a final non-redirect response into YAML text. A 4xx becomes a HostedApiException
        /// with a mapped message, any other non-2xx (3xx or 5xx, for example) becomes an
        /// invalid-response fallback exception, and a 2xx body must be Clash-style YAML.
        /// </summary>
        private static string DecodeAcceptedSubscriptionResponse(HostedFallbackResponse response)
        {
            if (response == null) throw new HostedApiException("网络不通畅，请稍后重试", null, null, false, false);
            if (response.StatusCode >= 400 && response.StatusCode < 500)
            {
                throw CreateResponseException(response.Body, response.StatusCode);
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new HostedFallbackUnavailableException("订阅服务返回了无效错误响应。", HostedFallbackFailureStage.InvalidResponse);
            }
            try
            {
                return DecodeSubscription(response.Body, true);
            }
            catch (Exception exception)
            {
                // Empty, oversized, non-UTF-8 and non-YAML bodies all end up as the same format
                // message.
                throw new HostedApiException("服务端返回的节点配置格式不正确。", null, exception, false, false);
            }
        }

        /// <summary>
        /// Decides whether a raced API answer counts. A 2xx must have the endpoint's expected
        /// shape, and a 4xx counts only with an explicit error body, so a real rejection such as a
        /// bad session ends the race. Null, 3xx, 5xx and a bare 4xx ask for another candidate.
        /// </summary>
        private static HostedFallbackCandidateDecision ClassifyApiCandidate(HostedFallbackResponse response, string endpointLabel)
        {
            if (response == null) return HostedFallbackCandidateDecision.Retry;
            if (response.StatusCode >= 200 && response.StatusCode < 300)
            {
                return IsExpectedApiResponse(response.Body, response.StatusCode, endpointLabel) ? HostedFallbackCandidateDecision.Accept : HostedFallbackCandidateDecision.Retry;
            }
            if (response.StatusCode >= 400 && response.StatusCode < 500 && IsExplicitApiError(response.Body)) return HostedFallbackCandidateDecision.Accept;
            return HostedFallbackCandidateDecision.Retry;
        }

        /// <summary>
        /// The preflight accepts only a 2xx guest config that passes IsStrictGuestConfigMap. An
        /// error page or unrelated JSON from a candidate cannot win the route the write will use.
        /// </summary>
        private static HostedFallbackCandidateDecision ClassifyWritePreflightCandidate(HostedFallbackResponse response)
        {
            return response != null && response.StatusCode >= 200 && response.StatusCode < 300 && IsExpectedApiResponse(response.Body, response.StatusCode, "guest.config")
                ? HostedFallbackCandidateDecision.Accept
                : HostedFallbackCandidateDecision.Retry;
        }

        /// <summary>
        /// Subscription candidates count when they redirect to a URL that passes
        /// IsSafeSubscriptionUri, when a 2xx body parses as the expected YAML, or when a 4xx
        /// carries an explicit API error. Everything else is retried.
        /// </summary>
        private static HostedFallbackCandidateDecision ClassifySubscriptionCandidate(HostedFallbackResponse response, Uri currentUri)
        {
            if (response == null) return HostedFallbackCandidateDecision.Retry;
            if (IsRedirect(response.StatusCode))
            {
                Uri next;
                return TryResolveSafeRedirect(currentUri, response, out next) ? HostedFallbackCandidateDecision.Accept : HostedFallbackCandidateDecision.Retry;
            }
            if (response.StatusCode >= 200 && response.StatusCode < 300)
            {
                try { DecodeSubscription(response.Body, true); return HostedFallbackCandidateDecision.Accept; }
                catch { return HostedFallbackCandidateDecision.Retry; }
            }
            if (response.StatusCode >= 400 && response.StatusCode < 500 && IsExplicitApiError(response.Body)) return HostedFallbackCandidateDecision.Accept;
            return HostedFallbackCandidateDecision.Retry;
        }

        /// <summary>
        /// Location may be relative and is resolved against the current URL, so "/next" on the
        /// current host becomes that path on the same host. The result must still pass
        /// IsSafeSubscriptionUri.
        /// </summary>
        private static bool TryResolveSafeRedirect(Uri current, HostedFallbackResponse response, out Uri next)
        {
            next = null;
            var location = response == null ? null : response.Header("Location");
            return current != null && !string.IsNullOrWhiteSpace(location) &&
                   Uri.TryCreate(current, location, out next) && IsSafeSubscriptionUri(next);
        }

        /// <summary>
        /// Accepts only absolute https URLs on port 443 with a host, no user info and no fragment.
        /// localhost and any *.localhost name are refused, and a trailing dot is trimmed first so
        /// "localhost." is refused too. IP literals must be public per IpPoolService, while host
        /// names pass without being resolved here.
        /// </summary>
        private static bool IsSafeSubscriptionUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || string.IsNullOrWhiteSpace(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) return false;
            var host = (uri.DnsSafeHost ?? string.Empty).Trim().TrimEnd('.');
            if (host.Length == 0 || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) return false;
            IPAddress ip;
            return !IPAddress.TryParse(host, out ip) || IpPoolService.IsPublicAddressLiteral(host);
        }

        internal static bool IsSafeSubscriptionUriForSelfTest(Uri uri) { return IsSafeSubscriptionUri(uri); }

        /// <summary>
        /// Decodes with lenient UTF-8 and falls back to the raw text when the JSON parser throws
        /// FormatException. A failure throws a HostedApiException with a mapped message. On success
        /// it returns the "data" value when the body is an object with that key, otherwise the
        /// whole body: {"data":{"email":"x"}} yields the inner map, and {"ok":1} yields itself.
        /// </summary>
        private static object ParseApiResponse(byte[] bytes, int statusCode, bool success)
        {
            object body = null;
            var text = Encoding.UTF8.GetString(bytes ?? new byte[0]);
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    body = JsonHelper.Deserialize(text);
                }
                catch (FormatException)
                {
                    body = text;
                }
            }

            if (!success)
            {
                // Passes on whether the reply had a body and whether it held an explicit business
                // error; MayTryAnotherDomainAfterFailure and
                // ShouldUseDirectAfterSubscriptionBuiltinFailure read these flags.
                var errorMap = JsonHelper.ObjectMap(body);
                throw new HostedApiException(
                    ErrorMessage(body, (HttpStatusCode)statusCode),
                    statusCode,
                    null,
                    HostedRequestPolicy.HasResponseBody(bytes),
                    IsExplicitBusinessErrorMap(errorMap));
            }
            var map = JsonHelper.ObjectMap(body);
            object data;
            return map != null && map.TryGetValue("data", out data) ? data : body;
        }

        /// <summary>
        /// Strict shape check used before trusting any 2xx and when judging candidates. Invalid
        /// UTF-8, non-JSON, or a root that is not an object fails. A 2xx must contain "data" and
        /// pass the endpoint's rule, and a non-2xx passes only as an explicit business error.
        /// Example: 200 {"data":null} fails for user.info, while 401 {"message":"x"} passes.
        /// </summary>
        private static bool IsExpectedApiResponse(byte[] bytes, int statusCode, string endpointLabel)
        {
            try
            {
                var text = new UTF8Encoding(false, true).GetString(bytes ?? new byte[0]);
                var root = JsonHelper.ObjectMap(JsonHelper.Deserialize(text));
                if (root == null) return false;
                if (statusCode >= 200 && statusCode < 300)
                {
                    object data;
                    if (!root.TryGetValue("data", out data)) return false;
                    var map = JsonHelper.ObjectMap(data);
                    if (endpointLabel == "guest.config") return IsStrictGuestConfigMap(map);
                    // Login and subscription only need data to be an object. Labels without their
                    // own rule, such as logout, accept any data value, including null.
                    if (endpointLabel == "auth.login" || endpointLabel == "user.subscription") return map != null;
                    if (endpointLabel == "user.info")
                    {
                        // user.info needs at least one of these account fields. An object like
                        // {"data":{"foo":1}} is rejected.
                        var fields = new[] { "email", "transfer_enable", "expired_at", "plan_id", "banned" };
                        return map != null && fields.Any(map.ContainsKey);
                    }
                    return true;
                }
                return IsExplicitBusinessErrorMap(root);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The guest config must hold at least one of the four flags, each flag present must be
        /// boolean-like, and each listed text field present must be null or a string. Example:
        /// {"is_recaptcha":0,"logo":null} passes, while {"is_recaptcha":2} or {"logo":5} fails.
        /// </summary>
        private static bool IsStrictGuestConfigMap(IDictionary<string, object> map)
        {
            if (map == null) return false;
            var booleanKeys = new[] { "is_email_verify", "is_invite_force", "is_recaptcha", "recaptcha_enable" };
            if (!booleanKeys.Any(map.ContainsKey)) return false;
            foreach (var key in booleanKeys)
            {
                object value;
                if (map.TryGetValue(key, out value) && !IsBooleanLike(value)) return false;
            }
            foreach (var key in new[] { "app_description", "app_url", "logo", "recaptcha_site_key" })
            {
                object value;
                if (map.TryGetValue(key, out value) && value != null && !(value is string)) return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts a bool, an integer of any size that is 0 or 1, or a trimmed, case-insensitive
        /// "0", "1", "true" or "false". Floating-point numbers and other strings are rejected.
        /// </summary>
        private static bool IsBooleanLike(object value)
        {
            if (value is bool) return true;
            if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong)
            {
                var number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                return number == 0 || number == 1;
            }
            var text = value as string;
            if (text == null) return false;
            text = text.Trim().ToLowerInvariant();
            return text == "0" || text == "1" || text == "true" || text == "false";
        }

        /// <summary>
        /// Strict UTF-8 plus JSON parse. Any decoding or parsing failure simply means no explicit
        /// error.
        /// </summary>
        private static bool IsExplicitApiError(byte[] bytes)
        {
            try
            {
                var text = new UTF8Encoding(false, true).GetString(bytes ?? new byte[0]);
                var map = JsonHelper.ObjectMap(JsonHelper.Deserialize(text));
                return IsExplicitBusinessErrorMap(map);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An error is explicit when message, error or errors yields non-empty text, searched
        /// through nested objects and lists, or when banned, disabled or suspended is boolean true.
        /// </summary>
        private static bool IsExplicitBusinessErrorMap(IDictionary<string, object> map)
        {
            if (map == null) return false;
            foreach (var key in new[] { "message", "error", "errors" })
            {
                if (!string.IsNullOrEmpty(FirstErrorText(Get(map, key), 0))) return true;
            }
            return IsExplicitTrue(Get(map, "banned")) ||
                   IsExplicitTrue(Get(map, "disabled")) ||
                   IsExplicitTrue(Get(map, "suspended"));
        }

        /// <summary>
        /// All callers here pass true, so an empty, oversized or badly shaped body throws
        /// FormatException. With false, the same checks throw HostedApiException and the YAML shape
        /// is not checked. Strict UTF-8 throws DecoderFallbackException on invalid bytes.
        /// </summary>
        private static string DecodeSubscription(byte[] bytes, bool requireExpectedYaml)
        {
            if (bytes == null || bytes.Length == 0)
            {
                if (requireExpectedYaml)
                {
                    throw new FormatException("订阅内容为空。");
                }
                throw new HostedApiException("服务端返回的节点配置为空。", null, null, false, false);
            }
            if (bytes.Length > MaximumSubscriptionBytes)
            {
                if (requireExpectedYaml)
                {
                    throw new FormatException("订阅内容过大。");
                }
                throw new HostedApiException("服务端返回的节点配置过大。", null, null, false, false);
            }
            var text = new UTF8Encoding(false, true).GetString(bytes);
            if (requireExpectedYaml && !IsExpectedSubscriptionYaml(text))
            {
                throw new FormatException("订阅内容不是有效的 Clash YAML。");
            }
            return text;
        }

        /// <summary>
        /// Parses with YamlDotNet into plain objects. The top level must be a mapping with a
        /// "proxies" sequence or a "proxy-providers" mapping, with keys matched case-sensitively.
        /// Any parse failure returns false.
        /// </summary>
        private static bool IsExpectedSubscriptionYaml(string text)
        {
            try
            {
                var root = new DeserializerBuilder().Build().Deserialize<object>(text) as IDictionary;
                if (root == null) return false;
                foreach (DictionaryEntry entry in root)
                {
                    var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture);
                    if (string.Equals(key, "proxies", StringComparison.Ordinal) &&
                        entry.Value is IList && !(entry.Value is string)) return true;
                    if (string.Equals(key, "proxy-providers", StringComparison.Ordinal) &&
                        entry.Value is IDictionary) return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsExpectedSubscriptionYamlForSelfTest(string text)
        {
            return IsExpectedSubscriptionYaml(text);
        }

        internal static bool IsExpectedApiResponseForSelfTest(byte[] bytes, int statusCode, string endpointLabel)
        {
            return IsExpectedApiResponse(bytes, statusCode, endpointLabel);
        }

        internal static HostedFallbackCandidateDecision ClassifyApiCandidateForSelfTest(HostedFallbackResponse response, string endpointLabel)
        {
            return ClassifyApiCandidate(response, endpointLabel);
        }

        internal static HostedFallbackCandidateDecision ClassifySubscriptionCandidateForSelfTest(HostedFallbackResponse response, Uri currentUri)
        {
            return ClassifySubscriptionCandidate(response, currentUri);
        }

        /// <summary>
        /// Mirrors the headers NewRequest sets, so built-in and direct requests present the same
        /// Accept, User-Agent and Cache-Control. authData is sent as the Authorization value with
        /// no scheme prefix.
        /// </summary>
        private static Dictionary<string, string> RequestHeaders(string authData)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Accept", "application/json" },
                { "User-Agent", "Outline-lat-6.1.2-Windows-6.1.2" },
                { "Cache-Control", "no-cache" }
            };
            if (!string.IsNullOrWhiteSpace(authData)) headers["Authorization"] = authData;
            return headers;
        }

        /// <summary>
        /// Only these five codes are followed; 300 and 304 are treated as ordinary non-2xx
        /// responses.
        /// </summary>
        private static bool IsRedirect(int statusCode)
        {
            return statusCode == 301 || statusCode == 302 || statusCode == 303 ||
                   statusCode == 307 || statusCode == 308;
        }

        /// <summary>
        /// Both clients are built with redirects off so each hop is checked by hand, with the
        /// system proxy bypassed, gzip/deflate decoding and a 20-second client timeout on top of
        /// the per-call linked timeouts.
        /// </summary>
        private static HttpClient NewClient(bool redirects)
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = redirects,
                MaxAutomaticRedirections = 3,
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(20);
            return client;
        }

        private static HttpRequestMessage NewRequest(HttpMethod method, Uri uri, string authData)
        {
            var request = new HttpRequestMessage(method, uri);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", "Outline-lat-6.1.2-Windows-6.1.2");
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
            if (!string.IsNullOrWhiteSpace(authData))
            {
                request.Headers.TryAddWithoutValidation("Authorization", authData);
            }
            return request;
        }

        /// <summary>
        /// Rejects early when Content-Length already exceeds the cap, then counts bytes while
        /// streaming because the header may be absent. A chunk that would push the total past the
        /// cap throws before it is written: with the 2 MiB cap, a total of 2,097,153 bytes fails.
        /// </summary>
        private static async Task<byte[]> ReadLimitedAsync(HttpContent content, int maximumBytes, CancellationToken cancellationToken)
        {
            var length = content.Headers.ContentLength;
            if (length.HasValue && length.Value > maximumBytes)
            {
                throw new HostedApiException("服务端返回的数据过大。", null, null, false, false);
            }

            using (var input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[8192];
                while (true)
                {
                    var read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }
                    if (output.Length + read > maximumBytes)
                    {
                        throw new HostedApiException("服务端返回的数据过大。", null, null, false, false);
                    }
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Used on the unwrapped data payload. A scalar or list where an object is expected gives
        /// the format error.
        /// </summary>
        private static IDictionary<string, object> RequireMap(object value)
        {
            var map = JsonHelper.ObjectMap(value);
            if (map == null)
            {
                throw new HostedApiException("服务端返回的数据格式不正确。", null, null, false, false);
            }
            return map;
        }

        private static object Get(IDictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Picks the user message in this order: a ban flag, then text from message, error or
        /// errors run through NormalizeErrorText, then a plain-text body reduced by
        /// NormalizeUnstructuredError, then the HTTP status, then a generic server message.
        /// Example: an empty 401 gives the wrong email-or-password message.
        /// </summary>
        private static string ErrorMessage(object body, HttpStatusCode status)
        {
            var map = JsonHelper.ObjectMap(body);
            if (map != null)
            {
                if (IsExplicitTrue(Get(map, "banned")) ||
                    IsExplicitTrue(Get(map, "disabled")) ||
                    IsExplicitTrue(Get(map, "suspended")))
                {
                    return "该账户已被停止使用";
                }
                foreach (var key in new[] { "message", "error", "errors" })
                {
                    var text = FirstErrorText(Get(map, key), 0);
                    if (!string.IsNullOrEmpty(text))
                    {
                        return NormalizeErrorText(text, status);
                    }
                }
            }

            var plainText = body as string;
            if (!string.IsNullOrWhiteSpace(plainText))
            {
                return NormalizeUnstructuredError(plainText.Trim());
            }

            if (status == HttpStatusCode.Unauthorized)
            {
                return "邮箱或密码错误";
            }
            // A 403 without usable text gets a generic message. A 403 with error text becomes the
            // account-stopped message in NormalizeErrorText.
            if (status == HttpStatusCode.Forbidden)
            {
                return "服务端响应异常，请稍后重试";
            }
            if (status == HttpStatusCode.BadRequest || status == (HttpStatusCode)422)
            {
                return "提交的信息有误，请检查后重试";
            }
            if (status == HttpStatusCode.NotFound)
            {
                return "请求的服务接口不存在，请稍后重试";
            }
            if (status == HttpStatusCode.RequestTimeout)
            {
                return "网络不通畅，请稍后重试";
            }
            if (status == HttpStatusCode.Conflict)
            {
                return "请求状态已发生变化，请刷新后重试";
            }
            if ((int)status == 429)
            {
                return "请求过于频繁，请稍后重试";
            }
            return "服务端暂时不可用，请稍后重试";
        }

        /// <summary>
        /// Raw text bodies, such as HTML error pages, are never shown. They map to either the
        /// temporarily-unavailable message or the generic server-response message.
        /// </summary>
        private static string NormalizeUnstructuredError(string text)
        {
            var value = (text ?? string.Empty).ToLowerInvariant();
            if (value.Contains("temporarily unavailable") ||
                value.Contains("service unavailable") ||
                value.Contains("internal server error") ||
                value.Contains("upstream connect error"))
            {
                return "服务端暂时不可用，请稍后重试";
            }
            return "服务端响应异常，请稍后重试";
        }

        /// <summary>
        /// Same body handling and flags as the failure branch of ParseApiResponse, but returns the
        /// exception so DecodeAcceptedSubscriptionResponse can throw it.
        /// </summary>
        private static HostedApiException CreateResponseException(byte[] bytes, int statusCode)
        {
            object body = null;
            var text = Encoding.UTF8.GetString(bytes ?? new byte[0]);
            if (!string.IsNullOrWhiteSpace(text))
            {
                try { body = JsonHelper.Deserialize(text); }
                catch (FormatException) { body = text; }
            }
            return new HostedApiException(ErrorMessage(body, (HttpStatusCode)statusCode), statusCode, null, HostedRequestPolicy.HasResponseBody(bytes), IsExplicitBusinessErrorMap(JsonHelper.ObjectMap(body)));
        }

        /// <summary>
        /// Only a JSON boolean true counts; 1, "true" and "1" do not.
        /// </summary>
        private static bool IsExplicitTrue(object value)
        {
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Finds the first non-empty error text. Strings are trimmed, objects try message, error
        /// and errors before their other values in enumeration order, lists go item by item, and
        /// other scalars go through StringValue. Recursion stops past depth 4. Example:
        /// {"errors":{"email":["bad"]}} gives "bad".
        /// </summary>
        private static string FirstErrorText(object value, int depth)
        {
            if (value == null || depth > 4) return string.Empty;
            var text = value as string;
            if (text != null) return text.Trim();

            var map = JsonHelper.ObjectMap(value);
            if (map != null)
            {
                foreach (var key in new[] { "message", "error", "errors" })
                {
                    var nested = FirstErrorText(Get(map, key), depth + 1);
                    if (!string.IsNullOrEmpty(nested)) return nested;
                }
                foreach (var item in map)
                {
                    var nested = FirstErrorText(item.Value, depth + 1);
                    if (!string.IsNullOrEmpty(nested)) return nested;
                }
                return string.Empty;
            }

            var list = JsonHelper.ObjectList(value);
            if (list != null)
            {
                foreach (var item in list)
                {
                    var nested = FirstErrorText(item, depth + 1);
                    if (!string.IsNullOrEmpty(nested)) return nested;
                }
                return string.Empty;
            }

            return JsonHelper.StringValue(value);
        }

        internal static HostedApiException CreateResponseExceptionForSelfTest(byte[] bytes, int statusCode)
        {
            return CreateResponseException(bytes, statusCode);
        }

        /// <summary>
        /// Sorts server text into fixed messages by keyword, and the order matters. Not-found
        /// phrases come first, then a 403 or ban words, then credential phrases, then password
        /// errors, then 401, rate limits and outages. Example: a 403 with "Password incorrect"
        /// becomes the account-stopped message.
        /// </summary>
        private static string NormalizeErrorText(string text, HttpStatusCode status)
        {
            var original = text ?? string.Empty;
            var lower = original.ToLowerInvariant();
            if (lower.Contains("account not found") || lower.Contains("user not found") ||
                lower.Contains("email not found") || lower.Contains("account does not exist") ||
                lower.Contains("user does not exist") || lower.Contains("email does not exist") ||
                lower.Contains("not registered") || lower.Contains("unregistered") ||
                original.Contains("账号不存在") || original.Contains("帐号不存在") ||
                original.Contains("账户不存在") || original.Contains("用户不存在") ||
                original.Contains("邮箱不存在") || original.Contains("账号未注册") ||
                original.Contains("帐号未注册") || original.Contains("账户未注册") ||
                original.Contains("邮箱未注册"))
            {
                return "账号未注册";
            }
            if (status == HttpStatusCode.Forbidden || lower.Contains("banned") ||
                lower.Contains("disabled") || lower.Contains("forbidden") ||
                lower.Contains("suspended") || lower.Contains("blocked") ||
                original.Contains("封禁") || original.Contains("停止使用") ||
                original.Contains("已禁用"))
            {
                return "该账户已被停止使用";
            }
            if (lower.Contains("incorrect email or password") ||
                lower.Contains("email or password is incorrect") ||
                lower.Contains("invalid credentials") ||
                lower.Contains("invalid login") || lower.Contains("incorrect email") ||
                original.Contains("账号或密码") || original.Contains("邮箱或密码"))
            {
                return "邮箱或密码错误";
            }
            // && binds tighter than ||, so "password" must appear with one of the failure words,
            // while the two Chinese phrases match on their own.
            if (lower.Contains("password") &&
                (lower.Contains("incorrect") || lower.Contains("wrong") ||
                 lower.Contains("invalid") || lower.Contains("mismatch") ||
                 lower.Contains("error")) ||
                original.Contains("密码错误") || original.Contains("密码不正确"))
            {
                return "密码错误";
            }
            if (status == HttpStatusCode.Unauthorized || lower.Contains("credential"))
            {
                return "邮箱或密码错误";
            }
            if (lower.Contains("too many") || lower.Contains("rate limit"))
            {
                return "请求过于频繁，请稍后重试";
            }
            if (lower.Contains("temporarily unavailable") || lower.Contains("service unavailable") ||
                lower.Contains("internal server error") || lower.Contains("upstream connect error"))
            {
                return "服务端暂时不可用，请稍后重试";
            }
            // Unmatched text is shown only when it contains Chinese characters; other text is
            // replaced by a generic message.
            return ContainsChinese(original) ? original : "服务端返回错误，请稍后重试";
        }

        private static bool ContainsChinese(string text)
        {
            var value = text ?? string.Empty;
            for (var index = 0; index < value.Length; index++)
            {
                var ch = value[index];
                // Tests the range from CJK Extension A through the end of the Unified Ideographs
                // block. CJK punctuation lies below it, so text with only such punctuation does
                // not count.
                if (ch >= 0x3400 && ch <= 0x9FFF) return true;
            }
            return false;
        }

        /// <summary>
        /// The label chooses the validation rule in IsExpectedApiResponse and tags diagnostics. The
        /// path is lowercased, so the getSubscribe case is written in lower case, and unknown paths
        /// get "api.other".
        /// </summary>
        private static string EndpointLabel(string path)
        {
            switch ((path ?? string.Empty).Trim().Trim('/').ToLowerInvariant())
            {
                case "api/v1/passport/auth/login": return "auth.login";
                case "api/v1/guest/comm/config": return "guest.config";
                case "api/v1/user/info": return "user.info";
                case "api/v1/user/getsubscribe": return "user.subscription";
                case "api/v1/user/logout": return "user.logout";
                default: return "api.other";
            }
        }

        /// <summary>
        /// Disposes only the two HttpClients this object created. The fallback service belongs to
        /// the caller and stays alive.
        /// </summary>
        public void Dispose()
        {
            _apiClient.Dispose();
            _downloadClient.Dispose();
        }
    }
}
