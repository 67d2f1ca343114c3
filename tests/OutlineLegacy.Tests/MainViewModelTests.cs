/*
 * Drives MainViewModel against the hosted server through its stored session and its sign-in and
 * sign-out commands. Each test first puts the settings file at LegacyPaths.Settings into a known
 * state through a SettingsStore. It then builds a view model, awaits InitializeAsync, and checks
 * the visible state and what the store holds afterwards. Commands run through RunAsync, which
 * waits for a command to become executable again rather than trusting Execute to finish
 * synchronously.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Outline.Legacy.Models;
using Outline.Legacy.Services;
using OutlineLegacy.ViewModels;
using Xunit;

namespace OutlineLegacy.Tests
{
    public sealed class MainViewModelTests
    {
        /// <summary>
        /// Same file the view model reads on start, so what a test saves here is the session it
        /// starts with.
        /// </summary>
        private static readonly SettingsStore Store = new SettingsStore(LegacyPaths.Settings);

        [Fact]
        public async Task StartWithStoredSessionLoadsUpdateAccountAndSubscription()
        {
            string authData;
            using (var api = new V2BoardApiService(new[] { "https://example.invalid:8443" }))
            {
                // A real login supplies a token the server accepts, so start-up has a live session
                // to reuse without a password.
                authData = (await api.LoginAsync(StandInServer.Email, StandInServer.Password)).AuthData;
            }
            Store.Save(new AppSettings { Email = StandInServer.Email }, authData);

            using (var viewModel = new MainViewModel())
            {
                await viewModel.InitializeAsync();
                // An empty status text is how a clean start shows. The next asserts confirm that
                // update, account and subscription all loaded.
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
            // The server refuses this token, so start-up must drop it from the store but keep the
            // email for the next sign-in.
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

        [Fact]
        public async Task WrongPasswordLeavesItSignedOutWithTheMessage()
        {
            // With no stored session InitializeAsync leaves the view model signed out, so the
            // command is what signs in.
            Store.ClearSession();
            using (var viewModel = new MainViewModel())
            {
                await viewModel.InitializeAsync();
                viewModel.Email = StandInServer.Email;
                viewModel.Password = "wrong-password";
                await RunAsync(viewModel.SignInCommand);
                Assert.False(viewModel.IsSignedIn);
                Assert.Equal("邮箱或密码错误", viewModel.StatusText);
            }
            // A failed sign-in writes no session.
            Assert.Equal(string.Empty, Store.Load().AuthData);
        }

        [Fact]
        public async Task SignInStoresTheSessionAndSignOutClearsIt()
        {
            Store.ClearSession();
            using (var viewModel = new MainViewModel())
            {
                await viewModel.InitializeAsync();
                // The leading space checks that the email is trimmed both for login and for
                // storage.
                viewModel.Email = " " + StandInServer.Email;
                viewModel.Password = StandInServer.Password;
                await RunAsync(viewModel.SignInCommand);
                Assert.True(viewModel.IsSignedIn);
                Assert.Equal(StandInServer.Email, viewModel.Account.Email);
                Assert.Equal("标准套餐", viewModel.Subscription.PlanName);
                var stored = Store.Load();
                Assert.Equal(StandInServer.Email, stored.Settings.Email);
                // Auth data is stored with its Bearer scheme, as the API calls take it.
                Assert.StartsWith("Bearer ", stored.AuthData);

                await RunAsync(viewModel.SignOutCommand);
                Assert.False(viewModel.IsSignedIn);
                Assert.Null(viewModel.Account);
                Assert.Equal(string.Empty, Store.Load().AuthData);
                using (var api = new V2BoardApiService(new[] { "https://example.invalid:8443" }))
                {
                    // Sign-out must end the session on the server too. The old token is refused as
                    // unauthorized, not only forgotten locally.
                    var refused = await Assert.ThrowsAsync<HostedApiException>(() => api.GetAccountAsync(stored.AuthData));
                    Assert.True(refused.IsUnauthorized);
                }
            }
        }

        /// <summary>
        /// A command raises CanExecuteChanged when its run ends, and is executable again then.
        /// </summary>
        private static Task RunAsync(ICommand command)
        {
            var done = new TaskCompletionSource<bool>();
            // The handler is attached before Execute, so an event raised during a synchronous run
            // is not missed. The CanExecute check skips the event raised when the command turns
            // busy.
            command.CanExecuteChanged += (sender, e) =>
            {
                if (command.CanExecute(null)) done.TrySetResult(true);
            };
            command.Execute(null);
            // TrySetResult ignores later events. If the command never becomes executable again,
            // the returned task never completes.
            return done.Task;
        }
    }
}
