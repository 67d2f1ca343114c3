/*
 * Tests that the hosted IP pool manifest is fetched, checked and cached in the data directory, and
 * that a cached copy with an altered payload is not trusted. The first test starts with no cache
 * file. It loads the manifest, rewrites the served subscription YAML and parses the result with
 * YamlDotNet to check the fallback group built for one node. A second service instance then reads
 * candidates from the cache file alone. The second test edits the cached payload and checks that
 * the cache is ignored while a fresh load still yields the served address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Outline.Legacy.Services;
using Xunit;
using YamlDotNet.Serialization;

namespace OutlineLegacy.Tests
{
    public sealed class IpPoolServiceTests
    {
        /// <summary>
        /// Cache file shared by both tests and by IpPoolService. Tests run one at a time, so
        /// deleting or rewriting it here cannot race another test.
        /// </summary>
        private static readonly string CachePath = Path.Combine(BrandConfig.DataDirectory, "hosted_ip_pool_manifest.json");

        [Fact]
        public async Task ServedManifestIsVerifiedCachedAndRewritesTheSubscription()
        {
            // Starting without a cache makes LoadManifestAsync fetch and write the file that the
            // second block reads back.
            File.Delete(CachePath);
            using (var pool = new IpPoolService())
            {
                var manifest = await pool.LoadManifestAsync();
                Assert.Equal(3, manifest.Version);
                Assert.Equal(new[] { "11.22.33.44", "11.22.33.45" }, manifest.Nodes["hk1.example.invalid"].Candidates.Select(item => item.Ip));

                var yaml = await pool.RewriteSubscriptionAsync(StandInServer.ReadData("subscription.yaml"));
                var root = new DeserializerBuilder().Build().Deserialize<Dictionary<string, object>>(yaml);
                var proxies = ((List<object>)root["proxies"]).Cast<Dictionary<object, object>>().ToList();
                // YamlDotNet returns nested mappings with object keys, so each entry is cast to
                // Dictionary<object, object> before it is looked up by name.
                var group = ((List<object>)root["proxy-groups"]).Cast<Dictionary<object, object>>().Single(item => (string)item["name"] == "香港 01");
                Assert.Equal("fallback", group["type"]);
                Assert.Equal("true", group["hidden"]);
                var members = ((List<object>)group["proxies"]).Cast<string>().ToList();
                // Three members: one proxy for each of the two candidate IPs, plus a last one that
                // keeps the original host name.
                Assert.Equal(3, members.Count);
                var first = proxies.Single(item => (string)item["name"] == members[0]);
                // The first member connects to the first candidate IP but keeps the host name in
                // servername.
                Assert.Equal("11.22.33.44", first["server"]);
                Assert.Equal("hk1.example.invalid", first["servername"]);
                Assert.Equal("hk1.example.invalid", proxies.Single(item => (string)item["name"] == members[2])["server"]);
                // The 日本 01 proxy still points at its own host name, so the rewrite leaves it as
                // it was.
                Assert.Contains(proxies, item => (string)item["name"] == "日本 01" && (string)item["server"] == "jp1.example.invalid");
            }
            // A new service reads the candidates from the cache without a fetch.
            using (var cached = new IpPoolService())
            {
                // Candidate IPs come first in manifest order, and the host name itself comes last.
                Assert.Equal(new[] { "11.22.33.44", "11.22.33.45", "hk1.example.invalid" }, cached.ResolveCachedServerCandidates("hk1.example.invalid"));
            }
        }

        [Fact]
        public async Task CachedEnvelopeWithAForgedPayloadIsIgnored()
        {
            using (var pool = new IpPoolService())
            {
                // This first load writes a genuine envelope to CachePath for the test to tamper
                // with.
                await pool.LoadManifestAsync();
            }
            var envelope = File.ReadAllText(CachePath);
            var payload = ReadPayload(envelope);
            // Only the payload changes. One address is swapped, then the bytes are encoded again
            // as unpadded base64url ('=' trimmed, '+' to '-', '/' to '_'), so the envelope still
            // parses and only its check can fail.
            var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("11.22.33.44", "11.22.33.99")))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The old payload string is replaced in place, so every other envelope field stays as
            // the service wrote it.
            File.WriteAllText(CachePath, envelope.Replace(ReadPayloadText(envelope), forged));

            using (var pool = new IpPoolService())
            {
                // With the forged cache the lookup gives only the host name, which shows the
                // cached candidates were rejected.
                Assert.Equal(new[] { "hk1.example.invalid" }, pool.ResolveCachedServerCandidates("hk1.example.invalid"));
                var manifest = await pool.LoadManifestAsync();
                Assert.Equal("11.22.33.44", manifest.Nodes["hk1.example.invalid"].Candidates[0].Ip);
            }
        }

        private static string ReadPayloadText(string envelope)
        {
            // The envelope is a JSON object whose payload field holds the encoded manifest.
            var map = (IDictionary<string, object>)JsonHelper.Deserialize(envelope);
            return (string)map["payload"];
        }

        private static byte[] ReadPayload(string envelope)
        {
            var text = ReadPayloadText(envelope).Replace('-', '+').Replace('_', '/');
            // Turns base64url back into standard base64 and pads it to a multiple of four. A
            // 10-character payload gets (4 - 2) % 4 = 2 '=' characters, and a 12-character one
            // gets (4 - 0) % 4 = 0.
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }
    }
}
