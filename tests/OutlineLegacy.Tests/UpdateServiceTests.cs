/*
 * Checks UpdateService.CheckConfiguration on hand-built configurations that offer a legacy Windows
 * version and a minimum version.
 */
using Outline.Legacy.Models;
using Outline.Legacy.Services;
using Xunit;

namespace OutlineLegacy.Tests
{
    public sealed class UpdateServiceTests
    {
        /// <summary>
        /// Builds a configuration whose legacy Windows channel offers version and whose required
        /// minimum is minimum.
        /// </summary>
        private static RemoteConfiguration Offer(string version, string minimum)
        {
            var config = new RemoteConfiguration();
            config.Update.MinimumVersion = minimum;
            config.Update.LegacyWindows = new PlatformUpdate { Version = version, Url = "https://example.invalid/download" };
            return config;
        }

        [Fact]
        public void NewerLegacyVersionIsOfferedAndForcedOnlyAboveTheMinimum()
        {
            var updates = new UpdateService(new RemoteConfigService());
            // 6.1.10 counts as newer even though it sorts below 6.1.2 as text, so versions are
            // compared part by part as numbers.
            var offered = updates.CheckConfiguration(Offer("6.1.10", "6.1.2"));
            Assert.True(offered.IsAvailable);
            Assert.False(offered.IsForced);
            Assert.Equal("发现新版本 6.1.10", offered.Message);

            // The update is forced once the minimum 6.1.3 is above the running version.
            Assert.True(updates.CheckConfiguration(Offer("6.2.0", "6.1.3")).IsForced);
            // Offering 6.1.2 is not newer, so nothing is offered or forced, even though the
            // minimum is higher.
            var current = updates.CheckConfiguration(Offer("6.1.2", "6.1.3"));
            Assert.False(current.IsAvailable);
            Assert.False(current.IsForced);
        }

        [Fact]
        public void MissingLegacyChannelGivesItsMessage()
        {
            // A default RemoteConfiguration has no legacy channel.
            var result = new UpdateService(new RemoteConfigService()).CheckConfiguration(new RemoteConfiguration());
            Assert.False(result.HasLegacyChannel);
            Assert.Equal("当前未配置 Windows 通用版更新通道。", result.Message);
        }
    }
}
