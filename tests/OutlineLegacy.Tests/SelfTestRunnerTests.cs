using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace OutlineLegacy.Tests
{
    public sealed class SelfTestRunnerTests
    {
        [Fact]
        public async Task BuiltInChecksAllPass()
        {
            var log = new List<string>();
            var failures = await SelfTestRunner.RunChecksAsync(log);
            Assert.Empty(failures);
            Assert.Equal(20, log.Count);
            Assert.All(log, line => Assert.StartsWith("PASS ", line));
        }
    }
}
