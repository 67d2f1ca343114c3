using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Outline.Legacy.Models;

namespace Outline.Legacy.Services
{
    /// <summary>
    /// Fetches the hosted remote configuration: the panel domains and the update channel.
    /// </summary>
    public sealed class RemoteConfigService
    {
        private readonly HttpClient _http;

        public RemoteConfigService()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Fetched straight from the server, like the IP-pool manifest, so a proxy left behind
            // by this app cannot answer for it.
            _http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false
            }) { Timeout = TimeSpan.FromSeconds(15) };
        }

        /// <summary>
        /// A failed status or a body that is not a JSON object throws; UpdateService turns either
        /// into its own message.
        /// </summary>
        public async Task<RemoteConfiguration> FetchAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, BrandConfig.RemoteConfigUrl))
            {
                request.Headers.TryAddWithoutValidation("User-Agent", "Outline-lat-6.1.2-Windows-6.1.2");
                request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException("远程配置获取失败（" + (int)response.StatusCode + "）。");
                    }
                    var bytes = await IpPoolService.ReadBoundedContentAsync(response.Content, JsonHelper.MaximumJsonLength, cancellationToken).ConfigureAwait(false);
                    var root = JsonHelper.ObjectMap(JsonHelper.Deserialize(new UTF8Encoding(false, true).GetString(bytes)));
                    if (root == null)
                    {
                        throw new FormatException("服务器返回的数据格式不正确。");
                    }
                    return new JavaScriptSerializer().Deserialize<RemoteConfiguration>(JsonHelper.Serialize(root)) ?? new RemoteConfiguration();
                }
            }
        }

        /// <summary>
        /// Keeps scheme, host, port and path of an absolute https URL, without a trailing slash;
        /// anything else gives an empty string. "https://a.example/panel/" becomes
        /// "https://a.example/panel".
        /// </summary>
        public static string NormalizeHttpsBaseUrl(string value)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value)
                || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || string.IsNullOrWhiteSpace(uri.Host))
            {
                return string.Empty;
            }
            return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }
    }
}
