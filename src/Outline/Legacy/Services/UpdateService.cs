/*
 * Checks a remote configuration for a newer Windows build than 6.1.2 and opens its download page.
 * CheckAsync fetches the configuration and hands it to CheckConfiguration, which compares versions
 * and decides whether the update is forced. The result goes back to OpenDownload, which launches
 * the URL only when an update is available and the URL is absolute https.
 */
using Outline.Legacy.Models;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
namespace Outline.Legacy.Services {
    public sealed class UpdateService {
        private readonly RemoteConfigService _remoteConfig;
        public UpdateService(RemoteConfigService remoteConfig) { if (remoteConfig == null) throw new ArgumentNullException("remoteConfig"); _remoteConfig = remoteConfig; }
        public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            // Cancellation is rethrown; any other fetch failure becomes a result that carries only
            // a message.
            RemoteConfiguration config; try { config = await _remoteConfig.FetchAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return new UpdateCheckResult { Message = "暂时无法检查更新，请稍后重试。" }; }
            return CheckConfiguration(config);
        }
        public UpdateCheckResult CheckConfiguration(RemoteConfiguration config) {
            if (config == null) return new UpdateCheckResult { Message = "暂时无法检查更新，请稍后重试。" };
            var windows = config.LegacyWindowsUpdate; if (windows == null) return new UpdateCheckResult { HasLegacyChannel = false, Message = "当前未配置 Windows 通用版更新通道。" };
            // 6.1.2 is the running version these checks are compared against.
            bool available = CompareVersions(windows.Version, "6.1.2") > 0;
            var minimum=!String.IsNullOrWhiteSpace(config.Update.MinimumVersion)&&CompareVersions(config.Update.MinimumVersion,"6.1.2")>0;
            // An update is forced only if it is newer; a minimum version above 6.1.2 forces it
            // even when the channel's Force flag is off.
            bool forced = available && (windows.Force || minimum);
            return new UpdateCheckResult { HasLegacyChannel = true, IsAvailable = available, IsForced = forced, Version = windows.Version, DownloadUrl = windows.Url, Changelog = config.Update.Changelog, Message = available ? "发现新版本 " + windows.Version : "已是最新版本。" };
        }
        public void OpenDownload(UpdateCheckResult result) {
            if (result == null || !result.IsAvailable || String.IsNullOrWhiteSpace(result.DownloadUrl)) throw new InvalidOperationException("当前没有可下载的 Windows 通用版更新。");
            // Only absolute https URLs are launched, through the shell's default handler.
            Uri uri; if (!Uri.TryCreate(result.DownloadUrl, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("更新下载地址无效，请联系管理员。");
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        /// <summary>
        /// Missing parts count as zero: "6.1" equals "6.1.0". Parts compare as numbers, so "6.1.10"
        /// vs "6.1.2" compares 10 with 2 and returns 1.
        /// </summary>
        public static int CompareVersions(string left,string right){var leftParts=ParseVersion(left);var rightParts=ParseVersion(right);var count=Math.Max(leftParts.Length,rightParts.Length);for(int i=0;i<count;i++){int a=i<leftParts.Length?leftParts[i]:0;int b=i<rightParts.Length?rightParts[i]:0;if(a!=b)return a.CompareTo(b);}return 0;}
        /// <summary>
        /// Text from the first '-' or '+' on is dropped, so "6.2.0-beta" gives [6,2,0]. Non-numeric
        /// or negative parts become 0, and null gives [0].
        /// </summary>
        private static int[] ParseVersion(string value){var clean=(value??String.Empty).Trim();int cut=clean.IndexOfAny(new[]{'-','+'});if(cut>=0)clean=clean.Substring(0,cut);return clean.Split('.').Select(part=>{int n;return Int32.TryParse(part,out n)&&n>=0?n:0;}).ToArray();}
    }
}
