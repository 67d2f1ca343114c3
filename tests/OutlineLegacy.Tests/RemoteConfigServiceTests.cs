/*
 * Checks that RemoteConfigService reads the served domain list and update offers, that
 * UpdateService turns them into a non-forced offer, and how base URLs are normalized.
 */
using System.Threading.Tasks;
using Outline.Legacy.Services;
using Xunit;

namespace OutlineLegacy.Tests
{
    public sealed class RemoteConfigServiceTests
    {
        [Fact]
        public async Task ServedDomainsAndUpdateAreRead()
        {
            var remote = new RemoteConfigService();
            var config = await remote.FetchAsync();
            // Domains keep their served order, with the direct port first.
            Assert.Equal(new[] { "https://example.invalid:8443", "https://example.invalid" }, config.Domains);
            Assert.Equal("6.2.0", config.LegacyWindowsUpdate.Version);
            Assert.Equal("修复已知问题。", config.Update.Changelog);

            var update = await new UpdateService(remote).CheckAsync();
            Assert.True(update.IsAvailable);
            Assert.False(update.IsForced);
            Assert.Equal("https://example.invalid/download/OutlineLegacy-6.2.0.zip", update.DownloadUrl);
        }

        [Theory]
        [InlineData(" https://example.invalid:8443/panel/?a=1 ", "https://example.invalid:8443/panel")]
        [InlineData("https://example.invalid", "https://example.invalid")]
        [InlineData("http://example.invalid", "")]
        [InlineData("example.invalid", "")]
        [InlineData(null, "")]
        public void BaseUrlIsHttpsWithoutTrailingSlash(string value, string expected)
        {
            // The rows show the rules: input is trimmed, only https is kept, the query and
            // trailing slash are dropped and the path is kept. Plain http, a missing scheme and
            // null all give an empty string.
            Assert.Equal(expected, RemoteConfigService.NormalizeHttpsBaseUrl(value));
        }
    }
}
