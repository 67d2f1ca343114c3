using System.Threading.Tasks;
using Outline.Legacy.Models;
using Outline.Legacy.Services;
using OutlineLegacy.ViewModels;
using Xunit;

namespace OutlineLegacy.Tests
{
    public sealed class MainViewModelTests
    {
        private static readonly SettingsStore Store = new SettingsStore(LegacyPaths.Settings);

        [Fact]
        public async Task StartWithStoredSessionLoadsUpdateAccountAndSubscription()
        {
            string authData;
            using (var api = new V2BoardApiService(new[] { "https://example.invalid:8443" }))
            {
                authData = (await api.LoginAsync(StandInServer.Email, StandInServer.Password)).AuthData;
            }
            Store.Save(new AppSettings { Email = StandInServer.Email }, authData);

            using (var viewModel = new MainViewModel())
            {
                await viewModel.InitializeAsync();
                Assert.Equal(string.Empty, viewModel.StatusText);
                Assert.True(viewModel.IsSignedIn);
                Assert.Equal("6.2.0", viewModel.Update.Version);
                Assert.Equal(StandInServer.Email, viewModel.Account.Email);
                Assert.Equal("标准套餐", viewModel.Subscription.PlanName);
            }
        }

        [Fact]
        public async Task StartWithRefusedSessionClearsIt()
        {
            Store.Save(new AppSettings { Email = StandInServer.Email }, "Bearer expired");
            using (var viewModel = new MainViewModel())
            {
                await viewModel.InitializeAsync();
                Assert.False(viewModel.IsSignedIn);
                Assert.Null(viewModel.Account);
                Assert.NotEqual(string.Empty, viewModel.StatusText);
            }
            Assert.Equal(string.Empty, Store.Load().AuthData);
            Assert.Equal(StandInServer.Email, Store.Load().Settings.Email);
        }
    }
}
