/*
 * Holds the main window's state and commands, and builds the service chain they use. The IP pool
 * feeds the fallback service, which the API client uses, while update checks read the remote
 * configuration. InitializeAsync restores the stored session, applies the remote panel domains and
 * loads the account. ConnectAsync downloads and rewrites the subscription, has a throwaway core
 * validate it, starts the proxy core, optionally sets the system proxy, then lists nodes and polls
 * traffic. DisconnectAsync, ShutdownSynchronously and core exits all tear down through
 * ReleaseConnection. Changes to IsConnected, Subscription and Update refresh which commands can
 * run.
 */
namespace OutlineLegacy.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Outline.Legacy.Models;
using Outline.Legacy.Services;

/// <summary>
/// State and commands of the main window. No WPF type is used here, so the logic also runs where
/// only the services do.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Reads and writes the settings file together with the stored session token.
    /// </summary>
    private readonly SettingsStore _settingsStore = new SettingsStore(LegacyPaths.Settings);
    private readonly RemoteConfigService _remoteConfig = new RemoteConfigService();
    private readonly IpPoolService _ipPool = new IpPoolService();
    /// <summary>
    /// Set in the constructor, because a field initializer cannot read the other instance fields
    /// these services are built from.
    /// </summary>
    private readonly HostedFallbackService _fallback;
    private readonly V2BoardApiService _api;
    private readonly UpdateService _updates;
    // The UI thread's context; CoreExited is raised off it and is posted back.
    private readonly SynchronizationContext _context = SynchronizationContext.Current;
    private readonly AsyncRelayCommand _connectCommand;
    /// <summary>
    /// Replaced by the stored settings in InitializeAsync.
    /// </summary>
    private AppSettings _settings = new AppSettings();
    /// <summary>
    /// An empty string means signed out; SetAuthData keeps it non-null.
    /// </summary>
    private string _authData = string.Empty;
    private string _email = string.Empty;
    private HostedAccount _account;
    private HostedSubscription _subscription;
    private UpdateCheckResult _update;
    private string _statusText = string.Empty;
    private string _trafficText = string.Empty;
    private bool _connected;
    /// <summary>
    /// The running proxy core, or null. HandleCoreExited compares the exiting core with it by
    /// reference.
    /// </summary>
    private CoreClient _core;
    private CancellationTokenSource _trafficPolling;
    /// <summary>
    /// True only while this run has enabled the system proxy, so a proxy this run did not set is
    /// never cleared.
    /// </summary>
    private bool _systemProxySet;

    public MainViewModel()
    {
        // Built in dependency order: the pool, then the fallback service that uses it, then the
        // API client that uses the fallback.
        _fallback = new HostedFallbackService(_ipPool);
        _api = new V2BoardApiService(null, _fallback);
        _updates = new UpdateService(_remoteConfig);
        SignInCommand = new AsyncRelayCommand(SignInAsync);
        SignOutCommand = new AsyncRelayCommand(SignOutAsync);
        // One command both connects and disconnects, chosen by IsConnected when it runs.
        _connectCommand = new AsyncRelayCommand(() => IsConnected ? DisconnectAsync() : ConnectAsync(), CanToggleConnection);
        // The parameter form of the predicate, because node selection receives the clicked node as
        // its parameter.
        SelectNodeCommand = new AsyncRelayCommand(SelectNodeAsync, _ => IsConnected);
        TestDelayCommand = new AsyncRelayCommand(TestDelayAsync, () => IsConnected);
        DownloadUpdateCommand = new AsyncRelayCommand(DownloadUpdateAsync);
    }

    public AsyncRelayCommand SignInCommand { get; }
    public AsyncRelayCommand SignOutCommand { get; }
    public AsyncRelayCommand ConnectCommand => _connectCommand;
    public AsyncRelayCommand SelectNodeCommand { get; }
    public AsyncRelayCommand TestDelayCommand { get; }
    public AsyncRelayCommand DownloadUpdateCommand { get; }
    public ObservableCollection<NodeItemViewModel> Nodes { get; } = new ObservableCollection<NodeItemViewModel>();

    /// <summary>
    /// Signed in exactly when a session token is held.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrEmpty(_authData);
    public bool IsSignedOut => !IsSignedIn;
    public string Email { get => _email; set => Set(ref _email, value ?? string.Empty, nameof(Email)); }
    /// <summary>
    /// Set by the window from its PasswordBox; never raised back to it.
    /// </summary>
    public string Password { get; set; }
    public HostedAccount Account { get => _account; private set => Set(ref _account, value, nameof(Account)); }
    public HostedSubscription Subscription
    {
        get => _subscription;
        private set
        {
            // The dependent texts and the connect command's state are refreshed only when Set
            // reports a change.
            if (!Set(ref _subscription, value, nameof(Subscription))) return;
            OnPropertyChanged(nameof(UsageText));
            OnPropertyChanged(nameof(ExpiryText));
            _connectCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// Example: 1536 bytes used shows as 1.50 KB.
    /// </summary>
    public string UsageText => _subscription == null ? string.Empty : "已用 " + FormatBytes(_subscription.Used) + " · 剩余 " + FormatBytes(_subscription.Remaining);
    /// <summary>
    /// ExpiredAt is in Unix seconds; 0 or less shows as no expiry. Example: 86400 is 1970-01-02
    /// UTC, shown as a date in local time.
    /// </summary>
    public string ExpiryText => _subscription == null ? string.Empty : _subscription.ExpiredAt <= 0 ? "长期有效" : _subscription.IsExpired ? "已过期" :
        "到期时间 " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_subscription.ExpiredAt).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// A forced update blocks connecting, so the connect command's state is refreshed when Update
    /// changes.
    /// </summary>
    public UpdateCheckResult Update { get => _update; private set { if (Set(ref _update, value, nameof(Update))) _connectCommand.RaiseCanExecuteChanged(); } }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value ?? string.Empty, nameof(StatusText)); }
    public string TrafficText { get => _trafficText; private set => Set(ref _trafficText, value ?? string.Empty, nameof(TrafficText)); }
    public bool IsConnected
    {
        get => _connected;
        private set
        {
            // Only a real change notifies ConnectText and re-evaluates all three
            // connection-dependent commands.
            if (!Set(ref _connected, value, nameof(IsConnected))) return;
            OnPropertyChanged(nameof(ConnectText));
            _connectCommand.RaiseCanExecuteChanged();
            SelectNodeCommand.RaiseCanExecuteChanged();
            TestDelayCommand.RaiseCanExecuteChanged();
        }
    }
    public string ConnectText => _connected ? "断开连接" : "连接";

    /// <summary>
    /// Each step reports its own error in StatusText and the start goes on; an unauthorized answer
    /// clears the stored session.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The stored settings and token are applied before any network call, so the window shows
        // the saved email straight away.
        var stored = _settingsStore.Load();
        _settings = stored.Settings;
        Email = _settings.Email;
        SetAuthData(stored.AuthData);
        try
        {
            var config = await _remoteConfig.FetchAsync();
            _api.SetDomains(config.Domains);
            // Checks for an update only when automatic updates are enabled; otherwise Update keeps
            // its previous value.
            if (_settings.AutoUpdate) Update = _updates.CheckConfiguration(config);
        }
        catch (Exception)
        {
            StatusText = "暂时无法获取服务配置，请稍后重试。";
        }
        // Runs whether or not the remote configuration arrived.
        if (IsSignedIn) await LoadAccountAsync();
    }

    private async Task LoadAccountAsync()
    {
        try
        {
            // Account first, then subscription. If the account call throws, the subscription is
            // not loaded.
            Account = await _api.GetAccountAsync(_authData);
            Subscription = await _api.GetSubscriptionAsync(_authData);
        }
        catch (Exception e)
        {
            var api = e as HostedApiException;
            if (api != null && api.IsUnauthorized)
            {
                // Only an unauthorized answer ends the stored session; other errors keep it for a
                // later attempt.
                _settingsStore.ClearSession(_settings);
                SetAuthData(string.Empty);
            }
            StatusText = e.Message;
        }
    }

    private async Task SignInAsync()
    {
        try
        {
            StatusText = string.Empty;
            var auth = await _api.LoginAsync(Email, Password);
            // The trimmed email is stored only after the login has succeeded.
            _settings.Email = Email.Trim();
            // The token is persisted before it is used, so a restart after sign-in finds the
            // session.
            _settingsStore.Save(_settings, auth.AuthData);
            SetAuthData(auth.AuthData);
            await LoadAccountAsync();
        }
        catch (Exception e)
        {
            StatusText = e.Message;
        }
    }

    private async Task SignOutAsync()
    {
        // Disconnects before signing out, so no core keeps running on the old subscription.
        await DisconnectAsync();
        // A failed logout call is only logged; the local session is cleared regardless.
        try { await _api.LogoutAsync(_authData); }
        catch (Exception e) { CrashLog.Write("logout", e); }
        _settingsStore.ClearSession(_settings);
        SetAuthData(string.Empty);
        Account = null;
        Subscription = null;
        StatusText = string.Empty;
    }

    private void SetAuthData(string authData)
    {
        _authData = authData ?? string.Empty;
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsSignedOut));
    }

    private bool CanToggleConnection()
    {
        // Once connected, toggling is always allowed, so disconnecting never waits on the
        // subscription or an update.
        return IsConnected || (_subscription != null && _subscription.HasUsablePlan && (_update == null || !_update.IsForced));
    }

    /// <summary>
    /// The rewritten subscription is checked by a separate core before it replaces the live
    /// configuration; then the proxy core starts on it.
    /// </summary>
    private async Task ConnectAsync()
    {
        try
        {
            StatusText = "正在连接…";
            // _subscription is non-null here, because CanToggleConnection requires it before the
            // command can run.
            var yaml = await _api.DownloadSubscriptionAsync(_subscription.SubscribeUrl);
            yaml = await _ipPool.RewriteSubscriptionAsync(yaml);
            // Written to the candidate path, so the live configuration is untouched until
            // validation passes.
            File.WriteAllText(LegacyPaths.CandidateConfig, yaml, new UTF8Encoding(false));
            var validator = new CoreClient();
            try
            {
                // The validating core runs in its own home folder, apart from the proxy core.
                await validator.StartAsync(HostedFallbackService.CoreExecutablePath, LegacyPaths.CandidateValidationCoreHome);
                await validator.ValidateConfigAsync(LegacyPaths.CandidateConfig);
            }
            finally
            {
                // The validating core is shut down in finally, so it is stopped even when
                // validation throws.
                await validator.ShutdownAsync();
            }
            // The live configuration is replaced only after the candidate has been validated.
            File.Copy(LegacyPaths.CandidateConfig, LegacyPaths.Config, true);

            var core = new CoreClient();
            // Stored before starting, so a failed start still leaves the core for DisconnectAsync
            // in the catch below to stop.
            _core = core;
            core.CoreExited += OnCoreExited;
            // Runs elevated when TUN mode is on.
            await core.StartAsync(HostedFallbackService.CoreExecutablePath, LegacyPaths.Root, elevated: _settings.TunMode);
            // Re-applies the node choices saved by SelectNodeAsync.
            await core.SetupConfigAsync(LegacyPaths.Config, _settings.SelectedProxies, null);
            await core.UpdateRuntimeAsync(_settings.TunMode, _settings.MixedPort, _settings.Mode);
            await core.StartListenerAsync();
            if (_settings.SystemProxy)
            {
                // Marked first, so a half-applied proxy is still cleared on disconnect.
                _systemProxySet = true;
                SystemProxyService.Enable(_settings.MixedPort);
            }
            // Set before nodes load, because IsConnected enables node selection and delay tests.
            IsConnected = true;
            await LoadNodesAsync(core);
            _trafficPolling = new CancellationTokenSource();
            // Fire-and-forget; polling ends when the token is canceled in ReleaseConnection.
            PollTraffic(core, _trafficPolling.Token);
            StatusText = "已连接";
        }
        catch (Exception e)
        {
            // Tears down whatever part of the connection was already set up before showing the
            // error.
            await DisconnectAsync();
            StatusText = e.Message;
        }
    }

    private async Task DisconnectAsync()
    {
        StatusText = string.Empty;
        // Shared state is cleared before any await, so an exit event from this core arriving
        // meanwhile no longer matches _core.
        var core = ReleaseConnection();
        if (core != null)
        {
            // Stop-listener errors are ignored so that the core is still shut down.
            try { await core.StopListenerAsync(); }
            catch (Exception) { }
            await core.ShutdownAsync();
        }
        IsConnected = false;
        TrafficText = string.Empty;
        Nodes.Clear();
    }

    /// <summary>
    /// Stops traffic polling, clears the system proxy when this run set it, and hands back the
    /// proxy core, if any, for the caller to stop.
    /// </summary>
    private CoreClient ReleaseConnection()
    {
        var polling = _trafficPolling;
        _trafficPolling = null;
        // Canceling ends PollTraffic, and the cancellation check there keeps a late reply from
        // rewriting TrafficText.
        if (polling != null) polling.Cancel();
        if (_systemProxySet)
        {
            _systemProxySet = false;
            // A failure to clear the proxy is shown in StatusText but does not stop the core from
            // being released.
            try { SystemProxyService.Disable(); }
            catch (Exception e) { StatusText = e.Message; }
        }
        var core = _core;
        _core = null;
        // Unsubscribed so that this core's own exit during shutdown does not start another
        // disconnect.
        if (core != null) core.CoreExited -= OnCoreExited;
        return core;
    }

    private void OnCoreExited(object sender, EventArgs e)
    {
        // Posting moves the handling onto the UI context, where property changes and Nodes may be
        // touched.
        if (_context != null) _context.Post(_ => HandleCoreExited(sender), null);
        else HandleCoreExited(sender);
    }

    private async void HandleCoreExited(object core)
    {
        // Ignores an exit from a core that is no longer current, such as one already released by
        // DisconnectAsync.
        if (!ReferenceEquals(core, _core)) return;
        await DisconnectAsync();
        StatusText = "代理核心已停止，请重新连接。";
    }

    /// <summary>
    /// Lists the members of every select group, with the group's current member selected.
    /// </summary>
    private async Task LoadNodesAsync(CoreClient core)
    {
        // The core's answer is a JSON string; a missing "proxies" map leaves Nodes empty.
        var root = JsonHelper.ObjectMap(JsonHelper.Deserialize(JsonHelper.StringValue(await core.GetProxiesAsync())));
        var proxies = JsonHelper.ObjectMap(Get(root, "proxies"));
        Nodes.Clear();
        if (proxies == null) return;
        foreach (var entry in proxies)
        {
            var group = JsonHelper.ObjectMap(entry.Value);
            var members = JsonHelper.ObjectList(Get(group, "all"));
            // Only Selector groups with an "all" list are shown. A node in several groups is
            // listed once per group.
            if (members == null || JsonHelper.StringValue(Get(group, "type")) != "Selector") continue;
            var now = JsonHelper.StringValue(Get(group, "now"));
            foreach (var member in members)
            {
                var name = JsonHelper.StringValue(member);
                // The group's "now" member starts out selected.
                Nodes.Add(new NodeItemViewModel { Name = name, GroupName = entry.Key, IsSelected = name == now });
            }
        }
    }

    private async Task SelectNodeAsync(object parameter)
    {
        var node = (NodeItemViewModel)parameter;
        try
        {
            await _core.ChangeProxyAsync(node.GroupName, node.Name);
            // Only entries of the same group change selection; other groups keep theirs.
            foreach (var item in Nodes.Where(item => item.GroupName == node.GroupName)) item.IsSelected = ReferenceEquals(item, node);
            // Saved so the next connection applies the choice through SetupConfigAsync.
            _settings.SelectedProxies[node.GroupName] = node.Name;
            _settingsStore.SaveSettings(_settings);
        }
        catch (Exception e)
        {
            StatusText = e.Message;
        }
    }

    private Task TestDelayAsync()
    {
        // Keeps the current core, so a disconnect during the tests does not switch the tests to
        // another one.
        var core = _core;
        // Tests every node at once over a snapshot of Nodes, so clearing Nodes during the tests
        // does not affect the loop.
        return Task.WhenAll(Nodes.ToList().Select(async node =>
        {
            // -3 is set before each test starts and is replaced by the result.
            node.Delay = -3;
            try
            {
                var result = JsonHelper.ObjectMap(JsonHelper.Deserialize(JsonHelper.StringValue(await core.TestDelayAsync(node.Name))));
                var value = result != null && result.ContainsKey("value") ? JsonHelper.IntValue(result["value"]) : -1;
                // A missing or negative "value", or a thrown call, gives -1.
                node.Delay = value < 0 ? -1 : value;
            }
            catch (Exception)
            {
                node.Delay = -1;
            }
        }));
    }

    private async void PollTraffic(CoreClient core, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Waits first, so the first reading comes one second after connecting.
                await Task.Delay(1000, cancellationToken);
                var traffic = JsonHelper.ObjectMap(JsonHelper.Deserialize(JsonHelper.StringValue(await core.GetTrafficAsync())));
                // A reading that arrives after cancellation is dropped, so it cannot overwrite the
                // cleared TrafficText.
                if (cancellationToken.IsCancellationRequested) return;
                TrafficText = "上传 " + FormatBytes(JsonHelper.LongValue(Get(traffic, "up"))) + " · 下载 " + FormatBytes(JsonHelper.LongValue(Get(traffic, "down")));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // A core that stopped is cleaned up through CoreExited; polling waits for that.
            }
        }
    }

    private Task DownloadUpdateAsync()
    {
        // Errors from opening the download are shown in StatusText, not thrown to the command.
        try { _updates.OpenDownload(_update); }
        catch (Exception e) { StatusText = e.Message; }
        return Task.CompletedTask;
    }

    private static object Get(IDictionary<string, object> map, string key)
    {
        object value;
        // A null map or a missing key gives null, so chained lookups on absent objects stay null.
        return map != null && map.TryGetValue(key, out value) ? value : null;
    }

    private static string FormatBytes(long bytes)
    {
        var units = new[] { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value is below 1024 or TB is reached. Example: 1536 gives 1.50
        // KB and 512 gives 512 B.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Whole bytes show no decimals; larger units show two, in the invariant culture.
        return value.ToString(unit == 0 ? "0" : "0.00", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>
    /// Clears the system proxy only when this run set it, and stops the proxy core if one runs.
    /// Safe to call more than once.
    /// </summary>
    public void ShutdownSynchronously()
    {
        // Releases the connection the same way DisconnectAsync does, but without awaiting, for use
        // during application exit.
        var core = ReleaseConnection();
        // Disposes the core instead of running the async shutdown.
        if (core != null) core.Dispose();
    }

    public void Dispose()
    {
        // Disposes the services in reverse order of construction: the API client, then the
        // fallback service, then the pool. The proxy core is not stopped here;
        // ShutdownSynchronously does that.
        _api.Dispose();
        _fallback.Dispose();
        _ipPool.Dispose();
    }
}
