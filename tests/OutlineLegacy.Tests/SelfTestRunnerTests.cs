/*
 * Runs the built-in self-checks and checks how HostedFallbackService splits a time budget between
 * a cached candidate and the original server.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Outline.Legacy.Services;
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
            // Twenty log lines, each beginning with PASS.
            Assert.Equal(20, log.Count);
            Assert.All(log, line => Assert.StartsWith("PASS ", line));
        }

        [Fact]
        public async Task ValidatedGetPlanSharesTheBudgetBetweenTheCachedCandidateAndTheOriginalServer()
        {
            // A clock that stands still: 45000 ms in all, 3000 kept for the direct call and 1000
            // for the refresh.
            var session = new HostedFallbackCandidateSession(() => 0, 45000, 3000, 1000);
            // Records the timeout handed to each attempt.
            var timeouts = new List<int>();
            // One cached candidate, and a resolver that finds none. The candidate answers 200 and
            // is accepted, so only one attempt is made and one timeout is recorded.
            var response = await HostedFallbackService.ExecuteValidatedGetPlanAsync(
                new[] { "1.1.1.1" },
                token => Task.FromResult<IList<string>>(new string[0]),
                "example.invalid",
                session,
                (candidate, timeout, token) =>
                {
                    timeouts.Add(timeout);
                    return Task.FromResult(new HostedFallbackResponse { StatusCode = 200 });
                },
                candidate => HostedFallbackCandidateDecision.Accept,
                CancellationToken.None);
            // 45000 - 3000 - 1000 leaves 41000. Less 2 × 25 gives 40950, and halving gives 20475
            // ms for this attempt.
            Assert.Equal(200, response.StatusCode);
            // Two slots share the 41000 ms left after both reserves, less 25 ms each.
            Assert.Equal(new[] { (41000 - 50) / 2 }, timeouts);
        }
    }
}
