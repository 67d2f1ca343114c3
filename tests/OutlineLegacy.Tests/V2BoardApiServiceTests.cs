/*
 * Runs V2BoardApiService against the hosted server: login with a wrong and a right password,
 * account and subscription reads, logout, and subscription download. The first test reads the
 * domains with RemoteConfigService and passes them with a HostedFallbackService over an
 * IpPoolService. The second uses the client with no arguments.
 */
using System.Threading.Tasks;
using Outline.Legacy.Models;
using Outline.Legacy.Services;
using Xunit;

namespace OutlineLegacy.Tests
{
    public sealed class V2BoardApiServiceTests
    {
        /// <summary>
        /// Joined as the program joins it: domains from the remote configuration and the built-in
        /// route behind it. The served list puts the direct port first.
        /// </summary>
        [Fact]
        public async Task SignInReadsAccountAndSubscriptionUntilLogout()
        {
            var config = await new RemoteConfigService().FetchAsync();
            using (var pool = new IpPoolService())
            using (var fallback = new HostedFallbackService(pool))
            using (var api = new V2BoardApiService(config.Domains, fallback))
            {
                // A bad password surfaces as HostedApiException with the server's message and its
                // 400 status.
                var wrong = await Assert.ThrowsAsync<HostedApiException>(() => api.LoginAsync(StandInServer.Email, "wrong-password"));
                Assert.Equal("邮箱或密码错误", wrong.Message);
                Assert.Equal(400, wrong.StatusCode);

                // Spaces around the email are trimmed before login.
                var auth = await api.LoginAsync(" " + StandInServer.Email + " ", StandInServer.Password);
                Assert.False(auth.IsAdmin);
                var account = await api.GetAccountAsync(auth.AuthData);
                Assert.Equal(StandInServer.Email, account.Email);
                // 107374182400 bytes is 100 × 1073741824, that is 100 GiB.
                Assert.Equal(107374182400L, account.TransferEnable);
                Assert.Equal(1, account.PlanId);

                var subscription = await api.GetSubscriptionAsync(auth.AuthData);
                Assert.Equal("标准套餐", subscription.PlanName);
                // 5368709120 bytes is 5 GiB used.
                Assert.Equal(5368709120L, subscription.Used);
                Assert.True(subscription.HasUsablePlan);
                // The URL uses example.invalid without the 8443 port, plus the subscription token
                // returned at login.
                Assert.Equal("https://example.invalid/api/v1/client/subscribe?token=" + auth.SubscriptionToken, subscription.SubscribeUrl);

                await api.LogoutAsync(auth.AuthData);
                // After logout the same token is refused as unauthorized.
                var refused = await Assert.ThrowsAsync<HostedApiException>(() => api.GetAccountAsync(auth.AuthData));
                Assert.True(refused.IsUnauthorized);
            }
        }

        /// <summary>
        /// The stand-in serves the YAML only to a request that carries flag=meta.
        /// </summary>
        [Fact]
        public async Task SubscriptionDownloadReturnsTheServedYaml()
        {
            using (var api = new V2BoardApiService())
            {
                var yaml = await api.DownloadSubscriptionAsync("https://example.invalid/api/v1/client/subscribe?token=3f9c2b7e5a1d4c8f");
                // The download must match the data file text exactly.
                Assert.Equal(StandInServer.ReadData("subscription.yaml"), yaml);
                var refused = await Assert.ThrowsAsync<HostedApiException>(() => api.DownloadSubscriptionAsync("https://example.invalid/api/v1/client/subscribe?token=unknown"));
                // An unknown token is refused with 403 and the server's message.
                Assert.Equal(403, refused.StatusCode);
                Assert.Equal("该账户已被停止使用", refused.Message);
            }
        }
    }
}
